/*
 * Stand-in for Unity's immediate-mode GUI. Nothing is drawn: each control records what it shows in
 * GUI.Drawn and returns its input unchanged, unless the start queued a click, text or slider value for
 * it in GUI.Queued. A button or toggle is named by its text or tooltip, a text field or slider by the
 * label drawn just before it; a queued name also matches a longer name that goes on after a space.
 * As in Unity, a Layout event records the layout groups that a pass opens, and any other event that
 * opens more than were recorded throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine;

public enum EventType { Layout, Repaint, MouseUp }
public sealed class Event
{
    public static Event current { get; set; } = new();
    public EventType type;
}
public enum TextAnchor { MiddleLeft }
public enum FontStyle { Normal, Bold }
public sealed class GUIStyleState { public Color textColor; }
public sealed class GUIStyle
{
    public TextAnchor alignment;
    public FontStyle fontStyle;
    public int fontSize;
    public GUIStyleState normal = new();
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; normal.textColor = other.normal.textColor; }
}
public sealed class GUISkin { public GUIStyle label = new(); }
public sealed class GUIContent(string text, string tooltip) { public string text = text, tooltip = tooltip; }
public sealed class GUILayoutOption { }

public static class GUI
{
    public static Color color { get; set; } = Color.white;
    public static int depth { get; set; }
    public static GUISkin skin { get; } = new();
    public static readonly List<string> Drawn = new();
    /// <summary>Input for the next pass, keyed "click NAME", "type NAME" or "slide NAME".</summary>
    public static readonly Dictionary<string, string> Queued = new();
    internal static string lastLabel = "";

    /// <summary>Records a control and takes the input queued for it, or null.</summary>
    internal static string Control(string kind, string name, string shown = null)
    {
        Drawn.Add(shown == null ? $"{kind} {name}" : $"{kind} {name} = {shown}");
        string key = Queued.Keys.FirstOrDefault(k => k == kind + " " + name || (kind + " " + name).StartsWith(k + " "));
        if (key == null) return null;
        string input = Queued[key];
        Queued.Remove(key);
        return input;
    }
    public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add("label " + text);
    public static void DrawTexture(Rect position, Texture image) => Drawn.Add("texture #" + ColorUtility.ToHtmlStringRGB(color));
    public static bool Button(Rect position, GUIContent content) => Control("click", content.text.Length > 0 ? content.text : content.tooltip) != null;
}

public static class GUILayoutUtility
{
    public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new(0, 0, width, height);

    private static Event pass;
    private static int recorded, opened;
    /// <summary>Counts a group opened in this pass; a new Event.current starts a new pass.</summary>
    internal static void Group()
    {
        if (pass != Event.current) (pass, opened) = (Event.current, 0);
        if (Event.current.type == EventType.Layout) recorded = ++opened;
        else if (++opened > recorded) throw new ArgumentException($"{Event.current.type} opens layout group {opened}, but Layout recorded only {recorded}");
    }
}

public static class GUILayout
{
    public static GUILayoutOption Width(float width) => new();
    public static GUILayoutOption ExpandWidth(bool expand) => new();
    public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.Group();
    public static void EndVertical() { }
    public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.Group();
    public static void EndHorizontal() { }
    public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Control("click", text) != null ? !value : value;
    public static bool Button(string text, params GUILayoutOption[] options) => GUI.Control("click", text) != null;
    public static void Label(string text, params GUILayoutOption[] options) { GUI.Drawn.Add("label " + text); GUI.lastLabel = text; }
    public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
    {
        string typed = GUI.Control("type", GUI.lastLabel, text);
        return typed == null ? text : typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
    }
    public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
    {
        string slid = GUI.Control("slide", GUI.lastLabel, value.ToString(CultureInfo.InvariantCulture));
        return slid == null ? value : Mathf.Clamp(float.Parse(slid, CultureInfo.InvariantCulture), leftValue, rightValue);
    }
}
