// Stand-in for the Unity engine, which no registry serves: the object model, the screen, input and
// IMGUI. IMGUI is also the renderer's plain stand-in: what a Repaint draws is recorded in GUI.Drawn
// so a host can print the screen as text. The host plays the engine and sets the static state.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CursorLockMode { None, Locked }
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, ScrollWheel, Repaint, Used }
    public enum KeyCode { None = 0, Backspace = 8, F9 = 290 }

    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> live = new();
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        private bool destroyed;

        /// <summary>
        /// Each constructed object, including a component made with new, joins the live list that
        /// FindObjectsOfType reads; Unity does not allow a MonoBehaviour to be made with new.
        /// </summary>
        public Object(IntPtr pointer = default) : base(pointer) => live.Add(this);

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        /// <summary>
        /// The object is gone at once, both from FindObjectsOfType and as a bool; Unity delays
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            obj.destroyed = true;
            live.Remove(obj);
        }

        /// <summary>The objects not destroyed, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    }

    public class Component : Object
    {
        public Component(IntPtr pointer = default) : base(pointer) { }
        public Transform transform { get; set; }
    }

    public class Behaviour : Component
    {
        public Behaviour(IntPtr pointer = default) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && this;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer = default) : base(pointer) { }
    }

    public class Transform : Component
    {
        public Transform(IntPtr pointer = default) : base(pointer) { }
    }

    public class RectTransform : Transform
    {
        public RectTransform(IntPtr pointer = default) : base(pointer) { }

        /// <summary>Where the rect lies on the screen, y growing upward (the overlay canvas's world space).</summary>
        public Rect rect { get; set; }

        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            fourCornersArray[0] = new Vector3(rect.x, rect.y, 0);
            fourCornersArray[1] = new Vector3(rect.x, rect.y + rect.height, 0);
            fourCornersArray[2] = new Vector3(rect.x + rect.width, rect.y + rect.height, 0);
            fourCornersArray[3] = new Vector3(rect.x + rect.width, rect.y, 0);
        }
    }

    public class Canvas : Behaviour
    {
        public Canvas(IntPtr pointer = default) : base(pointer) { }
        public RenderMode renderMode { get; set; }
    }

    public class Texture2D : Object
    {
        private static Texture2D white;
        private readonly Color[] pixels;
        private readonly int width;
        private bool readable = true;

        /// <summary>
        /// Format and mipChain are ignored here, unlike Unity, which uses both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white is null) { white = new Texture2D(1, 1, TextureFormat.RGBA32, false); white.SetPixel(0, 0, new Color(1, 1, 1, 1)); }
                return white;
            }
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixel(int x, int y, Color color)
        {
            if (!readable) throw new InvalidOperationException("Texture is not readable.");
            pixels[y * width + x] = color;
        }

        /// <summary>
        /// Only readability changes; Unity's Apply also uploads the pixels to the GPU and builds
        /// mipmaps when asked.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => readable &= !makeNoLongerReadable;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public bool Contains(Vector2 point) =>
            point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left, right, top, bottom;
    }

    public static class Mathf
    {
        public static float Ceil(float f) => MathF.Ceiling(f);
    }

    public static class Time
    {
        /// <summary>Advanced by the host once a frame.</summary>
        public static int frameCount { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, and 1920 x 1080 until set, unlike Unity's read-only values, which follow the
        /// window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        /// <summary>
        /// True unless the host sets it, unlike Unity, where it follows the window's focus.
        /// </summary>
        public static bool isFocused { get; set; } = true;
    }

    public static class Input
    {
        /// <summary>The keys that went down this frame; the host fills and clears it.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }

        /// <summary>Marks the event as consumed, so no later control reacts to it.</summary>
        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fontStyle = other.fontStyle; alignment = other.alignment; padding = other.padding;
            foreach (var (mine, theirs) in new[] { (normal, other.normal), (hover, other.hover), (active, other.active), (focused, other.focused) })
            { mine.background = theirs.background; mine.textColor = theirs.textColor; }
        }

        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; } = new();
        public GUIStyleState hover { get; } = new();
        public GUIStyleState active { get; } = new();
        public GUIStyleState focused { get; } = new();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle button { get; } = new();
        public GUIStyle textField { get; } = new();
    }

    /// <summary>One control or texture drawn by a Repaint; Text is null for a texture.</summary>
    public readonly record struct GUIDrawn(string Kind, Rect Rect, string Text, bool Enabled, Texture2D Texture = null);

    public static class GUI
    {
        private static Rect? keyboardFocus;

        public static readonly List<GUIDrawn> Drawn = new();

        public static Color color { get; set; } = new Color(1, 1, 1, 1);
        public static Color backgroundColor { get; set; } = new Color(1, 1, 1, 1);
        public static Color contentColor { get; set; } = new Color(1, 1, 1, 1);
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new();

        public static void DrawTexture(Rect position, Texture2D image) => Record("texture", position, null, image);

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("button", position, text);
            var current = Event.current;
            // A click counts on MouseDown here; Unity's GUI.Button returns true only when the
            // mouse is released over the button.
            if (!enabled || current?.type != EventType.MouseDown || !position.Contains(current.mousePosition)) return false;
            current.Use();
            return true;
        }

        /// <summary>A click gives the field keyboard focus; the focused field takes typed characters and Backspace.</summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var current = Event.current;
            // Focus is keyed by the field's rect rather than by Unity's control ids, so fields at
            // the same rect share focus.
            if (enabled && current?.type == EventType.MouseDown && position.Contains(current.mousePosition))
            { keyboardFocus = position; current.Use(); }
            else if (enabled && current?.type == EventType.KeyDown && keyboardFocus.Equals(position))
            {
                if (current.keyCode == KeyCode.Backspace) text = text.Length > 0 ? text[..^1] : text;
                else if (current.character != '\0' && !char.IsControl(current.character) && text.Length < maxLength) text += current.character;
                current.Use();
            }
            Record("field", position, text);
            return text;
        }

        /// <summary>Names matter only to focus queries, which nothing here makes.</summary>
        public static void SetNextControlName(string name) { }

        private static void Record(string kind, Rect position, string text, Texture2D texture = null)
        {
            if (Event.current?.type == EventType.Repaint) Drawn.Add(new GUIDrawn(kind, position, text, enabled, texture));
        }
    }
}
