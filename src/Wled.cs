/*
 * WLED realtime output over UDP: DRGB packets, byte 0 = 2, byte 1 = seconds WLED waits for the next
 * packet before it returns to its own effect, then red, green, blue for each LED. Colours are sent
 * with a two-second timeout and resent every second by Output; a final colour uses 255, which WLED
 * holds, and restoring sends timeout 0, which ends realtime mode at once.
 */
using System.Net;
using System.Net.Sockets;

namespace RunePulseRGB;

internal sealed class Wled(IPAddress address, int leds, int port) : IDevice
{
    private readonly UdpClient udp = new();
    private readonly IPEndPoint target = new(address, port);

    internal static byte[] Packet(int rgb, int leds, byte timeout)
    {
        var packet = new byte[2 + 3 * leds];
        packet[0] = 2;
        packet[1] = timeout;
        for (int i = 2; i < packet.Length; i += 3)
            (packet[i], packet[i + 1], packet[i + 2]) = ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return packet;
    }

    private void Write(int rgb, byte timeout)
    {
        byte[] packet = Packet(rgb, leds, timeout);
        udp.Send(packet, packet.Length, target);
    }

    public void Send(int rgb) => Write(rgb, 2);
    public void Final(int rgb) => Write(rgb, 255);
    public bool Restore() { Write(0, 0); return true; }
    public void Dispose() => udp.Dispose();
}
