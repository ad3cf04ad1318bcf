/*
 * Stand-in for UnityEngine's core: objects that are false once destroyed, game objects with a transform
 * tree and components, the clock that the stand-in game advances, colours, vectors and textures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private string objectName = "";
    internal bool destroyed;
    public virtual string name { get => objectName; set => objectName = value; }
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    /// <summary>
    /// Destroys at once, so the object tests false straight away, whereas Unity waits until the end
    /// of the frame.
    /// </summary>
    public static void Destroy(Object o) { if (o) o.OnDestroyed(); }
    internal virtual void OnDestroyed() => destroyed = true;
    /// <summary>Clones the component's whole game object tree under parent and returns the clone's T.</summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Component =>
        original.gameObject.Clone(parent).GetComponent<T>();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public Transform transform => (Transform)components[0];
    public bool activeSelf { get; private set; } = true;
    private GameObject() { }
    public GameObject(string name, bool rect = false) { this.name = name; Add(rect ? new RectTransform() : new Transform()); }
    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component, new() => (T)Add(new T());
    private Component Add(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        (component as MonoBehaviour)?.SendMessage("Awake");
        return component;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    /// <summary>
    /// Copies every field shallowly and calls no Awake on the clone, whereas Unity copies
    /// serialized fields and runs Awake on active clones.
    /// </summary>
    internal GameObject Clone(Transform parent)
    {
        var copy = new GameObject { name = name, activeSelf = activeSelf };
        foreach (var component in components)
        {
            var clone = component.Copy();
            clone.gameObject = copy;
            copy.components.Add(clone);
        }
        copy.transform.parent = parent;
        foreach (var child in transform.children.ToList()) child.gameObject.Clone(copy.transform);
        return copy;
    }
    internal override void OnDestroyed()
    {
        base.OnDestroyed();
        foreach (var component in components) component.destroyed = true;
        foreach (var child in transform.children.ToList()) child.gameObject.OnDestroyed();
        transform.parent = null;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    /// <summary>
    /// includeInactive is ignored and inactive objects are always included, whereas Unity skips
    /// them unless it is true.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
    internal virtual Component Copy() => (Component)MemberwiseClone();
}

public class Transform : Component
{
    private Transform parentTransform;
    internal List<Transform> children = new();
    public Vector3 localPosition;
    public Vector3 localScale = new(1, 1, 1);
    public Transform parent
    {
        get => parentTransform;
        set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
    }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    /// <summary>
    /// Matches direct children by exact name only, whereas Unity's Find also follows paths such as
    /// "a/b".
    /// </summary>
    public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
    internal override Component Copy()
    {
        var copy = (Transform)base.Copy();
        copy.parentTransform = null;
        copy.children = new();
        return copy;
    }
}

public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }
    public Vector2 anchoredPosition, anchorMin, anchorMax, sizeDelta;
    public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
        sizeDelta = axis == Axis.Horizontal ? new(size, sizeDelta.y) : new(sizeDelta.x, size);
}

public class Behaviour : Component { public bool enabled { get; set; } = true; }
public sealed class Animator : Behaviour { }

/// <summary>
/// SendMessage here calls the method on this behaviour only and does nothing when it is missing,
/// whereas Unity calls it on every MonoBehaviour of the game object and logs an error when none has
/// it.
/// </summary>
public class MonoBehaviour : Behaviour
{
    /// <summary>Calls the named message method (Awake, Start, Update, ...) when this behaviour has one.</summary>
    public void SendMessage(string methodName) =>
        GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}

public static class Time
{
    /// <summary>The stand-in game's clock, advanced by the start at 60 frames a second.</summary>
    public static float realtimeSinceStartup { get; set; }
    public static float unscaledDeltaTime { get; set; } = 1f / 60f;
}

public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

public static class Application
{
    /// <summary>
    /// Always false here, whereas Unity gives true when the player runs with -batchmode.
    /// </summary>
    public static bool isBatchMode => false;
    public static RuntimePlatform platform =>
        Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer
        : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
}

public static class Screen
{
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public struct Color(float r, float g, float b, float a = 1f)
{
    public float r = r, g = g, b = b, a = a;
    public static Color white => new(1, 1, 1);
    public static Color gray => new(.5f, .5f, .5f);
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static implicit operator Color32(Color c)
    {
        static byte Byte(float x) => (byte)Math.Round(Mathf.Clamp01(x) * 255f);
        return new(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
    }
}

public struct Color32(byte r, byte g, byte b, byte a)
{
    public byte r = r, g = g, b = b, a = a;
}

public static class ColorUtility
{
    public static string ToHtmlStringRGB(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}"; }
    public static string ToHtmlStringRGBA(Color color) { Color32 c = color; return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}"; }
    /// <summary>Reads #RRGGBB or #RRGGBBAA.</summary>
    public static bool TryParseHtmlString(string text, out Color color)
    {
        color = default;
        // Colour names and the short #RGB and #RGBA forms are refused here, whereas Unity accepts
        // them.
        if (text == null || !text.StartsWith("#") || text.Length != 7 && text.Length != 9 ||
            !uint.TryParse(text.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
        if (text.Length == 7) v = v << 8 | 255;
        color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
    public float magnitude => (float)Math.Sqrt(x * x + y * y);
    public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 operator *(Vector3 v, float k) => new(v.x * k, v.y * k, v.z * k);
    public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
}

public struct Rect(float x, float y, float width, float height)
{
    public float x = x, y = y, width = width, height = height;
}

public static class Mathf
{
    public static float Clamp(float x, float min, float max) => Math.Max(min, Math.Min(max, x));
    public static float Clamp01(float x) => Clamp(x, 0, 1);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int RoundToInt(float x) => (int)Math.Round(x);
}

public enum TextureFormat { RGBA32 }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
}

public sealed class Texture2D : Texture
{
    private Color[] pixels;
    public static Texture2D whiteTexture { get; } = new(1, 1, TextureFormat.RGBA32, false);
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = width; this.height = height;
        pixels = Enumerable.Repeat(Color.white, width * height).ToArray();
    }
    /// <summary>Fails once Apply has dropped the readable copy, as Unity does.</summary>
    public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    /// <summary>
    /// The rect and pivot are dropped and only the texture is kept.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
}
