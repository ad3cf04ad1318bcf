/*
 * Draws the settings row for one effect: an on/off toggle bound to a bool entry, one or two colour
 * swatches, a reset button and, below them, a hex field and three sliders for the swatch last
 * clicked. EffectRow keeps the selected entry and its hex text between GUI passes, so the editor
 * stays open across frames. Swatch sets the selection, and EditColor writes changes straight back
 * into the colour entries. The editor opens from the next pass, as IMGUI lays out only the controls
 * that its Layout pass drew.
 */
using System;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Bootstrap;

namespace RunePulseRGB;

/// <summary>
/// Display hints for one setting; CustomDrawer receives the entry, which matches the signature of
/// EffectRow.Draw.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public bool? HideDefaultButton;
    public Action<ConfigEntryBase>? CustomDrawer;
}

// Drawer for effect settings: toggle, main/accent swatches, and RGB editor.
internal sealed class EffectRow(ConfigEntry<Color> main, ConfigEntry<Color>? accent)
{
    /// <summary>
    /// The entry whose editor is open, or null when it is closed; hex holds the field's text, which
    /// may be partial input that has not been applied.
    /// </summary>
    private ConfigEntry<Color>? selected;
    private string hex = "";

    public void Draw(ConfigEntryBase setting)
    {
        // The setting must be a bool entry; any other type throws here.
        var enabled = (ConfigEntry<bool>)setting;
        var open = selected != null;
        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal();
        var toggled = GUILayout.Toggle(enabled.Value, enabled.Value ? "On" : "Off", GUILayout.Width(56f));
        if (toggled != enabled.Value) enabled.Value = toggled;
        Swatch(main, "Main");
        if (accent != null) Swatch(accent, "Accent");
        if (GUILayout.Button("Reset", GUILayout.Width(65f)))
        {
            enabled.BoxedValue = enabled.DefaultValue;
            main.BoxedValue = main.DefaultValue;
            if (accent != null) accent.BoxedValue = accent.DefaultValue;
            selected = null;
        }
        GUILayout.EndHorizontal();
        if (open && selected != null) EditColor();
        GUILayout.EndVertical();
    }

    private void Swatch(ConfigEntry<Color> entry, string label)
    {
        var rect = GUILayoutUtility.GetRect(38f, 24f, GUILayout.ExpandWidth(true));
        if (GUI.Button(rect, new GUIContent("", label + " #" + ColorUtility.ToHtmlStringRGB(entry.Value))))
        {
            // Clicking the open swatch closes the editor; clicking the other swatch switches to it
            // and reloads the text.
            selected = selected == entry ? null : entry;
            hex = ColorUtility.ToHtmlStringRGB(entry.Value);
        }
        var old = GUI.color;
        GUI.color = entry.Value;
        GUI.DrawTexture(new Rect(rect.x + 5f, rect.y + 4f, rect.width - 10f, rect.height - 8f), Texture2D.whiteTexture);
        GUI.color = old;
    }

    private void EditColor()
    {
        var entry = selected!;
        GUILayout.BeginHorizontal();
        GUILayout.Label(entry == main ? "Main #" : "Accent #", GUILayout.Width(80f));
        var next = GUILayout.TextField(hex, 7).TrimStart('#');
        if (next != hex)
        {
            hex = next;
            // Partial or invalid text stays in the field, but only six valid hex digits change the
            // colour.
            if (hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out var parsed))
                entry.Value = parsed;
        }
        if (GUILayout.Button("Done", GUILayout.Width(65f))) selected = null;
        GUILayout.EndHorizontal();

        var current = (Color32)entry.Value;
        var edited = new Color32(Channel("R", current.r), Channel("G", current.g), Channel("B", current.b), 255);
        // When no slider moved, nothing is written, so hex text being typed is not overwritten
        // each frame.
        if (edited.r == current.r && edited.g == current.g && edited.b == current.b) return;
        entry.Value = edited;
        hex = ColorUtility.ToHtmlStringRGB(edited);
    }

    private static byte Channel(string label, byte value)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, GUILayout.Width(20f));
        var next = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, 0f, 255f));
        GUILayout.Label(next.ToString(), GUILayout.Width(40f));
        GUILayout.EndHorizontal();
        return (byte)next;
    }
}
