/*
 * Tracks which lighting effects are active and turns the first visible one, in enum order, into a
 * packed 0xRRGGBB colour. Transitions, Resources, Set and Fire record a start and end time for
 * each effect. Render then picks the first enabled, unexpired effect whose blink schedule is
 * showing and animates it from its elapsed time. Cold and Wet are drawn as a brief tint over a
 * background effect. Reduced slows blinks, freezes most animation and dims the output.
 */
using System;

namespace RunePulseRGB;

internal sealed class Effects
{
    /// <summary>
    /// The arrays below are indexed by (int)effect, so enum values must run from 0 to All.Length -
    /// 1.
    /// </summary>
    public static readonly Effect[] All = (Effect[])Enum.GetValues(typeof(Effect));

    /// <summary>
    /// An effect is active while now &lt; end; start marks the beginning of its current run and
    /// drives its animation time.
    /// </summary>
    private readonly float[] start = new float[All.Length];
    private readonly float[] end = new float[All.Length];
    /// <summary>
    /// initialized stays false until the first Transitions call after construction or Clear, so a
    /// state already present then is not reported as a change; raid is compared by reference.
    /// </summary>
    private bool initialized, rested, cooling, staggered;
    private object? raid;

    public bool Reduced { get; set; }
    public int ComfortLevel { get; set; }
    public int ColdStrength { get; set; } = 12;
    public int WetStrength { get; set; } = 12;
    public readonly bool[] Enabled = new bool[All.Length];
    private readonly int[] primary = new int[All.Length];
    private readonly int[] accent = new int[All.Length];
    public Effects()
    {
        Array.Fill(Enabled, true);
        foreach (var effect in All) (primary[(int)effect], accent[(int)effect]) = Defaults(effect);
    }

    public void Clear()
    {
        Array.Clear(end, 0, end.Length);
        initialized = rested = cooling = staggered = false;
        raid = null;
    }

    public void Transitions(float now, float? restedSeconds, bool stagger, bool cooldown, bool hasPower, object? currentRaid, bool insideRaid)
    {
        var isRested = restedSeconds.HasValue;
        if (initialized && rested != isRested) Fire(isRested ? Effect.RestedGained : Effect.RestedExpired, now, isRested ? 2.0f : 1.4f);
        rested = isRested;
        // A null restedSeconds compares false, so RestedExpiring is active only when 60 s or less
        // remain.
        Set(Effect.RestedExpiring, restedSeconds <= 60f, now);
        // Stagger is not gated by initialized, so a stagger already true on the first call still
        // fires.
        if (stagger && !staggered) Fire(Effect.Stagger, now, 0.85f);
        staggered = stagger;
        if (initialized && cooling && !cooldown && hasPower) Fire(Effect.PowerReady, now, 0.95f);
        cooling = cooldown;
        // The end is checked before the start, so switching from one raid object to another ends
        // the old raid first; a raid seen while outside is not tracked and starts once insideRaid
        // is true.
        if (raid != null && currentRaid != raid) { Set(Effect.RaidStart, false, now); Fire(Effect.RaidEnd, now, 2f); raid = null; }
        if (currentRaid != null && currentRaid != raid && insideRaid) { Fire(Effect.RaidStart, now, 3f); raid = currentRaid; }
        initialized = true;
    }

    public void Fire(Effect effect, float now, float seconds = 1f)
    {
        int id = (int)effect;
        start[id] = now;
        end[id] = now + seconds;
    }

    /// <summary>
    /// An active call starts an open-ended run only when none is running, so repeated calls keep
    /// start and the animation continues. A timed run that is still going stays timed until it
    /// ends.
    /// </summary>
    public void Set(Effect effect, bool active, float now)
    {
        int id = (int)effect;
        if (!active) end[id] = 0f;
        else if (end[id] <= now) Fire(effect, now, float.PositiveInfinity);
    }

    public void Resources(float hp, float stamina, float eitr, float maxEitr, int healthLimit, int staminaLimit, int eitrLimit, float now)
    {
        // hp and stamina are fractions: with a limit of 25 the effect lights when hp <= 0.25, and
        // a limit of 0 turns the check off; a maxEitr of 0 keeps LowEitr off.
        Set(Effect.LowHealth, healthLimit > 0 && hp <= healthLimit / 100f, now);
        Set(Effect.LowStamina, staminaLimit > 0 && stamina <= staminaLimit / 100f, now);
        Set(Effect.LowEitr, eitrLimit > 0 && maxEitr > 0f && eitr / maxEitr <= eitrLimit / 100f, now);
    }

    internal static bool Tick(Effect e) => e is Effect.Drowning or Effect.Burning or Effect.Freezing or Effect.Poison or Effect.Smoked or Effect.Tarred or Effect.Cold or Effect.Wet;
    /// <summary>
    /// Ticking effects show for the first 0.24 s (0.65 s when Reduced) of each 1.5 s cycle: at t =
    /// 3.1, 3.1 % 1.5 = 0.1, so the effect is visible.
    /// </summary>
    private float TickDuration => Reduced ? 0.65f : 0.24f;
    internal bool TickVisible(float t) => t % 1.5f < TickDuration;

    public Effect Winner(float now) => FirstVisible(now, 1);
    /// <summary>
    /// Lower indexes win, and Winner starts at 1. An effect in the off part of its schedule is
    /// skipped so the next one shows through: EmptyFood waits 3 s, then shows 1.2 s of every 12 s,
    /// so at 16 s, (16 - 3) % 12 = 1 and it is visible.
    /// </summary>
    private Effect FirstVisible(float now, int first)
    {
        for (int i = first; i < end.Length; i++)
        {
            if (!Enabled[i] || now >= end[i]) continue;
            var effect = (Effect)i;
            if (effect == Effect.Cold && ColdStrength == 0 || effect == Effect.Wet && WetStrength == 0) continue;
            float startedAt = now - start[i];
            if (Tick(effect) && !TickVisible(startedAt)) continue;
            if (effect == Effect.FoodExpiring && startedAt % 8f >= 0.8f) continue;
            if (effect == Effect.EmptyFood && (startedAt < 3f || (startedAt - 3f) % 12f >= 1.2f)) continue;
            if (effect == Effect.RestedExpiring && startedAt % 6f >= 1.2f) continue;
            return effect;
        }
        return Effect.None;
    }

    public Effect Current { get; private set; }
    public int Render(float now)
    {
        var effect = Current = Winner(now);
        // Comfort feeds the Resting animation only while Comfort is enabled.
        int comfort = Enabled[(int)Effect.Comfort] ? ComfortLevel : 0;
        if (effect is Effect.Cold or Effect.Wet)
        {
            // The background is the first visible effect after Wet in enum order, or black when
            // there is none.
            var behind = FirstVisible(now, (int)Effect.Wet + 1);
            int background = behind == Effect.None ? 0 : Color(behind, now - start[(int)behind], comfort, Reduced);
            return WeatherTint(effect, background, now - start[(int)effect]);
        }
        return Color(effect, now - start[(int)effect], comfort, Reduced);
    }

    private int WeatherTint(Effect effect, int background, float elapsed)
    {
        // phase runs from 0 to 1 across the tick window, and Wave peaks in the middle, so with
        // strength 12 the tint reaches 12% at phase 0.5.
        float phase = elapsed % 1.5f / TickDuration;
        if (phase >= 1f) return background;
        int strength = effect == Effect.Cold ? ColdStrength : WetStrength;
        return Mix(background, Color(effect, elapsed, 0, Reduced), Wave(phase) * strength / 100f);
    }

    public int Preview(Effect effect, float elapsed)
    {
        if (effect is Effect.Cold or Effect.Wet)
            return WeatherTint(effect, Enabled[(int)Effect.Healthy] ? Color(Effect.Healthy, 0f, 0, Reduced) : 0, elapsed);
        return Tick(effect) && !TickVisible(elapsed) ? 0 : Color(effect, elapsed, 0, Reduced);
    }

    // Advance a packed color toward its target so changes and pauses glide.
    internal static int Soften(int previous, int target, float seconds)
    {
        // Each channel moves at most 400 per second, capped at 40 per call and never below 1: at
        // 0.016 s the step is 6, so fading from black to full red takes 43 calls.
        if (target == -1) return target;
        if (previous == -1) previous = 0;
        int step = Math.Max(1, (int)(Math.Min(0.1f, seconds) * 400f));
        int Move(int shift)
        {
            int a = previous >> shift & 255, b = target >> shift & 255;
            return Math.Max(a - step, Math.Min(a + step, b));
        }
        return Move(16) << 16 | Move(8) << 8 | Move(0);
    }

    private static float Clamp(float x) => Math.Max(0f, Math.Min(1f, x));
    private static float Wave(float t) => 0.5f - 0.5f * (float)Math.Cos(t * 2f * Math.PI);
    /// <summary>
    /// Two peaks, full at 0.17 and 0.64 at 0.51, each 1/6 wide and zero elsewhere; t is not
    /// wrapped, so callers wrap it when the pattern should repeat.
    /// </summary>
    private static float Beat(float t) => Math.Max(Clamp(1f - Math.Abs(t - 0.17f) * 6f), 0.64f * Clamp(1f - Math.Abs(t - 0.51f) * 6f));
    /// <summary>
    /// Blends each channel linearly with the amount clamped to 0..1 and truncated: Mix(0, 0xFF0000,
    /// 0.52) gives red 132, which is what Dim produces.
    /// </summary>
    private static int Mix(int a, int b, float amount)
    {
        float k = Clamp(amount);
        int Channel(int shift) => (int)((a >> shift & 255) * (1f - k) + (b >> shift & 255) * k);
        return Channel(16) << 16 | Channel(8) << 8 | Channel(0);
    }

    /// <summary>
    /// An accent of -1 marks an effect with no accent colour; unlisted effects get -1 for both.
    /// </summary>
    public static (int Main, int Accent) Defaults(Effect effect) => effect switch
    {
        Effect.Death => (0xFF0000, -1),
        Effect.Drowning => (0x00A0, -1),
        Effect.Burning => (0xFF0000, 0xFF4600),
        Effect.Freezing => (0x6345FF, -1),
        Effect.Cold => (0x00CFFF, -1),
        Effect.Poison => (0xBAFF00, -1),
        Effect.Smoked => (0xCF3100, -1),
        Effect.Tarred => (0x6200A0, -1),
        Effect.Wet => (0x0045FF, -1),
        Effect.RaidStart => (0xFF0000, 0xFF7800),
        Effect.Damage => (0xFF1760, -1),
        Effect.LowHealth => (0xFF0000, -1),
        Effect.LowStamina => (0xFF7400, -1),
        Effect.LowEitr => (0xA000FF, -1),
        Effect.FoodExpiring => (0xFFDB00, -1),
        Effect.EmptyFood => (0xFFB500, -1),
        Effect.RestedExpiring => (0xFF7600, -1),
        Effect.Stagger => (0xFF00A0, 0x7600FF),
        Effect.Parry => (0xFFD400, 0xFF6800),
        Effect.CriticalHit => (0xFFB000, -1),
        Effect.ShieldBreak => (0xE400FF, -1),
        Effect.PowerActivated => (0x00FFA0, -1),
        Effect.PowerReady => (0x00FFFF, -1),
        Effect.BossDefeated => (0xFF0000, -1),
        Effect.Portal => (0xFF3900, 0xFFD800),
        Effect.Biome => (0x00FF44, -1),
        Effect.Boss => (0xBB0000, -1),
        Effect.Shield => (0x7400FF, -1),
        Effect.Skill => (0xFFCC00, -1),
        Effect.Recipe => (0x00FF88, -1),
        Effect.Respawn => (0xFFFFFF, 0x00FF00),
        Effect.RaidEnd => (0x44FF00, 0x00FF00),
        Effect.RestedGained => (0xFF9900, 0x00FF00),
        Effect.RestedExpired => (0xFF6700, -1),
        Effect.Sleeping => (0x00115C, -1),
        Effect.Resting => (0x00B000, -1),
        Effect.Comfort => (0x66FF00, -1),
        Effect.Healthy => (0x00FF00, -1),
        _ => (-1, -1)
    };

    public void SetColor(Effect e, int rgb, bool secondary = false) => (secondary ? accent : primary)[(int)e] = rgb;

    private static int Rainbow(int rgb, float t)
    {
        int r = rgb >> 16, g = rgb >> 8 & 255, b = rgb & 255;
        int high = Math.Max(r, Math.Max(g, b)), low = Math.Min(r, Math.Min(g, b));
        float span = high - low;
        // Grey has no hue and t = 0 is no turn, so both cases return the input; otherwise the max
        // and min are kept and only the hue turns, with t = 1 being a full turn.
        if (span == 0f || t == 0f) return rgb;
        float hue = high == r ? (g - b) / span : high == g ? 2f + (b - r) / span : 4f + (r - g) / span;
        int Channel(int offset) => low + (int)Math.Round(span * Clamp(Math.Abs(((hue + offset) % 6f) - 3f) - 1f));
        // Channel reads hue when it is called, so this rotation must come first, and adding 6
        // keeps negative hues positive. Red rotated by t = 1/3 gives hue 2, which yields r 0, g
        // 255, b 0.
        hue = (hue + 6f + t * 6f) % 6f;
        return Channel(0) << 16 | Channel(4) << 8 | Channel(2);
    }

    internal static int Dim(int color) => Mix(0, color, 0.52f);

    internal int Color(Effect e, float t, int comfort, bool reduced)
    {
        if (e == Effect.None) return -1;
        if (e == Effect.Comfort) { e = Effect.Resting; comfort = 18; }
        float comfortAmount = Clamp(comfort / 18f);
        // Reduced freezes most animations at 0.17 s, where Beat peaks; fades driven by t still
        // run.
        float pace = reduced ? 0.17f : t;
        int primary = this.primary[(int)e];
        // Brightness runs from floor to full: Pulse(0.25, 0) gives quarter brightness.
        int Pulse(float floor, float phase) => Mix(0, primary, floor + (1f - floor) * phase);
        // Wave has a period of 1, so pace * 4 cycles every 0.25 s. Burning's phase shifts by 0.37
        // every 1.5 s tick cycle, so its blinks vary. Resting keeps peak brightness at 1, since
        // 0.25 + 0.15c plus 0.75 - 0.15c adds up to 1.
        int color = e switch
        {
            Effect.Death => Mix(primary, 0, t / 2f),
            Effect.Burning => Mix(primary, accent[(int)e], Wave(pace * 4f + (float)Math.Floor(pace / 1.5f) * 0.37f)),
            Effect.RaidStart => Mix(primary, accent[(int)e], Wave(pace * 1.5f)),
            Effect.LowEitr => Pulse(0.25f, Wave(pace / 1.6f)),
            Effect.FoodExpiring => Pulse(0.36f, Wave(pace * 2f)),
            Effect.EmptyFood => Pulse(0.22f, Wave(pace / 1.2f)),
            Effect.RestedExpiring => Pulse(0.22f, Beat(pace)),
            Effect.Stagger or Effect.Parry => Mix(primary, accent[(int)e], pace * 2f),
            Effect.CriticalHit => Pulse(0.36f, Beat(pace)),
            Effect.ShieldBreak => pace < 0.32f ? primary : 0,
            Effect.PowerActivated => Pulse(0.32f, 1f - Clamp(pace)),
            Effect.BossDefeated => Rainbow(primary, reduced ? 0f : pace / 2.6f),
            Effect.Portal => Mix(primary, accent[(int)e], Wave(pace * 1.4f)),
            Effect.Boss => Pulse(0.18f, Wave(pace / 3f)),
            Effect.Shield => Pulse(0.34f, Wave(pace * 1.2f)),
            Effect.Respawn or Effect.RaidEnd or Effect.RestedGained => Mix(primary, accent[(int)e], t / 2f),
            Effect.PowerReady or Effect.Recipe => Pulse(0.14f, Beat(pace)),
            Effect.RestedExpired => Pulse(0.18f, 1f - Clamp(t / 1.4f)),
            Effect.Biome => Rainbow(primary, reduced ? 0f : pace / 1.6f),
            Effect.Skill => Pulse(0.27f, Clamp(t)),
            Effect.Sleeping => Pulse(0.15f, Wave(t / 5f)),
            Effect.Resting => Mix(0, Mix(primary, this.primary[(int)Effect.Comfort], comfortAmount),
                (0.25f + comfortAmount * 0.15f) + Beat(pace % 2f) * (0.75f - comfortAmount * 0.15f)),
            _ => primary
        };
        // Reduced output is dimmed to 52% brightness.
        return reduced ? Dim(color) : color;
    }
}
