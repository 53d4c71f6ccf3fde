// Stand-in for the Unity engine's UI, IMGUI and event-system components: they hold their values;
// a Button's onClick invokes its listeners; OnGUI drawing records the text it was given.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour, IRectComponent
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public int sortingOrder;
        public bool overrideSorting;
    }

    public sealed class CanvasGroup : Behaviour, IRectComponent
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
    }

    /// <summary>Immediate-mode GUI: what a frame's OnGUI drew is kept in <see cref="Drawn"/>.</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        /// <summary>Stand-in: the texts given to Label and Box during the last frame's OnGUI.</summary>
        public static List<string> Drawn { get; private set; } = new List<string>();

        internal static void BeginFrame() => Drawn = new List<string>();

        public static void Label(Rect position, string text) => Drawn.Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static void Box(Rect position, string text) => Drawn.Add(text);
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        /// <summary>
        /// Draws nothing and, unlike Label and Box, records nothing in Drawn; Unity draws the
        /// texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Always returns false here, so no click ever reaches the caller; Unity returns true in
        /// the frame the button is clicked.
        /// </summary>
        public static bool Button(Rect position, string text) { Drawn.Add(text); return false; }
        /// <summary>
        /// Hands back the scroll position it was given; Unity returns it changed by any scrolling
        /// the user did.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action call) => listeners.Add(call);
        public void RemoveListener(Action call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour, IRectComponent
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite;
    }

    public sealed class Text : Graphic
    {
        public string text = string.Empty;
        public TextAnchor alignment;
        public int fontSize = 14;
        public Font font;
    }

    public class Selectable : Behaviour, IRectComponent
    {
        public bool interactable = true;
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public sealed class GraphicRaycaster : Behaviour, IRectComponent
    {
    }

    public sealed class CanvasScaler : Behaviour, IRectComponent
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight,
            Expand,
            Shrink
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
    }

    public class BaseInputModule : Behaviour
    {
    }

    public class StandaloneInputModule : BaseInputModule
    {
    }
}
