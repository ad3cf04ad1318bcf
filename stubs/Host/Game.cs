/*
 * Stand-in for the game's own classes (global namespace, as in the game). Plain fields hold the state
 * that the start sets from typed commands; the methods that the plug-in's Hooks patch are real methods
 * that the start calls when the event happens, kept out of line so the patches run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public bool m_shuttingDown;
    public bool IsShuttingDown() => m_shuttingDown;
}

public class Character : MonoBehaviour
{
    public Action<float, Character> m_onDamaged;
    public bool m_dead, m_boss, m_staggering;
    public float m_health = 100, m_maxHealth = 100;
    public bool IsDead() => m_dead;
    public bool IsBoss() => m_boss;
    public bool IsStaggering() => m_staggering;
    public float GetHealthPercentage() => m_health / m_maxHealth;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() => m_dead = true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(float damage, Character attacker, bool sneak)
    {
        m_health = Math.Max(0, m_health - damage);
        m_onDamaged?.Invoke(damage, attacker);
    }
}

public class Humanoid : Character
{
    /// <summary>A blocked hit; perfect is true when the block came in time to parry.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlockAttack(Character attacker, bool perfect) { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public sealed class Food { public float m_time; }
    public float m_stamina = 100, m_maxStamina = 100, m_eitr, m_maxEitr;
    public bool m_swimming, m_onGround = true, m_sleeping;
    public int m_comfortLevel;
    public float m_guardianPowerCooldown;
    public string m_guardianPower = "";
    public readonly List<Food> m_foods = new();
    public readonly SEMan m_seman = new();
    public readonly HashSet<string> m_knownBiome = new(), m_knownRecipes = new();
    public SEMan GetSEMan() => m_seman;
    public float GetStaminaPercentage() => m_stamina / m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public bool HaveStamina() => m_stamina > 0;
    public bool IsSleeping() => m_sleeping;
    public int GetComfortLevel() => m_comfortLevel;
    public List<Food> GetFoods() => m_foods;
    public string GetGuardianPowerName() => m_guardianPower;
    /// <summary>Uses the power when one is chosen and not cooling down; the cooldown is then 10 s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0 || m_guardianPower.Length == 0) return false;
        m_guardianPowerCooldown = 10;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportTo(Vector3 pos) => transform.localPosition = pos;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(string biome) => m_knownBiome.Add(biome);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownRecipe(string recipe) => m_knownRecipes.Add(recipe);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(string skill, float level) { }
}

public class StatusEffect : UnityEngine.Object
{
    public int m_nameHash;
    public float m_ttl, m_time;
    public Character m_character;
    public float GetRemaningTime() => m_ttl - m_time;
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100, m_damage;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(float damage) => m_damage += damage;
}

public class SEMan
{
    /// <summary>
    /// string.GetHashCode can differ from run to run on .NET Core, so these hashes only match
    /// within one process, unlike the game's stable name hashes.
    /// </summary>
    public static readonly int s_statusEffectBurning = "Burning".GetHashCode(), s_statusEffectPoison = "Poison".GetHashCode(),
        s_statusEffectWet = "Wet".GetHashCode(), s_statusEffectCold = "Cold".GetHashCode(), s_statusEffectFreezing = "Freezing".GetHashCode(),
        s_statusEffectSmoked = "Smoked".GetHashCode(), s_statusEffectTared = "Tared".GetHashCode(), s_statusEffectResting = "Resting".GetHashCode(),
        s_statusEffectRested = "Rested".GetHashCode(), s_statusEffectShield = "Shield".GetHashCode();
    private readonly List<StatusEffect> m_statusEffects = new();
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(s => s.m_nameHash == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.m_nameHash == nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public Character m_activeBoss;
    public Character GetActiveBoss() => m_activeBoss;
}

public class RandomEvent { public string m_name; }

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_randomEvent, m_activeEvent;
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public RandomEvent GetActiveEvent() => m_activeEvent;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_statusEffectListRoot, m_statusEffectTemplate;
    public int m_effectsPerRow = 4;
    public float m_statusEffectSpacing = 55;
    private readonly List<RectTransform> m_statusEffects = new();
    /// <summary>Keeps one cloned row per status effect, in a vertical list 42 apart.</summary>
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count) { Destroy(m_statusEffects[^1].gameObject); m_statusEffects.RemoveAt(m_statusEffects.Count - 1); }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            RectTransform row = Instantiate(m_statusEffectTemplate, m_statusEffectListRoot);
            row.localPosition = new(0, -42 * m_statusEffects.Count, 0);
            m_statusEffects.Add(row);
        }
    }
}
