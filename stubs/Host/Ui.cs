/*
 * Stand-ins for Unity UI, TextMeshPro and the Input System: plain components and keys whose state the
 * start sets.
 */
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public sealed class Image : Graphic
    {
        public enum Type { Simple, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }
    public sealed class Outline : Component
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }
}

namespace TMPro
{
    public enum TextWrappingModes { Normal, NoWrap }
    public enum TextAlignmentOptions { Left, MidlineLeft }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public bool richText, enableAutoSizing;
        public float fontSize = 18, fontSizeMax = 18, fontSizeMin;
        public TextWrappingModes textWrappingMode;
        public TextAlignmentOptions alignment;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }
    public sealed class Keyboard
    {
        /// <summary>
        /// Never null here unless it is set so, whereas the Input System gives null when no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; set; } = new();
        public KeyControl ctrlKey { get; } = new();
        public KeyControl lKey { get; } = new();
    }
}
