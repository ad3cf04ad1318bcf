/*
 * One output device fed from a background thread: Update sets Color, and the thread sends the newest
 * colour at once and again every second, so a device with a timeout stays lit; -1 sends nothing.
 * Stop ends the thread, applies the release behaviour and closes the device. Errors are logged once
 * each time sending starts to fail.
 */
using System;
using System.Threading;

namespace RunePulseRGB;

public enum SteelSeriesMode { DirectUsb, GameSense, Off }
public enum ReleaseBehavior { Automatic, RestorePrevious, CustomColor, TurnOff, ReleaseOnly }

internal sealed class ReleaseSettings
{
    public ReleaseBehavior Behavior { get; set; }
    public int Color { get; set; }
}

internal interface IDevice : IDisposable
{
    /// <summary>Shows a colour while the game runs.</summary>
    void Send(int rgb);
    /// <summary>Shows a colour meant to stay after the game lets go.</summary>
    void Final(int rgb) => Send(rgb);
    /// <summary>Puts back what the device showed before; false when it cannot.</summary>
    bool Restore();
}

internal sealed class Output
{
    private readonly IDevice device;
    private readonly Action<string> log;
    private readonly ReleaseSettings release;
    private readonly AutoResetEvent wake = new(false);
    private readonly Thread thread;
    private volatile int color = -1;
    private volatile bool stopping;

    public Output(IDevice device, Action<string> log, ReleaseSettings release)
    {
        (this.device, this.log, this.release) = (device, log, release);
        thread = new(Run) { IsBackground = true, Name = "RunePulseRGB " + device.GetType().Name };
        thread.Start();
    }

    public int Color
    {
        get => color;
        set { if (color == value) return; color = value; wake.Set(); }
    }

    private void Run()
    {
        bool failing = false;
        while (!stopping)
        {
            int rgb = color;
            if (rgb != -1)
            {
                try { device.Send(rgb); failing = false; }
                catch (Exception e) { if (!failing) log(device.GetType().Name + ": " + e.Message); failing = true; }
            }
            wake.WaitOne(1000);
        }
    }

    /// <summary>
    /// Automatic restores the device, or shows the release colour when it cannot restore;
    /// RestorePrevious only restores; CustomColor and TurnOff send a final colour; ReleaseOnly sends
    /// nothing.
    /// </summary>
    public void Stop()
    {
        stopping = true;
        wake.Set();
        thread.Join();
        try
        {
            switch (release.Behavior)
            {
                case ReleaseBehavior.Automatic: if (!device.Restore()) device.Final(release.Color); break;
                case ReleaseBehavior.RestorePrevious: device.Restore(); break;
                case ReleaseBehavior.CustomColor: device.Final(release.Color); break;
                case ReleaseBehavior.TurnOff: device.Final(0); break;
            }
        }
        catch (Exception e) { log(device.GetType().Name + ": " + e.Message); }
        finally { device.Dispose(); }
    }
}
