/*
 * The text of the overlay: the name of the effect in focus, and whether a preview, swatch or the
 * Ctrl+L cycle is overriding gameplay. A ticking effect is shown only in part of its 1.5 s cycle, so
 * a name that gameplay showed is held through the rest of the cycle unless an effect of higher
 * priority or an override takes over; an override names exactly what it shows.
 */
using System.Text.RegularExpressions;

namespace RunePulseRGB;

internal sealed class OverlayStatus
{
    private Effect shown;
    private float seen;
    private bool overriding;

    public void Update(Effect focus, bool overriding, float now)
    {
        bool held = !overriding && !this.overriding && Effects.Tick(shown) && now - seen < 1.5f && focus > shown;
        this.overriding = overriding;
        if (!held) shown = focus;
        if (focus == shown) seen = now;
    }

    public void Reset() { shown = Effect.None; overriding = false; }

    /// <summary>Spaces the enum name at its capitals: LowHealth becomes "Low Health".</summary>
    private string Name => Regex.Replace(shown.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
    public string Title => shown == Effect.None ? "No effect" : Name;
    public string Detail => overriding ? "Preview overrides gameplay" : "Following gameplay";
    public string HudTitle => shown == Effect.None ? "RGB" : Name;
    public string HudDetail => overriding ? "Preview" : "";
}
