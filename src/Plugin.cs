/*
 * Mirrors game state as one packed 0xRRGGBB color (or -1 for none), sends it to every configured
 * output device and shows it in a HUD indicator. Awake binds all settings, builds the outputs and
 * only then patches Hooks, which reach this instance through Hooks.Target to call Signal and Died.
 * Each Update, Gameplay follows the local player and samples its state every 0.08 s into Effects,
 * which renders the color. A color edit swatch, the Ctrl+L cycle or a chosen preview can override
 * that color. OnGUI draws a panel while no Hud exists, and LateUpdate places a cloned status row
 * in the Hud otherwise.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace RunePulseRGB;

[BepInPlugin(PluginId, "RunePulseRGB", PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginId = "dallara.valheim.runepulsergb";
    public const string PluginVersion = "0.6.0";

    /// <summary>
    /// Reads Hud's private list of visible status rows so the indicator can be placed directly
    /// after them.
    /// </summary>
    private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> StatusRows =
        AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");
    private readonly Effects effects = new();
    private readonly OverlayStatus overlay = new();
    private readonly List<Output> outputs = [];
    private ConfigEntry<int> health = null!;
    private ConfigEntry<int> stamina = null!;
    private ConfigEntry<int> eitr = null!;
    private ConfigEntry<int> flash = null!;
    private ConfigEntry<bool> testKey = null!;
    private Harmony? patches;
    private Player? player;
    private bool dead;
    private float nextSample;
    /// <summary>
    /// Last color sent, as 0xRRGGBB, or -1 when nothing is rendered; OnGUI and LateUpdate read it,
    /// and Soften blends from it.
    /// </summary>
    private int lastColor = -1;
    private ConfigEntry<Effect> preview = null!;
    /// <summary>
    /// Start time shared by the Ctrl+L cycle and the five-second preview; Update measures age from
    /// it.
    /// </summary>
    private float previewStart;
    private bool cycling;
    private Effect editing = Effect.None;
    private int swatch;
    /// <summary>
    /// Until this realtime, the edited color in swatch overrides everything else and editing names
    /// its effect.
    /// </summary>
    private float swatchUntil;
    private ConfigEntry<bool> showOverlay = null!;
    private Texture2D? dot;
    private GUIStyle? label;

    /// <summary>
    /// Only positive damage flashes; the setting is in milliseconds, so 300 becomes a 0.3 s flash.
    /// </summary>
    private void OnDamage(float amount, Character attacker)
    {
        if (amount > 0) Signal(Effect.Damage, flash.Value / 1000f);
    }

    internal void Signal(Effect effect, float duration)
    {
        // Uses realtime so effect timing is unaffected by game pauses or time scaling.
        effects.Fire(effect, Time.realtimeSinceStartup, duration);
    }

    /// <summary>
    /// Moves the damage subscription to a new local player and forces an immediate sample by
    /// zeroing nextSample. Effects are kept while dead so a running Death effect survives the
    /// player object going away.
    /// </summary>
    private void Track(Player? next)
    {
        if (next == player) return;
        // Tests the real reference rather than Unity's destroyed-object equality, so the handler
        // is removed even from a destroyed player.
        if (player is not null) player.m_onDamaged -= OnDamage;
        player = next;
        if (player) player.m_onDamaged += OnDamage;
        nextSample = 0;
        if (!dead) effects.Clear();
    }

    /// <summary>
    /// The dead flag makes repeat calls harmless; infinite duration holds Death until effects are
    /// cleared on respawn or game exit.
    /// </summary>
    internal void Died()
    {
        if (dead) return;
        dead = true;
        effects.Clear();
        Signal(Effect.Death, float.PositiveInfinity);
    }

    /// <summary>
    /// Returns the gameplay color or -1. Leaving the game resets death state. With no player, -1 is
    /// returned unless dead, so the death color stays through the respawn wait.
    /// </summary>
    private int Gameplay(float now)
    {
        Track(Player.m_localPlayer);
        if (!Game.instance || Game.instance.IsShuttingDown())
        {
            dead = false;
            effects.Clear();
            return -1;
        }
        if (!player) return dead ? effects.Render(now) : -1;
        if (player.IsDead())
        {
            Died();
        }
        else
        {
            // First live frame after death: swap Death for a two-second Respawn and resample at
            // once.
            if (dead)
            {
                dead = false;
                effects.Clear();
                Signal(Effect.Respawn, 2);
                nextSample = 0;
            }

            if (now >= nextSample)
            {
                Sample(now);
                // Samples about 12.5 times a second; rendering still runs every frame between
                // samples.
                nextSample = now + .08f;
            }
        }
        return effects.Render(now);
    }

    /// <summary>
    /// Pushes each tracked condition into Effects as on or off every sample, so an effect ends on
    /// the first sample where its condition is false.
    /// </summary>
    private void Sample(float now)
    {
        SEMan seMan = player!.GetSEMan();
        void Set(Effect effect, bool active) => effects.Set(effect, active, now);
        // Healthy is always on as the base state that other effects cover.
        Set(Effect.Healthy, true);
        effects.Resources(player.GetHealthPercentage(), player.GetStaminaPercentage(),
            player.GetEitr(), player.GetMaxEitr(), health.Value, stamina.Value, eitr.Value, now);
        Set(Effect.Burning, seMan.HaveStatusEffect(SEMan.s_statusEffectBurning));
        Set(Effect.Poison, seMan.HaveStatusEffect(SEMan.s_statusEffectPoison));
        Set(Effect.Wet, seMan.HaveStatusEffect(SEMan.s_statusEffectWet));
        Set(Effect.Cold, seMan.HaveStatusEffect(SEMan.s_statusEffectCold));
        Set(Effect.Freezing, seMan.HaveStatusEffect(SEMan.s_statusEffectFreezing));
        Set(Effect.Smoked, seMan.HaveStatusEffect(SEMan.s_statusEffectSmoked));
        Set(Effect.Tarred, seMan.HaveStatusEffect(SEMan.s_statusEffectTared));
        // Counts as drowning only when swimming, off the ground and out of stamina together.
        Set(Effect.Drowning, player.IsSwimming() && !player.IsOnGround() && !player.HaveStamina());
        bool shield = false;
        foreach (StatusEffect? status in seMan.GetStatusEffects()) if (status is SE_Shield) { shield = true; break; }
        Set(Effect.Shield, shield);
        Set(Effect.Sleeping, player.IsSleeping());
        Set(Effect.Resting, seMan.HaveStatusEffect(SEMan.s_statusEffectResting));
        effects.ComfortLevel = player.GetComfortLevel();
        StatusEffect? rested = seMan.GetStatusEffect(SEMan.s_statusEffectRested);
        List<Player.Food> foods = player.GetFoods();
        bool expiring = false;
        foreach (Player.Food food in foods) if (food.m_time <= 60) { expiring = true; break; }
        // Fewer than three foods eaten lights EmptyFood; any food with 60 or less remaining time
        // lights FoodExpiring.
        Set(Effect.EmptyFood, foods.Count < 3);
        Set(Effect.FoodExpiring, expiring);
        Character? boss = EnemyHud.instance ? EnemyHud.instance.GetActiveBoss() : null;
        Set(Effect.Boss, boss && !boss.IsDead());
        RandEventSystem events = RandEventSystem.instance;
        RandomEvent? active = events ? events.GetCurrentRandomEvent() : null;
        // Passes the Rested time left (null when not rested) and the event data to Effects, which
        // turns changes in these values into one-off transitions; the last flag is true only when
        // the current random event is also the active one.
        effects.Transitions(now, rested ? rested.GetRemaningTime() : null, player.IsStaggering(),
            player.m_guardianPowerCooldown > 0,
            !string.IsNullOrEmpty(player.GetGuardianPowerName()), active,
            active != null && active == events.GetActiveEvent());
    }

    /// <summary>
    /// Builds once a 32x32 white disc whose alpha is 16 minus the distance from the centre at 15.5,
    /// clamped to 0..1: a pixel 15.5 away gets alpha 0.5, one 16 or more away gets 0, giving a
    /// one-pixel soft edge.
    /// </summary>
    private void EnsureDot()
    {
        if (dot) return;
        dot = new(32, 32, TextureFormat.RGBA32, false);
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
            float d = new Vector2(x - 15.5f, y - 15.5f).magnitude;
            dot.SetPixel(x, y, new(1, 1, 1, Mathf.Clamp01(16 - d)));
        }
        // Uploads the texture and drops its CPU-side copy, so SetPixel cannot be used on it
        // afterwards.
        dot.Apply(false, true);
    }

    /// <summary>
    /// Draws the fallback panel only while no Hud exists, the overlay is on and a color is known,
    /// and only in the Repaint pass.
    /// </summary>
    private void OnGUI()
    {
        if (showOverlay == null || !showOverlay.Value || Hud.instance || lastColor == -1
            || Event.current.type != EventType.Repaint) return;
        EnsureDot();
        label ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
        label.normal.textColor = Color.white;
        // Scales with screen height against 1080: 2160 gives 2, and 720 gives 0.667, which is
        // raised to the 0.85 floor.
        float ui = Mathf.Clamp(Screen.height / 1080f, .85f, 2);
        label.fontSize = Mathf.RoundToInt(16 * ui);
        float width = Mathf.Min(360 * ui, Screen.width);
        float left = (Screen.width - width) / 2;
        float top = 72 * ui;
        Color oldTint = GUI.color;
        int oldDepth = GUI.depth;
        try
        {
            GUI.depth = -20;
            GUI.color = new(0.035f, 0.045f, 0.06f, 0.88f);
            GUI.DrawTexture(new(left, top, width, 56 * ui), Texture2D.whiteTexture);
            GUI.color = Color.white;
            // A white disc under a slightly smaller colored disc leaves a white ring around the
            // lamp color.
            GUI.DrawTexture(new(left + 12 * ui, top + 17 * ui, 22 * ui, 22 * ui), dot);
            GUI.color = lastColor == -1 ? Color.gray : new Color32((byte)(lastColor >> 16), (byte)(lastColor >> 8), (byte)lastColor, 255);
            GUI.DrawTexture(new(left + 14 * ui, top + 19 * ui, 18 * ui, 18 * ui), dot);
            GUI.color = Color.white;
            GUI.Label(new(left + 44 * ui, top + 4 * ui, width - 48 * ui, 25 * ui), overlay.Title, label);
            label.fontSize = Mathf.RoundToInt(13 * ui);
            GUI.color = new(0.8f, 0.84f, 0.88f);
            GUI.Label(new(left + 44 * ui, top + 27 * ui, width - 48 * ui, 23 * ui), overlay.Detail, label);
        }
        finally
        {
            // Restores the tint and depth even if drawing throws, so other IMGUI code is not left
            // with them.
            GUI.color = oldTint;
            GUI.depth = oldDepth;
        }
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ownership moves to Unity/GameSense.")]
    private void Awake()
    {
        // In batch mode nothing is bound; showOverlay stays null, which makes Update, OnGUI and
        // LateUpdate return immediately.
        if (Application.isBatchMode) return;
        // Saving is paused while binding so the file is written once at the end instead of once
        // per entry.
        Config.SaveOnConfigSet = false;
        ConfigEntry<int> coldStrength = Config.Bind("Warnings", "ColdStrength", effects.ColdStrength,
            new ConfigDescription("Peak percentage of Cold mixed into the current light. Zero disables the tick.",
                new AcceptableValueRange<int>(0, 100)));
        effects.ColdStrength = coldStrength.Value;
        coldStrength.SettingChanged += (_, _) => effects.ColdStrength = coldStrength.Value;
        ConfigEntry<int> wetStrength = Config.Bind("Warnings", "WetStrength", effects.WetStrength,
            new ConfigDescription("Peak percentage of Wet mixed into the current light. Zero disables the tick.",
                new AcceptableValueRange<int>(0, 100)));
        effects.WetStrength = wetStrength.Value;
        wetStrength.SettingChanged += (_, _) => effects.WetStrength = wetStrength.Value;
        showOverlay = Config.Bind("Test", "ShowOverlay", false, "Show the RGB dot and current effect in the HUD status list. Follows Minimal Status Effects if loaded.");
        // Each effect except None gets a main color, an accent color when its default second color
        // is not negative, and a toggle whose custom drawer shows both colors.
        foreach (Effect effect in Effects.All) if (effect != Effect.None)
        {
            (int first, int second) = Effects.Defaults(effect);
            EffectRow row = new(BindColor(effect, first, false), second >= 0 ? BindColor(effect, second, true) : null);
            ConfigEntry<bool> toggle = Config.Bind("Effects", effect.ToString(), true,
                new ConfigDescription(effect == Effect.Comfort ? "Scale resting heartbeat by comfort."
                    : "Enable " + effect + " during play. Select a color to edit and preview it.", null,
                    new ConfigurationManagerAttributes { CustomDrawer = row.Draw, HideDefaultButton = true }));
            effects.Enabled[(int)effect] = toggle.Value;
            toggle.SettingChanged += (_, _) => effects.Enabled[(int)effect] = toggle.Value;
        }
        ConfigEntry<bool> reduced = Config.Bind("Accessibility", "ReducedFlashing", false,
            "Use dimmer, steadier colors and longer environmental ticks. Applies to previews too.");
        effects.Reduced = reduced.Value;
        reduced.SettingChanged += (_, _) => effects.Reduced = reduced.Value;
        preview = Config.Bind("Test", "Preview", Effect.None,
            "Select a lighting effect for a five-second preview, even if disabled. Returns to None automatically.");
        // Preview always starts at None, so a saved preview never plays on launch.
        preview.Value = Effect.None;
        preview.SettingChanged += (_, _) => { cycling = false; swatchUntil = 0; previewStart = Time.realtimeSinceStartup; };
        eitr = Threshold("Eitr", 20);
        health = Threshold("Health", 30);
        stamina = Threshold("Stamina", 20);
        flash = Config.Bind("Warnings", "HitMilliseconds", 300,
            new ConfigDescription("Damage flash length. Zero disables flashes.", new AcceptableValueRange<int>(0, 2000)));
        testKey = Config.Bind("Test", "EnablePreview", true, "Press Ctrl+L to preview four basic colors for one second each.");
        SteelSeriesMode mode = Config.Bind("Devices", "SteelSeries", SteelSeriesMode.DirectUsb,
            "Choose one SteelSeries output. Restart Valheim after changing device settings.").Value;
        ConfigEntry<bool> legacyRelease = Config.Bind("Devices", "SetColorOnRelease", false, "Obsolete USB setting.");
        // Binding and then removing the obsolete entry drops it from the file on the next save.
        Config.Remove(legacyRelease.Definition);
        ConfigEntry<ReleaseBehavior> behavior = Config.Bind("Devices", "ReleaseBehavior", ReleaseBehavior.Automatic,
            "Automatic restores supported outputs and uses ReleaseColor for direct USB. RestorePrevious skips the USB fallback. CustomColor and TurnOff send a final color (temporary on GameSense). ReleaseOnly disconnects without a final command.");
        // Each output gets its own ReleaseSettings with a separate color but the same behavior
        // entry, and both stay in sync with later setting changes.
        ReleaseSettings ReleaseColor(string key, string description)
        {
            ConfigEntry<Color> color = Config.Bind("Devices", key, (Color)new Color32(0, 255, 0, 255), description);
            ReleaseSettings settings = new() { Behavior = behavior.Value, Color = Pack(color.Value) };
            behavior.SettingChanged += (_, _) => settings.Behavior = behavior.Value;
            color.SettingChanged += (_, _) => settings.Color = Pack(color.Value);
            return settings;
        }
        ReleaseSettings releaseColor = ReleaseColor("ReleaseColor",
            "Direct USB fallback for Automatic and CustomColor. The lamp cannot report its previous color.");
        ReleaseSettings gameSenseRelease = ReleaseColor("GameSenseReleaseColor",
            "CustomColor for GameSense until Engine resumes its profile.");
        ReleaseSettings wledRelease = ReleaseColor("WledReleaseColor",
            "CustomColor for WLED. CustomColor and TurnOff hold until another controller takes over.");
        ReleaseSettings openRgbRelease = ReleaseColor("OpenRGBReleaseColor",
            "CustomColor for OpenRGB Direct controllers.");
        // Only one SteelSeries path is added; direct USB is used only on Windows players, so other
        // platforms get no SteelSeries output under DirectUsb.
        if (mode == SteelSeriesMode.DirectUsb && Application.platform == RuntimePlatform.WindowsPlayer)
            Add(new UsbLamp(), releaseColor);
        else if (mode == SteelSeriesMode.GameSense)
            Add(new GameSense(), gameSenseRelease);
        string address = Config.Bind("Devices", "WledAddress", "", "Optional WLED controller IPv4 address, UDP port 21324.").Value.Trim();
        int leds = Config.Bind("Devices", "WledLeds", 30, new ConfigDescription("Number of LEDs to color.",
            new AcceptableValueRange<int>(1, 490))).Value;
        // An empty address skips WLED; anything that is not an IPv4 address is logged and skipped.
        if (address.Length > 0)
        {
            if (System.Net.IPAddress.TryParse(address, out System.Net.IPAddress? ip) && ip.AddressFamily ==
                System.Net.Sockets.AddressFamily.InterNetwork) Add(new Wled(ip, leds, 21324), wledRelease);
            else Logger.LogWarning("Invalid WLED IPv4 address. WLED disabled.");
        }
        if (Config.Bind("Devices", "OpenRGB", false, "Use all Direct-mode controllers on the local OpenRGB SDK server. Restart after changes.").Value)
            Add(new OpenRgb(6742), openRgbRelease);
        Config.SaveOnConfigSet = true;
        Config.Save();
        if (outputs.Count == 0) Logger.LogInfo("No supported output enabled.");
        // Patching comes last so Hooks.Target and all settings are ready before any hooked game
        // code calls back.
        patches = new(PluginId);
        Hooks.Target = this;
        patches.PatchAll(typeof(Hooks));
    }
    /// <summary>
    /// Drops alpha and packs channels: (0, 255, 0) becomes 0x00FF00, which is 65280.
    /// </summary>
    private static int Pack(Color32 c) => c.r << 16 | c.g << 8 | c.b;

    /// <summary>
    /// Binds one hidden color entry named after the effect, with " Accent" added for the second
    /// color, and loads it into Effects.
    /// </summary>
    private ConfigEntry<Color> BindColor(Effect effect, int rgb, bool secondary)
    {
        ConfigEntry<Color> entry = Config.Bind("Colors", effect + (secondary ? " Accent" : ""),
            (Color)new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255),
            new ConfigDescription((secondary ? "Second color of the transition." :
                (effect is Effect.BossDefeated or Effect.Biome ? "Starting hue of the rainbow." : "Main color or pulse peak."))
                + " Changes preview for two seconds. Alpha is ignored.", null, new ConfigurationManagerAttributes { Browsable = false }));
        effects.SetColor(effect, Pack(entry.Value), secondary);
        // Editing a color shows it for two seconds and stops the cycle; a running preview restarts
        // once the swatch ends, because previewStart is moved to swatchUntil and age is clamped to
        // zero until then.
        entry.SettingChanged += (_, _) =>
        {
            swatch = Pack(entry.Value);
            effects.SetColor(effect, swatch, secondary);
            editing = effect;
            cycling = false;
            swatchUntil = Time.realtimeSinceStartup + 2;
            if (preview.Value != Effect.None) previewStart = swatchUntil;
        };
        return entry;
    }

    private ConfigEntry<int> Threshold(string name, int value) => Config.Bind("Warnings", name, value,
        new ConfigDescription("Warn at or below this percentage. Zero disables.", new AcceptableValueRange<int>(0, 100)));

    /// <summary>
    /// Each output logs through the plugin logger and keeps its release settings for Stop.
    /// </summary>
    private void Add(IDevice device, ReleaseSettings settings) =>
        outputs.Add(new(device, Logger.LogInfo, settings));

    private void Update()
    {
        // Skips all work when there is no output and no overlay to feed.
        if (showOverlay == null || outputs.Count == 0 && !showOverlay.Value) return;
        float now = Time.realtimeSinceStartup;
        int gameplayColor = Gameplay(now);
        // Focus names the effect the overlay describes; it is None when gameplay renders nothing.
        Effect focus = gameplayColor == -1 ? Effect.None : effects.Current;
        Keyboard? keyboard = Keyboard.current;
        if (testKey.Value && keyboard is not null && keyboard.ctrlKey.isPressed && keyboard.lKey.wasPressedThisFrame)
        {
            // Clearing the preview first matters: its change handler sets cycling to false, so
            // cycling must be set to true after it.
            preview.Value = Effect.None;
            swatchUntil = 0;
            cycling = true;
            previewStart = now;
        }
        float age = Mathf.Max(0, now - previewStart);
        if (cycling && age >= 4) cycling = false;
        int color = gameplayColor;
        // Priority is swatch, then Ctrl+L cycle, then preview, then gameplay.
        if (now < swatchUntil)
        {
            focus = editing;
            color = effects.Reduced ? Effects.Dim(swatch) : swatch;
        }
        else if (cycling)
        {
            // Whole seconds of age pick the color: age 2.5 gives index 2, and the cycle ends at 4.
            focus = Lights.Preview[(int)age];
            color = effects.Color(focus, 0, 0, effects.Reduced);
        }
        else if (preview.Value != Effect.None)
        {
            // After five seconds the setting returns to None, which also fires its change handler.
            if (age >= 5) preview.Value = Effect.None;
            else
            {
                focus = preview.Value;
                color = effects.Preview(focus, age);
            }
        }
        // Reduced flashing blends from the last color over the frame's unscaled time instead of
        // jumping.
        if (effects.Reduced) color = Effects.Soften(lastColor, color, Time.unscaledDeltaTime);
        lastColor = color;
        if (showOverlay.Value) overlay.Update(focus, now < swatchUntil || cycling || preview.Value != Effect.None, now);
        else overlay.Reset();
        // Every output receives the same color each frame, including -1.
        foreach (Output output in outputs) output.Color = color;
    }

    private void OnApplicationQuit() => StopOutputs();

    private void StopOutputs()
    {
        // Clearing the list makes the second call, from OnDestroy after quitting, do nothing.
        foreach (Output output in outputs) output.Stop();
        outputs.Clear();
    }

    /// <summary>
    /// Releases devices, destroys the created HUD object, sprite and texture, removes the patches
    /// and detaches the damage handler.
    /// </summary>
    private void OnDestroy()
    {
        StopOutputs();
        if (indicator) Destroy(indicator.gameObject);
        if (dotSprite) Destroy(dotSprite);
        if (dot) Destroy(dot);
        patches?.UnpatchSelf();
        Hooks.Target = null;
        Track(null);
    }

    /// <summary>
    /// Configuration of Minimal Status Effects when that plugin is loaded; null otherwise, which
    /// selects the standard grid layout.
    /// </summary>
    private ConfigFile? minimalConfig;
    private RectTransform? indicator;
    private Image? light;
    private TMP_Text? caption;
    private TMP_Text? subtitle;
    private Sprite? dotSprite;
    private string? lastCaption;
    private string? lastSubtitle;
    private bool vertical;
    /// <summary>
    /// Last icon size, list width and font applied in vertical layout; PlaceVertical rebuilds the
    /// layout only when this changes.
    /// </summary>
    private (float icon, float width, float font) verticalStyle;
    private float templateFont;
    private const string MinimalId = "randyknapp.mods.minimalstatuseffects";

    private void Start()
    {
        if (Chainloader.PluginInfos.TryGetValue(MinimalId, out PluginInfo info) && info.Instance)
        {
            minimalConfig = info.Instance.Config;
            Logger.LogInfo("Detected Minimal Status Effects. Following its HUD layout.");
        }
    }

    /// <summary>
    /// Reads a typed entry from the other plugin's configuration, falling back when it is not
    /// loaded or the entry is not found.
    /// </summary>
    private T Setting<T>(string section, string key, T fallback) =>
        minimalConfig != null && minimalConfig.TryGetEntry(section, key, out ConfigEntry<T>? entry) ? entry.Value : fallback;

    private void LateUpdate()
    {
        Hud? hud = Hud.instance;
        // Hides the indicator whenever the overlay is off or the Hud pieces it clones and attaches
        // to are missing.
        if (showOverlay == null || !showOverlay.Value || !hud || !Player.m_localPlayer ||
            !hud.m_statusEffectListRoot || !hud.m_statusEffectTemplate)
        {
            if (indicator && indicator.gameObject.activeSelf) indicator.gameObject.SetActive(false);
            return;
        }
        // Vertical layout follows Minimal Status Effects, except in no-map games where its Nomap
        // section is disabled.
        bool minimal = minimalConfig != null && (!Game.m_noMap || Setting("Nomap", "Enabled", true));
        // A new row is cloned when the old one was destroyed, moved to another parent, or the
        // layout mode changed.
        if (!indicator || indicator.parent != hud.m_statusEffectListRoot || vertical != minimal) CreateIndicator(hud, minimal);
        List<RectTransform> rows = StatusRows(hud);
        if (minimal) PlaceVertical(rows, Game.m_noMap ? "Nomap" : "General");
        else
        {
            int rowWidth = Mathf.Max(1, hud.m_effectsPerRow);
            // Continues the grid after the existing rows: with 4 per row and 6 rows it sits in
            // column 2, row 1, at x = -4 - 2 × spacing and y = -spacing. The Max avoids dividing
            // by zero.
            indicator!.anchoredPosition = new(-4 - rows.Count % rowWidth * hud.m_statusEffectSpacing, -(rows.Count / rowWidth) * hud.m_statusEffectSpacing);
        }
        light!.color = lastColor == -1 ? Color.gray : new Color32((byte)(lastColor >> 16), (byte)(lastColor >> 8), (byte)lastColor, 255);
        // Text is rebuilt only when the overlay strings change.
        if (overlay.HudTitle != lastCaption || overlay.HudDetail != lastSubtitle)
        {
            lastCaption = overlay.HudTitle; lastSubtitle = overlay.HudDetail;
            // In vertical layout the detail joins the caption in orange; otherwise it goes to the
            // separate subtitle, shown only when not empty.
            caption!.text = minimal && lastSubtitle.Length > 0 ? $"{lastCaption} <color=#ffb75c>{lastSubtitle}</color>" : lastCaption;
            subtitle!.gameObject.SetActive(!minimal && lastSubtitle.Length > 0); subtitle.text = lastSubtitle;
        }
        if (!indicator.gameObject.activeSelf) indicator.gameObject.SetActive(true);
    }

    /// <summary>
    /// Clones the game's status row and turns its cooldown, animators and raycasts off, so the row
    /// shows only the lamp dot and text and does not catch input.
    /// </summary>
    private void CreateIndicator(Hud hud, bool minimal)
    {
        if (indicator) Destroy(indicator.gameObject);
        vertical = minimal;
        verticalStyle = default;
        lastCaption = lastSubtitle = null;
        indicator = Instantiate(hud.m_statusEffectTemplate, hud.m_statusEffectListRoot);
        indicator.name = "RunePulseRGB";
        indicator.Find("Cooldown").gameObject.SetActive(false);
        foreach (Animator animator in indicator.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (Graphic graphic in indicator.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        light = indicator.Find("Icon").GetComponent<Image>();
        caption = indicator.Find("Name").GetComponent<TMP_Text>();
        subtitle = indicator.Find("TimeText").GetComponent<TMP_Text>();
        if (!dotSprite)
        {
            EnsureDot();
            // The sprite is made once and reused by every later clone.
            dotSprite = Sprite.Create(dot!, new(0, 0, dot!.width, dot.height), new(.5f, .5f));
        }
        light.sprite = dotSprite;
        light.type = Image.Type.Simple;
        light.preserveAspect = true;
        RectTransform rect = light.rectTransform;
        // Multiplies the clone's own scale, so it is applied once per new row.
        rect.localScale *= minimal ? .85f : .75f;
        Outline outline = light.gameObject.AddComponent<Outline>();
        outline.effectColor = new(0, 0, 0, .85f);
        outline.effectDistance = new(1.5f, -1.5f);
        caption.richText = true;
        // Records the template's largest font before autosizing is turned on, since PlaceVertical
        // caps the font at this value.
        templateFont = caption.enableAutoSizing ? caption.fontSizeMax : caption.fontSize;
        caption.fontSizeMax = templateFont;
        caption.textWrappingMode = TextWrappingModes.NoWrap;
        caption.enableAutoSizing = true; caption.fontSizeMin = 10;
        subtitle.fontSizeMax = subtitle.fontSize;
        subtitle.textWrappingMode = TextWrappingModes.NoWrap;
        subtitle.enableAutoSizing = true; subtitle.fontSizeMin = 9;
    }

    /// <summary>
    /// Places the indicator below the existing rows in the vertical list, measuring spacing from
    /// the first two rows when present: rows at y 0 and -42 give spacing 42, so after three rows it
    /// sits at -126.
    /// </summary>
    private void PlaceVertical(List<RectTransform> rows, string section)
    {
        float spacing = Setting(section, "EntrySpacing", 42f);
        if (rows.Count > 1)
            spacing = rows[0].localPosition.y - rows[1].localPosition.y;
        indicator!.localPosition = new(0, -rows.Count * spacing, 0);
        float icon = Setting(section, "IconSize", 32f);
        float width = Setting(section, "ListSize", new Vector2(200, 400)).x;
        // The font never grows past the template's own size.
        float font = Mathf.Min(templateFont, Setting(section, "FontSize", 20));
        // Position is updated every call; sizes and anchors only when icon, width or font changed.
        if (verticalStyle == (icon, width, font)) return;
        verticalStyle = (icon, width, font);
        RectTransform iconRect = light!.rectTransform;
        iconRect.anchorMax = iconRect.anchorMin = new(.5f, .5f);
        iconRect.sizeDelta = new(icon, icon);
        iconRect.anchoredPosition = new(icon, 0);
        RectTransform text = caption!.rectTransform;
        text.anchorMin = new(0, .5f); text.anchorMax = new(1, .5f); text.anchoredPosition = new(120 + icon, 2);
        text.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width); text.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, icon + 20);
        caption.alignment = TextAlignmentOptions.MidlineLeft;
        caption.fontSizeMax = font;
    }
}
