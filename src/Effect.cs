/*
 * The lighting effects in priority order (lower values win in Effects.Winner), and the four effects
 * whose default colours, red, green, blue and white, the Ctrl+L test cycle shows for a second each.
 */
namespace RunePulseRGB;

public enum Effect
{
    None, Death, Drowning, Burning, Freezing, Cold, Poison, Smoked, Tarred, Wet, RaidStart, Damage, LowHealth,
    LowStamina, LowEitr, FoodExpiring, EmptyFood, RestedExpiring, Stagger, Parry, CriticalHit, ShieldBreak,
    PowerActivated, PowerReady, BossDefeated, Portal, Biome, Boss, Shield, Skill, Recipe, Respawn, RaidEnd,
    RestedGained, RestedExpired, Sleeping, Resting, Comfort, Healthy
}

internal static class Lights
{
    public static readonly Effect[] Preview = [Effect.LowHealth, Effect.Healthy, Effect.Drowning, Effect.Respawn];
}
