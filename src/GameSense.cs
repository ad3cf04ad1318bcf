/*
 * SteelSeries GameSense output through SteelSeries Engine's local HTTP JSON API, at the address that
 * Engine writes to coreProps.json. The first send registers the game and binds an event whose colour
 * comes from the event frame; a new colour is sent as that event, an unchanged one as a heartbeat.
 * Restoring stops the game, so Engine resumes its own profile.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace RunePulseRGB;

internal sealed class GameSense : IDevice
{
    private const string Game = "RUNEPULSERGB", Event = "COLOR";
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private string? address;
    private int last = -1, value;

    private static string CoreProps => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SteelSeries", "SteelSeries Engine 3", "coreProps.json");

    private void Post(string path, string json)
    {
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        http.PostAsync($"http://{address}/{path}", content).GetAwaiter().GetResult().Dispose();
    }

    private void Register()
    {
        if (address != null) return;
        Match match = Regex.Match(File.ReadAllText(CoreProps), "\"address\"\\s*:\\s*\"([^\"]+)\"");
        if (!match.Success) throw new InvalidDataException("coreProps.json has no address.");
        address = match.Groups[1].Value;
        Post("game_metadata", $"{{\"game\":\"{Game}\",\"game_display_name\":\"RunePulseRGB\",\"developer\":\"dallara\"}}");
        Post("bind_game_event", $"{{\"game\":\"{Game}\",\"event\":\"{Event}\",\"value_optional\":true,\"handlers\":[" +
            "{\"device-type\":\"keyboard\",\"zone\":\"all\",\"mode\":\"context-color\",\"context-frame-key\":\"color\"}," +
            "{\"device-type\":\"rgb-1-zone\",\"zone\":\"one\",\"mode\":\"context-color\",\"context-frame-key\":\"color\"}]}");
    }

    public void Send(int rgb)
    {
        try
        {
            Register();
            if (rgb == last) { Post("game_heartbeat", $"{{\"game\":\"{Game}\"}}"); return; }
            // The value changes with every event so Engine never skips one as a repeat.
            value = (value + 1) % 100;
            Post("game_event", $"{{\"game\":\"{Game}\",\"event\":\"{Event}\",\"data\":{{\"value\":{value},\"frame\":{{\"color\":" +
                $"{{\"red\":{rgb >> 16 & 255},\"green\":{rgb >> 8 & 255},\"blue\":{rgb & 255}}}}}}}}}");
            last = rgb;
        }
        catch { address = null; last = -1; throw; }
    }

    public bool Restore()
    {
        if (address != null) Post("stop_game", $"{{\"game\":\"{Game}\"}}");
        return true;
    }

    public void Dispose() => http.Dispose();
}
