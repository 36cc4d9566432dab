// Stand-in for the Unity engine and its uGUI: plain objects with the members the mod calls, and
// no rendering. Whoever plays the engine's part (the example or a test) sets what a frame reads:
// Time, Input and Screen.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        // Every object lives, as Resources sees it, until Destroy.
        internal static readonly List<Object> live = new();
        public Object() => live.Add(this);
        public string name { get; set; } = "";

        /// <summary>
        /// Removal happens at once here, while Unity's Destroy waits until the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            live.Remove(target);
            if (target is not GameObject game_object) return;
            foreach (var component in game_object.components) live.Remove(component);
            foreach (var child in game_object.transform.children.ToArray()) Destroy(child.gameObject);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            // Of the component types passed, only RectTransform is honoured; Unity would also add
            // every other listed component.
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            attach(transform);
        }

        public Transform transform { get; }
        /// <summary>
        /// Always true, and there is no SetActive, so every object counts as active in the
        /// hierarchy.
        /// </summary>
        public bool activeSelf { get; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public T AddComponent<T>() where T : Component, new() => (T)attach(new T());

        private Component attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            collect(gameObject, includeInactive, found);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private static void collect<T>(GameObject from, bool include_inactive, List<T> found)
        {
            if (!include_inactive && !from.activeInHierarchy) return;
            found.AddRange(from.components.OfType<T>());
            foreach (var child in from.transform.children) collect(child.gameObject, include_inactive, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Positions are world positions as they are set; a parent only orders children.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 position { get; set; }
        /// <summary>
        /// A plain value here: setting forward does not change localRotation, as it would rotate
        /// the transform in Unity.
        /// </summary>
        public Vector3 forward { get; set; } = new(0f, 0f, 1f);
        public Quaternion localRotation { get; set; }
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, since positions here never depend on the parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// Built from pivot and sizeDelta only; Unity's rect also depends on the anchors and the
        /// parent's size.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class Font : Object { }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "white" };
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public static class Graphics
    {
        /// <summary>No renderer here: the copy keeps its size and holds no pixels.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public float sqrMagnitude => x * x + y * y + z * z;
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        /// <summary>
        /// Stores the angles as given, while Unity builds a rotation and reads eulerAngles back
        /// normalised to the range 0 to 360.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new() { eulerAngles = new(x, y, z) };
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
    }

    public struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f);
    }

    public enum KeyCode { None, KeypadMinus, KeypadPlus }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public static class Input
    {
        /// <summary>The keys pressed this frame.</summary>
        public static readonly HashSet<KeyCode> down = new();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; }
    }

    public sealed class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; }
        public string text { get; set; }
        public bool supportRichText { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public TextAnchor alignment { get; set; }
    }
}
