// Stand-in for the Unity engine (UnityEngine): objects, components, time, screen and math, with only the
// members the plug-in and the example host call. It is not the engine: there is no scene, renderer or input.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject sits in one static list that lookup, scene loading and destruction all
    /// walk, and destruction fires OnDestroy through FrameDriver at once.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>Keeps the object alive when a new scene is loaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // Only a GameObject target is marked; a component passed in is ignored here, while the
            // engine keeps that component's GameObject.
            if (target is GameObject go) go.Persistent = true;
        }

        /// <summary>
        /// Destroys at once, children first, whereas the engine delays destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(GameObject obj) => obj.DestroyNow();

        /// <summary>Clones the original's GameObject and its components under parent; references between the
        /// original's own components are pointed at their clones.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only this one GameObject is copied: its children are not cloned and no Awake runs on
            // the clones, whereas the engine copies the whole hierarchy and wakes the behaviours
            // of an active clone.
            GameObject source = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
            var copy = new GameObject(source.name, source.transform.GetType());
            copy.transform.SetParent(parent);
            copy.SetActive(source.activeSelf);
            var map = new Dictionary<Component, Component> { [source.transform] = copy.transform };
            foreach (var c in source.Components)
            {
                if (c is Transform) continue;
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.Components.Add(clone);
                map[c] = clone;
            }
            foreach (var clone in map.Values)
                for (var t = clone.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(clone) is Component r && map.TryGetValue(r, out var mapped))
                            f.SetValue(clone, mapped);
            return original is Component ? (T)(Object)map[(Component)(Object)original] : (T)(Object)copy;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in GameObject.Live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.Components)
                    if (c is T found) return found;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool Persistent;
        private bool _active = true;

        public GameObject(string name) : this(name, typeof(Transform)) { }

        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            transform = (Transform)Activator.CreateInstance(transformType);
            transform.gameObject = this;
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && Live.Contains(this) &&
                                         (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only flips the flag; the engine also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, as in the engine.
                t.SetParent(transform.parent);
                Components.Remove(transform);
                transform = t;
            }
            Components.Add(c);
            // Awake runs even on an inactive GameObject, and no OnEnable or Start follows, unlike
            // the engine.
            if (c is Behaviour b) FrameDriver.Invoke(b, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components)
                if (c is T found) return found;
            return null;
        }

        internal void DestroyNow()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null);
            Live.Remove(this);
            foreach (var c in Components.ToArray())
                if (c is Behaviour b) FrameDriver.Invoke(b, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy && gameObject.Components.Contains(this);
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>Size of the rect; position is its bottom-left corner in screen pixels.</summary>
        public Vector2 sizeDelta;

        /// <summary>Bottom-left, top-left, top-right, bottom-right, as the engine orders them.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            fourCornersArray[0] = position;
            fourCornersArray[1] = new Vector3(position.x, position.y + sizeDelta.y, 0f);
            fourCornersArray[2] = new Vector3(position.x + sizeDelta.x, position.y + sizeDelta.y, 0f);
            fourCornersArray[3] = new Vector3(position.x + sizeDelta.x, position.y, 0f);
        }
    }

    public static class Time
    {
        /// <summary>Seconds since the start, advanced by <see cref="FrameDriver"/>.</summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920×1080, where the engine reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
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
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color green => new Color(0f, 1f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = MakeWhite();

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>Uploads to the GPU in the engine; there is none here.</summary>
        public void Apply() { }

        private static Texture2D MakeWhite()
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, Color.white);
            return t;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loading a scene destroys every object but those kept with DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName)
        {
            // Destroys at once; the engine's LoadScene only starts loading in the next frame.
            foreach (var go in GameObject.Live.ToArray())
                if (!go.Persistent && go.transform.parent == null) go.DestroyNow();
        }
    }
}
