/*
 * Stand-ins for the lighting hosts the plug-in talks to, on loopback: a WLED controller (UDP 21324),
 * an OpenRGB SDK server with one lamp controller (TCP 6742) and SteelSeries Engine's GameSense API
 * (HTTP, announced in coreProps.json as Engine does). Each prints what it receives when it changes,
 * and keeps it in Seen.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

public abstract class Device
{
    public readonly ConcurrentQueue<string> Seen = new();
    private string last = "";
    protected void Print(string text)
    {
        if (text == last) return;
        last = text;
        Seen.Enqueue(text);
        Console.WriteLine(text);
    }
    protected static string Hex(int r, int g, int b) => $"#{r:X2}{g:X2}{b:X2}";
}

public sealed class WledDevice : Device
{
    public WledDevice(int port)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Task.Run(async () =>
        {
            while (true)
            {
                byte[] p = (await udp.ReceiveAsync()).Buffer;
                // Timeout 0 is reported as the end of realtime mode, but a timeout that runs out
                // does nothing here, while WLED returns to its own effect once that many seconds
                // pass without a packet, unless the timeout is 255.
                if (p.Length >= 5 && p[0] == 2)
                    Print(p[1] == 0 ? "wled: realtime ended" : $"wled: {(p.Length - 2) / 3} leds {Hex(p[2], p[3], p[4])} timeout {p[1]}");
            }
        });
    }
}

public sealed class OpenRgbServer : Device
{
    private uint[] colors = Enumerable.Repeat(0x0000FFu, 8).ToArray();
    private int mode;
    private static readonly string[] Modes = ["Static", "Direct"];

    private static void Text(BinaryWriter w, string s) { w.Write((ushort)(s.Length + 1)); w.Write(Encoding.ASCII.GetBytes(s + "\0")); }

    /// <summary>Controller data of protocol 0: one zone of eight LEDs, modes Static and Direct.</summary>
    private byte[] Data()
    {
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        w.Write(0); w.Write(0);
        foreach (string s in new[] { "Stand-in lamp", "OpenRGB stand-in", "1", "0", "loopback" }) Text(w, s);
        w.Write((ushort)Modes.Length); w.Write(mode);
        foreach (string m in Modes) { Text(w, m); for (int i = 0; i < 9; i++) w.Write(0); w.Write((ushort)0); }
        w.Write((ushort)1); Text(w, "Lamp"); w.Write(0); w.Write(8); w.Write(8); w.Write(8); w.Write((ushort)0);
        w.Write((ushort)8); for (int i = 0; i < 8; i++) { Text(w, "LED " + i); w.Write(i); }
        w.Write((ushort)colors.Length); foreach (uint c in colors) w.Write(c);
        byte[] data = body.ToArray();
        BitConverter.GetBytes(data.Length).CopyTo(data, 0);
        return data;
    }

    public OpenRgbServer(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            // Clients are served one at a time, and the next is accepted only after the previous
            // one leaves, unlike the OpenRGB server, which serves several clients at once.
            while (true)
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        reader.ReadBytes(4);
                        uint device = reader.ReadUInt32(), id = reader.ReadUInt32();
                        var payload = new BinaryReader(new MemoryStream(reader.ReadBytes((int)reader.ReadUInt32())));
                        byte[]? answer = id == 0 ? BitConverter.GetBytes(1) : id == 1 ? Data() : null;
                        if (answer != null)
                            stream.Write([.. Encoding.ASCII.GetBytes("ORGB"), .. BitConverter.GetBytes(device), .. BitConverter.GetBytes(id), .. BitConverter.GetBytes(answer.Length), .. answer]);
                        else if (id == 1101) { payload.ReadUInt32(); mode = payload.ReadInt32(); Print("openrgb: mode " + Modes[mode]); }
                        else if (id == 1050)
                        {
                            payload.ReadUInt32();
                            colors = Enumerable.Range(0, payload.ReadUInt16()).Select(_ => payload.ReadUInt32()).ToArray();
                            Print($"openrgb: {colors.Length} leds {Hex((int)colors[0] & 255, (int)colors[0] >> 8 & 255, (int)colors[0] >> 16 & 255)}");
                        }
                    }
                }
                catch (EndOfStreamException) { Print("openrgb: client left"); }
                catch (IOException) { Print("openrgb: client left"); }
            }
        });
    }
}

public sealed class GameSenseServer : Device
{
    public GameSenseServer(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SteelSeries", "SteelSeries Engine 3");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "coreProps.json"), $"{{\"address\":\"127.0.0.1:{port}\"}}");
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                string path = context.Request.Url!.AbsolutePath.Trim('/');
                Match c = Regex.Match(body, "\"red\":(\\d+),\"green\":(\\d+),\"blue\":(\\d+)");
                if (path == "game_event" && c.Success) Print("gamesense: " + Hex(int.Parse(c.Groups[1].Value), int.Parse(c.Groups[2].Value), int.Parse(c.Groups[3].Value)));
                else if (path != "game_heartbeat") Print("gamesense: " + path);
                // Every request gets status 200 whatever its JSON, and nothing here ends the game
                // after a stretch without events, as Engine does once its timer runs out.
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });
    }
}

public static class Program
{
    public static void Main()
    {
        _ = new WledDevice(21324);
        _ = new OpenRgbServer(6742);
        _ = new GameSenseServer(51248);
        Console.WriteLine("devices: WLED udp 21324, OpenRGB tcp 6742, GameSense http 51248; Ctrl+C ends");
        Thread.Sleep(Timeout.Infinite);
    }
}
