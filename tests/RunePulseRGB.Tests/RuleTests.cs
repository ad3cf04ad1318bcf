// Rules the jobs rest on: the overlay text held through a tick cycle and yielding to higher priority or an override.
using Xunit;

namespace RunePulseRGB.Tests;

public sealed class RuleTests
{
    [Fact]
    public void OverlayHoldsAGameplayTickingNameButYieldsToHigherPriorityAndOverrides()
    {
        var overlay = new OverlayStatus();
        overlay.Update(Effect.Burning, false, 0f);
        overlay.Update(Effect.Healthy, false, 1f);
        Assert.Equal("Burning", overlay.HudTitle);
        overlay.Update(Effect.Healthy, false, 1.6f);
        Assert.Equal("Healthy", overlay.HudTitle);
        overlay.Update(Effect.Burning, true, 2f);
        overlay.Update(Effect.LowHealth, true, 2.1f);
        Assert.Equal(("Low Health", "Preview"), (overlay.HudTitle, overlay.HudDetail));
        overlay.Update(Effect.Burning, true, 2.2f);
        overlay.Update(Effect.Healthy, false, 2.3f);
        Assert.Equal(("Healthy", ""), (overlay.HudTitle, overlay.HudDetail));
        overlay.Reset();
        Assert.Equal(("No effect", "Following gameplay"), (overlay.Title, overlay.Detail));
    }
}
