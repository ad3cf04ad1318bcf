/*
 * Direct output to a SteelSeries USB HID device (vendor 0x1038) through HidSharp, without Engine.
 * Each colour is one output report: report id 0, then red, green and blue, padded to the device's
 * report length. The device cannot report its colour, so Restore fails and Automatic falls back to
 * the release colour.
 */
using System.Linq;
using HidSharp;

namespace RunePulseRGB;

internal sealed class UsbLamp : IDevice
{
    private const int Vendor = 0x1038;
    private HidStream? stream;

    internal static byte[] Report(int rgb, int length)
    {
        var report = new byte[length];
        (report[1], report[2], report[3]) = ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return report;
    }

    public void Send(int rgb)
    {
        if (stream == null)
        {
            HidDevice device = DeviceList.Local.GetHidDevices(Vendor).FirstOrDefault(d => d.GetMaxOutputReportLength() >= 4)
                ?? throw new System.IO.IOException("No SteelSeries USB device found.");
            stream = device.Open();
        }
        try { stream.Write(Report(rgb, stream.Device.GetMaxOutputReportLength())); }
        catch { Dispose(); throw; }
    }

    public bool Restore() => false;
    public void Dispose() { stream?.Dispose(); stream = null; }
}
