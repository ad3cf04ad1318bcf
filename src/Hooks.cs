/*
 * Harmony patches on the game's methods for one-off events of the local player. Each calls Target
 * (the running Plugin) with a duration that fits the effect's animation in Effects.Color: the beats of
 * Parry, CriticalHit and Recipe, one full rainbow turn for BossDefeated (2.6 s) and Biome (1.6 s),
 * three waves for Portal, the fade of PowerActivated and the rise of Skill.
 */
using HarmonyLib;

namespace RunePulseRGB;

[HarmonyPatch]
internal static class Hooks
{
    internal static Plugin? Target;

    private static bool Local(Character character) => character && character == Player.m_localPlayer;

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPostfix]
    private static void Death(Character __instance)
    {
        if (Local(__instance)) Target?.Died();
        else if (__instance.IsBoss()) Target?.Signal(Effect.BossDefeated, 2.6f);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyPostfix]
    private static void Block(Humanoid __instance, bool perfect)
    {
        if (perfect && Local(__instance)) Target?.Signal(Effect.Parry, 0.5f);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPostfix]
    private static void Damage(Character attacker, bool sneak)
    {
        if (sneak && Local(attacker)) Target?.Signal(Effect.CriticalHit, 0.7f);
    }

    /// <summary>Fires once, on the hit that takes the absorbed damage past what the shield holds.</summary>
    [HarmonyPatch(typeof(SE_Shield), nameof(SE_Shield.OnDamaged)), HarmonyPostfix]
    private static void Shield(SE_Shield __instance, float damage)
    {
        if (Local(__instance.m_character) && __instance.m_damage >= __instance.m_absorbDamage && __instance.m_damage - damage < __instance.m_absorbDamage)
            Target?.Signal(Effect.ShieldBreak, 0.64f);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower)), HarmonyPostfix]
    private static void Power(Player __instance, bool __result)
    {
        if (__result && Local(__instance)) Target?.Signal(Effect.PowerActivated, 1f);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo)), HarmonyPostfix]
    private static void Teleport(Player __instance)
    {
        if (Local(__instance)) Target?.Signal(Effect.Portal, 2.14f);
    }

    /// <summary>Runs before the biome is added, so only a biome not known yet lights.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome)), HarmonyPrefix]
    private static void Biome(Player __instance, string biome)
    {
        if (Local(__instance) && !__instance.m_knownBiome.Contains(biome)) Target?.Signal(Effect.Biome, 1.6f);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownRecipe)), HarmonyPrefix]
    private static void Recipe(Player __instance, string recipe)
    {
        if (Local(__instance) && !__instance.m_knownRecipes.Contains(recipe)) Target?.Signal(Effect.Recipe, 0.7f);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSkillLevelup)), HarmonyPostfix]
    private static void Skill(Player __instance)
    {
        if (Local(__instance)) Target?.Signal(Effect.Skill, 1.2f);
    }
}
