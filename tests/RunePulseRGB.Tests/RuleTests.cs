// Rules the jobs rest on: the overlay text held through a tick cycle and yielding to higher priority.
using Xunit;

namespace RunePulseRGB.Tests;

public sealed class RuleTests
{
    [Fact]
    public void OverlayHoldsATickingNameButYieldsToHigherPriority()
    {
        var overlay = new OverlayStatus();
        overlay.Update(Effect.Burning, false, 0f);
        overlay.Update(Effect.Healthy, false, 1f);
        Assert.Equal("Burning", overlay.HudTitle);
        overlay.Update(Effect.Healthy, false, 1.6f);
        Assert.Equal("Healthy", overlay.HudTitle);
        overlay.Update(Effect.Burning, true, 2f);
        overlay.Update(Effect.Death, true, 2.1f);
        Assert.Equal(("Death", "Preview"), (overlay.HudTitle, overlay.HudDetail));
        overlay.Reset();
        Assert.Equal(("No effect", "Following gameplay"), (overlay.Title, overlay.Detail));
    }
}
