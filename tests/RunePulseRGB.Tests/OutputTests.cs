// The outputs against the device stand-ins on loopback, and the release rules of Output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace RunePulseRGB.Tests;

public sealed class OutputTests
{
    private static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port. The listener is stopped straight away,
        // so the device class can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Until(Device device, string text)
    {
        // Polls for up to 100 × 50 ms, about five seconds, then asserts, so a timeout fails with
        // the device's log in the message.
        for (int i = 0; i < 100 && !device.Seen.Contains(text); i++) Thread.Sleep(50);
        Assert.Contains(text, device.Seen);
    }

    /// <summary>
    /// The callback given as the second argument does nothing, and the release colour comes from
    /// the test.
    /// </summary>
    private static Output Start(IDevice device, ReleaseBehavior behavior, int color) =>
        new(device, _ => { }, new ReleaseSettings { Behavior = behavior, Color = color });

    [Fact]
    public void WledSendsRealtimeColourAndHoldsTheReleaseColour()
    {
        int port = FreePort();
        var wled = new WledDevice(port);
        Output output = Start(new Wled(IPAddress.Loopback, 3, port), ReleaseBehavior.CustomColor, 0x123456);
        output.Color = 0xFF0000;
        // The first line pins the realtime colour with timeout 2. After Stop, the release colour
        // is expected with timeout 255.
        Until(wled, "wled: 3 leds #FF0000 timeout 2");
        output.Stop();
        Until(wled, "wled: 3 leds #123456 timeout 255");
    }

    [Fact]
    public void OpenRgbUsesDirectModeAndRestoresTheController()
    {
        int port = FreePort();
        var server = new OpenRgbServer(port);
        Output output = Start(new OpenRgb(port), ReleaseBehavior.Automatic, 0);
        output.Color = 0x00FF00;
        Until(server, "openrgb: 8 leds #00FF00");
        output.Stop();
        Until(server, "openrgb: 8 leds #FF0000");
        // Order matters: Direct mode before the live colour, then Static mode and the controller's
        // earlier red on release.
        Assert.Equal(["openrgb: mode Direct", "openrgb: 8 leds #00FF00", "openrgb: mode Static", "openrgb: 8 leds #FF0000"], server.Seen.Take(4));
    }

    [Fact]
    public void GameSenseSendsEventsAndStopsTheGame()
    {
        var engine = new GameSenseServer(FreePort());
        Output output = Start(new GameSense(), ReleaseBehavior.Automatic, 0);
        output.Color = 0xABCDEF;
        Until(engine, "gamesense: #ABCDEF");
        output.Stop();
        // The whole log must be exactly these four messages, with stop_game last.
        Assert.Equal(["gamesense: game_metadata", "gamesense: bind_game_event", "gamesense: #ABCDEF", "gamesense: stop_game"], engine.Seen);
    }

    /// <summary>
    /// Report ID 0 comes first, then red, green and blue bytes, then zeros up to the requested
    /// length of 6.
    /// </summary>
    [Fact]
    public void UsbReportHoldsTheColourAfterReportIdZero() =>
        Assert.Equal(new byte[] { 0, 0x10, 0x20, 0x30, 0, 0 }, UsbLamp.Report(0x102030, 6));

    /// <summary>
    /// Records every device call in order; Restore reports success or failure as set by the
    /// constructor flag.
    /// </summary>
    private sealed class Recorder(bool canRestore) : IDevice
    {
        public readonly List<string> Calls = [];
        /// <summary>
        /// Send takes the lock because Sends reads the list while Output may still be sending.
        /// </summary>
        public void Send(int rgb) { lock (Calls) Calls.Add($"send {rgb:X6}"); }
        public void Final(int rgb) => Calls.Add($"final {rgb:X6}");
        public bool Restore() { Calls.Add("restore"); return canRestore; }
        public void Dispose() => Calls.Add("dispose");
    }

    /// <summary>
    /// Automatic falls back to the final colour only when Restore fails. RestorePrevious has no
    /// fallback, and ReleaseOnly makes no call. Dispose is always the last call.
    /// </summary>
    [Theory]
    [InlineData(ReleaseBehavior.Automatic, true, "restore")]
    [InlineData(ReleaseBehavior.Automatic, false, "restore,final 0000FF")]
    [InlineData(ReleaseBehavior.RestorePrevious, false, "restore")]
    [InlineData(ReleaseBehavior.CustomColor, true, "final 0000FF")]
    [InlineData(ReleaseBehavior.TurnOff, true, "final 000000")]
    [InlineData(ReleaseBehavior.ReleaseOnly, true, "")]
    public void StopAppliesTheReleaseBehaviour(ReleaseBehavior behavior, bool canRestore, string expected)
    {
        var device = new Recorder(canRestore);
        Output output = Start(device, behavior, 0x0000FF);
        // Gives Output 100 ms to start before Stop.
        Thread.Sleep(100);
        output.Stop();
        Assert.Equal(expected.Split(',', StringSplitOptions.RemoveEmptyEntries).Append("dispose"), device.Calls);
    }

    private static int Sends(Recorder device) { lock (device.Calls) return device.Calls.Count(c => c.StartsWith("send")); }

    [Fact]
    public void OutputSendsTheNewestColourAndNothingForMinusOne()
    {
        var device = new Recorder(true);
        Output output = Start(device, ReleaseBehavior.ReleaseOnly, 0);
        output.Color = 0x010203;
        int sent = 0;
        // Waits up to about five seconds for the first send, keeping its count.
        for (int i = 0; i < 100 && (sent = Sends(device)) == 0; i++) Thread.Sleep(50);
        Assert.NotEqual(0, sent);
        output.Color = -1;
        // Only a send already under way may follow -1; a resend would come after a second.
        Thread.Sleep(2500);
        output.Stop();
        // At most one more send may appear after -1.
        Assert.InRange(Sends(device), sent, sent + 1);
        // Distinct shows that only the one colour was ever sent and that dispose came last.
        Assert.Equal(["send 010203", "dispose"], device.Calls.Distinct());
    }
}
