// One test a job, driven through the stand-in game's typed commands as a player would.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using RunePulseRGB;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunePulseRGB.Tests;

public sealed class JobTests
{
    /// <summary>Runs the commands in a new folder with the overlay on, and returns what was printed.</summary>
    internal static string Play(string config, params string[] lines)
    {
        // Each run gets a fresh temporary folder and makes it the current directory, so the
        // relative config path below lands there and no run sees another's settings file; the
        // assembly turns off parallel tests because the current directory and Console.Out are
        // shared by the whole process.
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.SetCurrentDirectory(folder);
        Directory.CreateDirectory("BepInEx/config");
        // A null config writes no file, so the session starts from its own defaults.
        if (config != null) File.WriteAllText("BepInEx/config/dallara.valheim.runepulsergb.cfg", config);
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // Everything the session prints goes into this writer; the finally block restores the real
        // console even when a command throws.
        Console.SetOut(output);
        try
        {
            // The using disposes the session before the text is read, so anything printed while
            // shutting down is in the returned output too.
            using var session = new Session();
            // The overlay switch is turned on before the caller's commands, so every run prints
            // its HUD lines.
            foreach (string line in lines.Prepend("set Test ShowOverlay true")) session.Run(line);
        }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    private static string[] Lines(string output) => output.Split('\n').Select(l => l.Trim()).ToArray();
    /// <summary>
    /// The last HUD line or "(hidden)" marker wins; Enumerable.Last throws if the run printed
    /// neither.
    /// </summary>
    private static string LastHud(string output) => Lines(output).Last(l => l.Contains("hud:") || l == "(hidden)");

    [Fact]
    public void LiveColourFollowsPlayerState()
    {
        string output = Play(null, "join", "frames 3", "health 20", "frames 3");
        Assert.Contains("hud: Healthy / - | light #00FF00", output);
        Assert.Contains("hud: Low Health / - | light #FF0000", LastHud(output));
    }

    [Fact]
    public void DamageFlashesForHitMilliseconds()
    {
        string output = Play(null, "join", "frames 2", "damage 5", "frames 2");
        Assert.Contains("hud: Damage / - | light #FF1760", LastHud(output));
        // The second run's text is appended after the first, so LastHud reads the second run,
        // where 0.35 s has passed since the hit and the colour is back to healthy green.
        Assert.Contains("Healthy / - | light #00FF00", LastHud(output + Play(null, "join", "frames 2", "damage 5", "wait 0.35")));
    }

    [Fact]
    public void DeathIsHeldUntilRespawnAndClearedOnLeaving()
    {
        string output = Play(null, "join", "frames 2", "die", "wait 3");
        // Replacing #FC0000 with #FF0000 lets the death line match whether it printed either red.
        Assert.Contains("hud: Death / - | light #FF0000", output.Replace("#FC0000", "#FF0000"));
        Assert.Contains("light #000000", LastHud(output));
        output = Play(null, "join", "frames 2", "die", "wait 1", "respawn", "frames 2");
        Assert.Contains("hud: Respawn / - | light #FFFFFF", output);
        // Going to the menu after dying leaves "(hidden)" as the last HUD state.
        Assert.Equal("(hidden)", LastHud(Play(null, "join", "frames 2", "die", "frames 2", "menu", "frames 2")));
    }

    [Fact]
    public void HookedEventsLightTheirEffects()
    {
        (string Command, string Caption)[] events =
        [
            ("parry", "Parry"), ("sneak", "Critical Hit"), ("shieldbreak", "Shield Break"), ("usepower", "Power Activated"),
            ("bosskill", "Boss Defeated"), ("portal", "Portal"), ("biome Swamp", "Biome"), ("skill Swords", "Skill"),
            ("recipe Bread", "Recipe"), ("die", "Death")
        ];
        // A boss, a power and the shield status are set before any event. Each event is then
        // followed by two frames and three seconds, so each caption gets its own HUD line.
        string output = Play(null, new[] { "join", "boss Moder", "power Eikthyr", "status shield on", "frames 2" }
            .Concat(events.SelectMany(e => new[] { e.Command, "frames 2", "wait 3" })).ToArray());
        foreach (var (command, caption) in events) Assert.Contains($"hud: {caption} / -", output);
        // Entering the biome you are already in must not show the Biome caption again.
        Assert.DoesNotContain("hud: Biome", Play(null, "join", "biome Meadows", "wait 2", "biome Meadows", "frames 2"));
    }

    [Fact]
    public void TransitionsFireOnChanges()
    {
        string output = Play(null, "join", "frames 2", "stagger on", "frames 10", "stagger off", "wait 1",
            "power Eikthyr", "cooldown 0.5", "wait 1", "status rested on 63", "frames 2", "wait 4",
            "raid on", "frames 2", "wait 3.5", "raid off", "frames 10");
        foreach (string caption in new[] { "Rested Gained", "Rested Expiring", "Stagger", "Power Ready", "Raid Start", "Raid End" })
            Assert.Contains($"hud: {caption} / -", output);
        // Rested with 3 left, then 3.5 s of waiting, must end in Rested Expired.
        Assert.Contains("hud: Rested Expired", Play(null, "join", "frames 2", "status rested on 3", "wait 3.5"));
    }

    [Fact]
    public void PreviewShowsForFiveSeconds()
    {
        string output = Play(null, "join", "frames 2", "set Test Preview PowerReady", "frames 2");
        Assert.Contains("hud: Power Ready / Preview", LastHud(output));
        Assert.Contains("hud: Healthy / -", LastHud(Play(null, "join", "frames 2", "set Test Preview PowerReady", "wait 5.1")));
    }

    [Fact]
    public void CtrlLCyclesFourColours()
    {
        // Keeps only preview lines, takes the colour after the first '|', and drops repeats while
        // keeping the order in which each colour first appeared.
        string[] lights = Lines(Play(null, "join", "frames 2", "ctrl+l", "wait 4.1")).Where(l => l.Contains("/ Preview")).Select(l => l.Split('|')[1].Trim()).Distinct().ToArray();
        Assert.Equal(["light #FF0000", "light #00FF00", "light #0000A0", "light #FFFFFF"], lights);
    }

    [Fact]
    public void ReducedFlashingDimsAndGlides()
    {
        // Reduced flashing is set before joining, so it applies from the first frame.
        string output = Play(null, "set Accessibility ReducedFlashing true", "join", "frames 2", "wait 1");
        // A dim green early on and a brighter green at the end show the colour rising over time
        // rather than jumping at once.
        Assert.Contains("light #000600", output);
        Assert.Contains("light #008400", LastHud(output));
    }

    [Fact]
    public void SettingsFileIsBoundCleanedAndLive()
    {
        // The starting file holds a SetColorOnRelease key and a ColdStrength of 300. The test
        // expects the key removed, the strength saved as 100 and the Healthy switch written.
        string output = Play("[Devices]\nSetColorOnRelease = true\n[Warnings]\nColdStrength = 300\n", "join", "frames 2", "set Effects Healthy false", "frames 2");
        string file = File.ReadAllText("BepInEx/config/dallara.valheim.runepulsergb.cfg");
        Assert.DoesNotContain("SetColorOnRelease", file);
        Assert.Contains("ColdStrength = 100", file);
        Assert.Contains("Healthy = false", file);
        // The file's true/false lines, less four, must equal one fewer than the count of Effect
        // values. Adding an Effect without its switch, or adding another boolean setting, changes
        // this count.
        Assert.Equal(Enum.GetValues<Effect>().Length - 1, file.Split('\n').Count(l => l.EndsWith(" = true") || l.EndsWith(" = false")) - 4);
        // With Healthy switched off, the HUD falls back to the RGB caption in grey.
        Assert.Contains("hud: RGB / - | light #808080", LastHud(output));
    }

    [Fact]
    public void EffectRowEditsAColourWithATwoSecondPreview()
    {
        string output = Play(null, "join", "frames 2", "row Healthy click Main", "row Healthy type Main 0000FF", "frames 2");
        Assert.Contains("type Main # = 0000FF", output);
        Assert.Contains("hud: Healthy / Preview | light #0000FF", LastHud(output));
        // Setting red to 255 on the healthy #00FF00 gives #FFFF00. Once the two-second preview is
        // over, that colour must still show, so the slider edit was kept.
        output = Play(null, "join", "frames 2", "row Healthy click Main", "row Healthy slide R 255", "wait 2.1");
        Assert.Contains("hud: Healthy / - | light #FFFF00", LastHud(output));
    }

    [Fact]
    public void HudRowFollowsGridAndMinimalLayouts()
    {
        Assert.Contains("anchored (-59, 0)", LastHud(Play(null, "join", "status burning on", "frames 20")));
        // "minimal" runs before joining, so the HUD row is built in the minimal layout.
        string output = Play(null, "minimal", "join", "status wet on", "status cold on", "frames 2");
        Assert.Contains("local (0, -84, 0)", LastHud(output));
    }

    [Fact]
    public void FallbackPanelShowsWithoutHud()
    {
        // No join happens, so there is no HUD and the preview must appear on the fallback panel.
        string output = Play(null, "set Test Preview Healthy", "frames 2");
        Assert.Contains("texture #00FF00 | label Healthy | label Preview overrides gameplay", output);
    }

    [Fact]
    public void ShutdownRemovesPatchesAndTheHudRow()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.SetCurrentDirectory(folder);
        // Play is not used here, because the session must stay open so the HUD and the patches can
        // be checked before and after Dispose.
        var session = new Session();
        session.Run("set Test ShowOverlay true");
        session.Run("join");
        session.Run("frames 2");
        // The root is captured before disposing, so the test can still look for the row
        // afterwards.
        Transform root = Hud.instance.m_statusEffectListRoot;
        Assert.NotNull(Harmony.GetPatchInfo(typeof(Character).GetMethod(nameof(Character.OnDeath))));
        session.Dispose();
        // GetPatchInfo returns null when nothing is patched, so null counts as no postfixes.
        Assert.Empty(Harmony.GetPatchInfo(typeof(Character).GetMethod(nameof(Character.OnDeath)))?.Postfixes ?? []);
        Assert.Null(root.Find("RunePulseRGB"));
        Assert.Null(Hooks.Target);
    }
}
