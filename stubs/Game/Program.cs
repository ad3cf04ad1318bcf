/*
 * Stand-in for the game with BepInEx. It creates the plug-in's component as BepInEx does (Awake),
 * then for each frame at 60 a second runs Start once, Update, LateUpdate and OnGUI for Layout and
 * Repaint, and plays the game's part from commands read one a line (see Run). It prints the HUD row
 * or the fallback panel whenever what they show changes. The end of input quits the game.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RunePulseRGB;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public sealed class Session : IDisposable
{
    private readonly GameObject loader = new("BepInEx_Manager");
    public readonly Plugin Plugin;
    private bool started, quit;
    private string lastHud = "", lastPanel = "";
    private Character boss;

    public Session()
    {
        // The time is set directly here, while in Unity Time.realtimeSinceStartup is read-only and
        // follows the clock.
        Time.realtimeSinceStartup = 0;
        Chainloader.PluginInfos.Clear();
        Keyboard.current = new();
        Plugin = Load<Plugin>(Plugin.PluginId);
    }

    private T Load<T>(string id) where T : BaseUnityPlugin, new()
    {
        T plugin = loader.AddComponent<T>();
        Chainloader.PluginInfos[id] = new PluginInfo { Instance = plugin };
        return plugin;
    }

    private static Player player => Player.m_localPlayer;
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static RectTransform Rect(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, true).transform;
        rect.parent = parent;
        return rect;
    }

    private static T Add<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

    private void Join()
    {
        Game.instance = Add<Game>("Game");
        Spawn();
        Hud.instance = Add<Hud>("Hud");
        Hud.instance.m_statusEffectListRoot = Rect("StatusEffects", Hud.instance.transform);
        RectTransform template = Hud.instance.m_statusEffectTemplate = Rect("StatusEffectTemplate", Hud.instance.transform);
        Rect("Cooldown", template);
        Rect("Icon", template).gameObject.AddComponent<Image>();
        Rect("Name", template).gameObject.AddComponent<TMP_Text>();
        Rect("TimeText", template).gameObject.AddComponent<TMP_Text>();
        EnemyHud.instance = Add<EnemyHud>("EnemyHud");
        RandEventSystem.instance = Add<RandEventSystem>("RandEventSystem");
    }

    /// <summary>A new local player with full health and three long foods, as after eating.</summary>
    private static void Spawn()
    {
        Player.m_localPlayer = Add<Player>("Player");
        for (int i = 0; i < 3; i++) player.m_foods.Add(new Player.Food { m_time = 1800 });
    }

    private static void Leave()
    {
        foreach (MonoBehaviour part in new MonoBehaviour[] { Game.instance, player, Hud.instance, EnemyHud.instance, RandEventSystem.instance })
            if (part) UnityEngine.Object.Destroy(part.gameObject);
    }

    private static void Status(string name, bool on, float seconds)
    {
        var seman = player.GetSEMan();
        int hash = (int)typeof(SEMan).GetField("s_statusEffect" + char.ToUpper(name[0]) + name.Substring(1).ToLower()).GetValue(null);
        seman.GetStatusEffects().RemoveAll(s => s.m_nameHash == hash);
        if (!on) return;
        StatusEffect status = hash == SEMan.s_statusEffectShield ? new SE_Shield() : new StatusEffect();
        (status.name, status.m_nameHash, status.m_ttl, status.m_character) = (name, hash, seconds, player);
        seman.GetStatusEffects().Add(status);
    }

    /// <summary>Runs one line; false once the game should quit.</summary>
    public bool Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        bool On(int i) => w.Length <= i || w[i] != "off";
        switch (w[0])
        {
            case "join": Join(); break;
            case "menu": Leave(); break;
            case "minimal": Load<MinimalStatusEffects>(MinimalStatusEffects.Id); break;
            case "nomap": Game.m_noMap = On(1); break;
            case "health": player.m_health = Number(w[1]); break;
            case "stamina": player.m_stamina = Number(w[1]); break;
            case "eitr": (player.m_eitr, player.m_maxEitr) = (Number(w[1]), Number(w[2])); break;
            case "status": Status(w[1], On(2), w.Length > 3 ? Number(w[3]) : 0); break;
            case "foods": player.m_foods.Clear(); player.m_foods.AddRange(w.Skip(1).Select(s => new Player.Food { m_time = Number(s) })); break;
            case "swim": (player.m_swimming, player.m_onGround) = (On(1), !On(1)); break;
            case "sleep": player.m_sleeping = On(1); break;
            case "comfort": player.m_comfortLevel = (int)Number(w[1]); break;
            case "stagger": player.m_staggering = On(1); break;
            case "power": player.m_guardianPower = w.Length > 1 ? w[1] : ""; break;
            case "cooldown": player.m_guardianPowerCooldown = Number(w[1]); break;
            case "usepower": Console.WriteLine("power used: " + player.ActivateGuardianPower()); break;
            case "boss": EnemyHud.instance.m_activeBoss = On(1) ? boss = Add<Character>(w.Length > 1 ? w[1] : "Boss") : null; if (boss) boss.m_boss = true; break;
            case "bosskill": boss.OnDeath(); break;
            case "raid": RandEventSystem.instance.m_randomEvent = RandEventSystem.instance.m_activeEvent = On(1) ? new RandomEvent { m_name = "army" } : null; break;
            case "damage": player.Damage(Number(w[1]), boss, false); break;
            case "die": player.m_health = 0; player.OnDeath(); break;
            case "respawn": UnityEngine.Object.Destroy(player.gameObject); Spawn(); break;
            case "parry": player.BlockAttack(boss, true); break;
            case "sneak": Add<Character>("Enemy").Damage(40, player, true); break;
            case "shieldbreak": ((SE_Shield)player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectShield)).OnDamaged(1000); Status("shield", false, 0); break;
            case "portal": player.TeleportTo(new Vector3(100, 0, 100)); break;
            case "biome": player.AddKnownBiome(w[1]); break;
            case "skill": player.OnSkillLevelup(w[1], 2); break;
            case "recipe": player.AddKnownRecipe(w[1]); break;
            case "ctrl+l": Keyboard.current.ctrlKey.isPressed = Keyboard.current.lKey.wasPressedThisFrame = true; Frame(); break;
            case "set": Plugin.Config[w[1], w[2]].SetSerializedValue(string.Join(" ", w.Skip(3))); break;
            case "row": Row(w); break;
            case "frames": for (int i = 0; i < Number(w[1]); i++) Frame(); break;
            case "wait": for (int i = 0; i < Number(w[1]) * 60; i++) Frame(); break;
            case "quit": return false;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
        return true;
    }

    /// <summary>
    /// row EFFECT [click NAME | type NAME TEXT | slide NAME VALUE]...: draws the effect's settings row
    /// as the settings window does: a Layout pass, one input event with all the input (input that
    /// reaches no control is lost), then a Layout and a Repaint pass to show the result.
    /// </summary>
    private void Row(string[] w)
    {
        ConfigEntryBase entry = Plugin.Config["Effects", w[1]];
        object tag = entry.Description.Tags.First(t => t.GetType().Name == "ConfigurationManagerAttributes");
        var draw = (Action<ConfigEntryBase>)tag.GetType().GetField("CustomDrawer").GetValue(tag);
        Event.current = new Event { type = EventType.Layout };
        draw(entry);
        for (int i = 2; i + 1 < w.Length; i += w[i] == "click" ? 2 : 3) GUI.Queued[w[i] + " " + w[i + 1]] = w[i] == "click" ? "" : w[i + 2];
        Event.current = new Event { type = EventType.MouseUp };
        draw(entry);
        GUI.Queued.Clear();
        LayoutAndRepaint(() => draw(entry));
        Console.WriteLine("row: " + string.Join(" | ", GUI.Drawn));
    }

    /// <summary>Runs draw in a Layout and then a Repaint pass, each with a new event, so GUI.Drawn holds what Repaint showed.</summary>
    private static void LayoutAndRepaint(Action draw)
    {
        foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
        {
            GUI.Drawn.Clear();
            Event.current = new Event { type = type };
            draw();
        }
    }

    private static string Hex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

    public void Frame()
    {
        if (!started) { Plugin.SendMessage("Start"); started = true; }
        // Time moves by Time.unscaledDeltaTime each frame rather than by the wall clock as in
        // Unity.
        Time.realtimeSinceStartup += Time.unscaledDeltaTime;
        if (player)
        {
            var effects = player.GetSEMan().GetStatusEffects();
            foreach (StatusEffect status in effects) status.m_time += Time.unscaledDeltaTime;
            effects.RemoveAll(s => s.m_ttl > 0 && s.m_time >= s.m_ttl);
            foreach (Player.Food food in player.m_foods) food.m_time -= Time.unscaledDeltaTime;
            player.m_foods.RemoveAll(f => f.m_time <= 0);
            player.m_guardianPowerCooldown = Math.Max(0, player.m_guardianPowerCooldown - Time.unscaledDeltaTime);
            if (Hud.instance) Hud.instance.UpdateStatusEffects(effects);
        }
        Plugin.SendMessage("Update");
        Plugin.SendMessage("LateUpdate");
        // OnGUI gets only a Layout and a Repaint event each frame, while Unity also calls it for
        // each input event such as mouse and key events.
        LayoutAndRepaint(() => Plugin.SendMessage("OnGUI"));
        Keyboard.current.lKey.wasPressedThisFrame = false;
        Keyboard.current.ctrlKey.isPressed = false;
        Show(ref lastPanel, GUI.Drawn.Count == 0 ? "" : "panel: " + string.Join(" | ", GUI.Drawn));
        Transform row = Hud.instance ? Hud.instance.m_statusEffectListRoot.Find("RunePulseRGB") : null;
        string hud = "";
        if (row && row.gameObject.activeSelf)
        {
            var rect = (RectTransform)row;
            TMP_Text subtitle = row.Find("TimeText").GetComponent<TMP_Text>();
            hud = $"hud: {row.Find("Name").GetComponent<TMP_Text>().text} / {(subtitle.gameObject.activeSelf ? subtitle.text : "-")} | light " +
                $"{Hex(row.Find("Icon").GetComponent<Image>().color)} | anchored {rect.anchoredPosition} local {rect.localPosition}";
        }
        Show(ref lastHud, hud);
    }

    private static void Show(ref string last, string now)
    {
        if (now == last) return;
        last = now;
        Console.WriteLine(now.Length == 0 ? "(hidden)" : $"{Time.realtimeSinceStartup,7:0.000} {now}");
    }

    /// <summary>Quits as Unity does: OnApplicationQuit, then OnDestroy.</summary>
    public void Dispose()
    {
        if (quit) return;
        quit = true;
        Plugin.SendMessage("OnApplicationQuit");
        UnityEngine.Object.Destroy(loader);
        // OnDisable is not sent before OnDestroy, though Unity calls it when an enabled component
        // is destroyed.
        Plugin.SendMessage("OnDestroy");
        Leave();
    }

    public static void Main()
    {
        using var session = new Session();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            try { if (!session.Run(line)) break; }
            catch (Exception e) when (e is NullReferenceException or IndexOutOfRangeException or FormatException or System.Collections.Generic.KeyNotFoundException or InvalidCastException or ArgumentException)
            { Console.WriteLine($"cannot run '{line}': {e.Message}"); }
        }
    }
}

/// <summary>Stand-in for Minimal Status Effects: binds the General and Nomap entries that RunePulseRGB reads.</summary>
[BepInPlugin(Id, "Minimal Status Effects", "1.0.0")]
public sealed class MinimalStatusEffects : BaseUnityPlugin
{
    public const string Id = "randyknapp.mods.minimalstatuseffects";
    private void Awake()
    {
        foreach (string section in new[] { "General", "Nomap" })
        {
            Config.Bind(section, "Enabled", true, "Use this layout.");
            Config.Bind(section, "EntrySpacing", 42f, "Space between rows.");
            Config.Bind(section, "IconSize", 32f, "Icon size.");
            Config.Bind(section, "ListSize", new Vector2(200, 400), "List size.");
            Config.Bind(section, "FontSize", 20, "Font size.");
        }
    }
}
