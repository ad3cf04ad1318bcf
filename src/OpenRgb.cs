/*
 * OpenRGB SDK client on loopback (protocol 0). Each packet has a 16-byte header: "ORGB", device
 * index, packet id and payload length, little-endian. On connecting it reads every controller, keeps
 * those with a mode named Direct, remembers their active mode and colours, and switches them to
 * Direct; colours then go out as UpdateLEDs. Restoring puts back the remembered mode and colours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RunePulseRGB;

internal sealed class OpenRgb(int port) : IDevice
{
    /// <summary>
    /// The packet ids used here are 0 for the controller count, 1 for one controller's data, 1050
    /// to set every LED of a controller at once and 1101 to change its mode.
    /// </summary>
    internal const uint ControllerCount = 0, ControllerData = 1, UpdateLeds = 1050, UpdateMode = 1101;

    /// <summary>One controller: its mode blocks as sent by the server, so they can be sent back.</summary>
    internal sealed class Controller
    {
        public uint Index;
        /// <summary>
        /// DirectMode stays -1 when no mode is named Direct, and Connect drops such a controller;
        /// ActiveMode is the mode that was on when the data was read, which Restore puts back.
        /// </summary>
        public int ActiveMode, DirectMode = -1;
        /// <summary>
        /// Each block runs from the name's length prefix through the mode's colour list, the exact
        /// bytes that UpdateMode expects after the mode index.
        /// </summary>
        public readonly List<(string Name, byte[] Data)> Modes = new();
        /// <summary>
        /// These are the colours read on connecting; Restore sends them back, and their count is
        /// how many LEDs Send fills.
        /// </summary>
        public uint[] Colors = [];
    }

    private TcpClient? client;
    private Stream? stream;
    private List<Controller> controllers = new();

    private void Write(uint device, uint id, byte[] payload)
    {
        // BinaryWriter writes little-endian, which matches the header layout, and the whole packet
        // is built first so it goes out in one stream write.
        var packet = new MemoryStream();
        var writer = new BinaryWriter(packet);
        writer.Write(Encoding.ASCII.GetBytes("ORGB"));
        writer.Write(device); writer.Write(id); writer.Write((uint)payload.Length); writer.Write(payload);
        stream!.Write(packet.ToArray(), 0, (int)packet.Length);
    }

    private byte[] Request(uint device, uint id)
    {
        // The request has an empty payload. The next packet read is taken as the answer, and its
        // device index and packet id are skipped unread.
        Write(device, id, []);
        var reader = new BinaryReader(stream!);
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "ORGB") throw new IOException("Not an OpenRGB server.");
        reader.ReadUInt32(); reader.ReadUInt32();
        return reader.ReadBytes((int)reader.ReadUInt32());
    }

    /// <summary>Reads controller data of protocol 0 up to its colours.</summary>
    internal static Controller Parse(uint index, byte[] data)
    {
        var reader = new BinaryReader(new MemoryStream(data));
        // A protocol string is a 2-byte length that counts a trailing NUL, then ASCII bytes;
        // "Direct" is sent as length 7, and TrimEnd drops the NUL.
        string Text() => Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadUInt16())).TrimEnd('\0');
        // These are the data size and device type, then the five strings of protocol 0: name,
        // description, version, serial and location.
        reader.ReadUInt32(); reader.ReadInt32();
        for (int i = 0; i < 5; i++) Text();
        var controller = new Controller { Index = index };
        int modes = reader.ReadUInt16();
        controller.ActiveMode = reader.ReadInt32();
        for (int m = 0; m < modes; m++)
        {
            long start = reader.BaseStream.Position;
            string name = Text();
            // A mode has nine 4-byte fields after its name, then a 2-byte colour count and 4 bytes
            // per colour.
            reader.ReadBytes(4 * 9);
            reader.ReadBytes(4 * reader.ReadUInt16());
            long end = reader.BaseStream.Position;
            // If several modes are named Direct, the last one wins.
            if (name == "Direct") controller.DirectMode = m;
            // A "Direct" block with no colours is 2 + 7 + 36 + 2 = 47 bytes.
            controller.Modes.Add((name, data.Skip((int)start).Take((int)(end - start)).ToArray()));
        }
        int zones = reader.ReadUInt16();
        for (int z = 0; z < zones; z++)
        {
            Text();
            // A zone has four 4-byte fields, then a matrix whose 2-byte length counts bytes.
            reader.ReadBytes(4 * 4);
            int matrix = reader.ReadUInt16();
            reader.ReadBytes(matrix);
        }
        int leds = reader.ReadUInt16();
        // Each LED has a name and a 4-byte value, and nothing after the colour list is read.
        for (int l = 0; l < leds; l++) { Text(); reader.ReadUInt32(); }
        controller.Colors = new uint[reader.ReadUInt16()];
        for (int c = 0; c < controller.Colors.Length; c++) controller.Colors[c] = reader.ReadUInt32();
        return controller;
    }

    private void SetMode(Controller controller, int mode)
    {
        byte[] block = controller.Modes[mode].Data;
        // The size field counts itself and the mode index: a 47-byte block gives 8 + 47 = 55.
        Write(controller.Index, UpdateMode, BitConverter.GetBytes((uint)(8 + block.Length)).Concat(BitConverter.GetBytes(mode)).Concat(block).ToArray());
    }

    /// <summary>
    /// The size counts itself and the 2-byte count: eight colours give 6 + 32 = 38.
    /// </summary>
    private void SetColors(Controller controller, uint[] colors) =>
        Write(controller.Index, UpdateLeds, BitConverter.GetBytes((uint)(6 + 4 * colors.Length)).Concat(BitConverter.GetBytes((ushort)colors.Length))
            .Concat(colors.SelectMany(BitConverter.GetBytes)).ToArray());

    private void Connect()
    {
        // A live connection is reused, and any other state drops the old socket and reads every
        // controller again.
        if (client is { Connected: true }) return;
        Dispose();
        client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        stream = client.GetStream();
        uint count = BitConverter.ToUInt32(Request(0, ControllerCount), 0);
        // Controllers are addressed by their position 0..count-1. Those without Direct are left
        // out, so Send and Restore never touch them.
        controllers = Enumerable.Range(0, (int)count).Select(i => Parse((uint)i, Request((uint)i, ControllerData)))
            .Where(c => c.DirectMode >= 0).ToList();
        // The switch comes only after every controller is parsed, so ActiveMode holds the mode
        // from before the plug-in took over.
        foreach (Controller controller in controllers) SetMode(controller, controller.DirectMode);
    }

    public void Send(int rgb)
    {
        // Any failure drops the connection, so the next Send reconnects and reads everything
        // again; Output logs the rethrown error.
        try
        {
            Connect();
            // OpenRGB colours are 0x00BBGGRR.
            uint color = (uint)((rgb & 255) << 16 | (rgb & 0xFF00) | rgb >> 16 & 255);
            // 0xFF8000 becomes 0x008000FF, and the same colour is repeated for each LED counted at
            // connect.
            foreach (Controller controller in controllers) SetColors(controller, Enumerable.Repeat(color, controller.Colors.Length).ToArray());
        }
        catch { Dispose(); throw; }
    }

    public bool Restore()
    {
        // With no connection there is nothing to put back, yet true is returned, so Automatic
        // sends no release colour.
        if (stream == null) return true;
        // The mode goes back first, then the saved colours.
        foreach (Controller controller in controllers) { SetMode(controller, controller.ActiveMode); SetColors(controller, controller.Colors); }
        return true;
    }

    public void Dispose()
    {
        // Clearing both fields makes Connect and Restore treat the device as unconnected.
        client?.Dispose();
        client = null;
        stream = null;
    }
}
