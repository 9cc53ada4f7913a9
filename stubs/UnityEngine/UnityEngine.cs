// Stand-in for the UnityEngine assembly, not Unity itself: the few engine types the mod calls,
// plus EngineLoop, the frame loop that the example host and the tests drive in place of the
// Unity player (Awake/OnEnable on AddComponent, Start before the first Update, then Update,
// coroutines, LateUpdate, the layout groups' pass and OnGUI each frame; OnDestroy on Destroy and
// at quit).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private int instanceId = ++lastId;
        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        public int GetInstanceID() => instanceId;

        // A copy of the object, its components (fields copied as they are) and its children,
        // under the given parent; the copy's behaviours wake as new ones do.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // A component passed as original throws InvalidCastException at this cast in this
            // stub. Unity accepts a component and returns the matching component on the copied
            // object.
            GameObject copy = Clone((GameObject)(Object)original, parent);
            copy.name = original.name + "(Clone)";
            return (T)(Object)copy;
        }

        private static GameObject Clone(GameObject source, Transform parent)
        {
            // A UI object's copy keeps a RectTransform, as in Unity.
            var copy = source.transform is RectTransform ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            copy.transform.parent = parent;
            copy.transform.position = source.transform.position;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localScale = source.transform.localScale;
            if (source.transform is RectTransform rt) ((RectTransform)copy.transform).anchoredPosition = rt.anchoredPosition;
            copy.SetActive(source.activeSelf);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                // Every field is copied by value, private and non-serialized ones too, so a field
                // that points at another object of the source hierarchy still points at the
                // original. Unity copies serialized fields only and remaps such references to the
                // copies.
                var clone = (Component)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
                clone.instanceId = ++lastId;
                clone.gameObject = copy;
                copy.components.Add(clone);
                if (clone is MonoBehaviour mb)
                {
                    mb.started = false;
                    // Each copied behaviour gets Awake and OnEnable as soon as it is added, before
                    // the later components and the children exist. Unity wakes a copy's behaviours
                    // only once the whole hierarchy has been built.
                    EngineLoop.Attach(mb);
                }
            }
            foreach (Transform child in source.transform.children.ToArray()) Clone(child.gameObject, copy.transform);
            return copy;
        }

        // Live components of T on active objects, as Unity's scene-wide search finds them.
        public static T[] FindObjectsOfType<T>() where T : Component => Find<T>(false);

        public static T FindObjectOfType<T>() where T : Component => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Component
        {
            T[] found = Find<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        private static T[] Find<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.gameObjects)
                if (includeInactive || go.activeInHierarchy) found.AddRange(go.GetComponents<T>());
            return found.ToArray();
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destruction is immediate in this stub: OnDisable and OnDestroy run, and the object
        /// compares equal to null, before Destroy returns. Unity delays the destruction until after
        /// the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => EngineLoop.Destroy(obj);

        /// <summary>
        /// Does nothing in this stub, and the object keeps reporting the single loaded scene. Unity
        /// moves it to a separate scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        public int layer;
        internal readonly List<Component> components = new List<Component>();

        // As in Unity, a RectTransform among the types takes the Transform's place.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineLoop.gameObjects.Add(this);
            transform = (Transform)AddComponent(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        // As in Unity, behaviours on the object and below it get OnEnable or OnDisable when it
        // changes state.
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            if (transform.parent != null && !transform.parent.gameObject.activeInHierarchy) return;
            foreach (MonoBehaviour mb in transform.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb.enabled && (!value || mb.gameObject.activeInHierarchy)) EngineLoop.Call(mb, value ? "OnEnable" : "OnDisable");
        }

        // Every object here lives in the one loaded scene.
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType);
            // The component keeps its own copy of the object's name as it is now, so renaming the
            // GameObject later leaves its components' names unchanged. In Unity a component's name
            // is always the GameObject's name.
            c.name = name;
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.Attach(mb);
            return c;
        }

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);

        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);

        public T[] GetComponents<T>() where T : Component
        {
            var found = new List<T>();
            foreach (Component c in components)
                if (c is T t && !c.destroyed) found.Add(t);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() where T : Component => gameObject.GetComponents<T>();

        // This object first, then each parent up to the root.
        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        // This object and its descendants, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
                if (c is T match && !c.destroyed) found.Add(match);
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }
    }

    // Positions are kept as set; nothing here composes them down the hierarchy, save a layout
    // group's pass, which moves a child's own children along with it.
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 position;
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Transform parent
        {
            get => parentTransform;
            // Reparenting only updates the child lists. No OnEnable or OnDisable is sent when the
            // new parent changes whether the object is active in the hierarchy, as Unity would
            // send.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform p, bool worldPositionStays) => parent = p;

        /// <summary>
        /// Matches only a direct child's exact name, the first in sibling order. Unity also takes a
        /// path such as "a/b" through deeper children.
        /// </summary>
        public Transform Find(string n) => children.Find(c => c.gameObject.name == n);

        /// <summary>
        /// A root object reports index 0 in this stub, and SetSiblingIndex and SetAsLastSibling
        /// leave it where it is. Unity orders root objects among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        // As in Unity, an index past the end places the object last.
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Max(0, Math.Min(index, parentTransform.children.Count)), this);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(p, localScale);

        // Nothing here rotates, so a transform's up and forward are the world's.
        public Vector3 up => Vector3.up;
        public Vector3 forward => new Vector3(0f, 0f, 1f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public string ToString(string format) => "(" + x.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + ", " + y.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + ", " + z.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public class Collider2D : Behaviour
    {
        /// <summary>
        /// Kept as set in this stub. Unity computes a collider's bounds from its shape and
        /// transform.
        /// </summary>
        public Bounds bounds;
    }

    public struct Bounds
    {
        public Vector3 extents;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public struct RaycastHit2D
    {
        public Transform transform;
    }

    public static class Physics2D
    {
        // Hits along a ray against the live 2D colliders (each a box of its bounds' extents around
        // its transform) on the mask's layers, nearest first, as many as the buffer holds.
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask)
        {
            var hits = new List<KeyValuePair<float, Transform>>();
            foreach (Collider2D c in Object.FindObjectsOfType<Collider2D>())
            {
                // The collider's enabled flag is not checked, so a disabled Collider2D is still
                // hit in this stub. Unity's queries skip disabled colliders.
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Vector3 p = c.transform.position, e = c.bounds.extents;
                float near = 0f, far = distance;
                if (Slab(origin.x, direction.x, p.x - e.x, p.x + e.x, ref near, ref far)
                    && Slab(origin.y, direction.y, p.y - e.y, p.y + e.y, ref near, ref far))
                    hits.Add(new KeyValuePair<float, Transform>(near, c.transform));
            }
            hits.Sort((a, b) => a.Key.CompareTo(b.Key));
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = new RaycastHit2D { transform = hits[i].Value };
            return n;
        }

        static bool Slab(float o, float d, float lo, float hi, ref float near, ref float far)
        {
            if (d == 0f) return o >= lo && o <= hi;
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1;
    }

    public static class ColorUtility
    {
        // "#RRGGBB" or "#RRGGBBAA".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default(Color);
            // Only "#RRGGBB" and "#RRGGBBAA" parse in this stub. Unity also accepts "#RGB",
            // "#RGBA" and colour names such as "red".
            if (htmlString == null || htmlString.Length != 7 && htmlString.Length != 9 || htmlString[0] != '#') return false;
            if (!uint.TryParse(htmlString.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (htmlString.Length == 7) v = v << 8 | 0xFF;
            color = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color) =>
            Hex(color.r) + Hex(color.g) + Hex(color.b);

        private static string Hex(float channel) => Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f).ToString("X2");
    }

    // A particle emitter: its start colour and whether it plays; nothing is simulated.
    public class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public Color color;
        }

        public struct MainModule
        {
            internal ParticleSystem system;
            public MinMaxGradient startColor
            {
                get => system.startColor;
                set => system.startColor = value;
            }
        }

        internal MinMaxGradient startColor;
        public bool isPlaying { get; private set; }
        public int particleCount;
        public MainModule main => new MainModule { system = this };

        public void Play(bool withChildren) => isPlaying = true;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public float yMin => y;
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && r == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ width.GetHashCode() >> 2 ^ height.GetHashCode() >> 1;
    }

    public class Material : Object { }

    public class SpriteRenderer : Behaviour
    {
        public Color color = Color.white;
        public int sortingOrder;
        public Sprite sprite;
        public Material sharedMaterial;
    }

    public enum EventType { MouseDown, Layout, Repaint, Used }

    public class Event
    {
        public EventType type;
        public Vector2 mousePosition;
        public static Event current { get; internal set; }
        public void Use() => type = EventType.Used;
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public enum TextClipping { Overflow, Clip }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// richText is not copied, so the copy starts with it false. Unity's copy constructor
        /// copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; clipping = other.clipping; normal.textColor = other.normal.textColor; }
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState();

        // No font is measured here: a glyph is taken as half the font size wide.
        public Vector2 CalcSize(GUIContent content) => new Vector2((content.text ?? "").Length * fontSize * 0.5f, fontSize * 1.5f);
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    // Immediate-mode GUI: what OnGUI drew in the current frame is kept in Drawn, so a run can
    // read the screen.
    public static class GUI
    {
        public struct Drawing
        {
            public Rect rect;
            public string text;
            public Color color;
            public int fontSize;
        }

        public static readonly List<Drawing> Drawn = new List<Drawing>();
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) =>
            Drawn.Add(new Drawing { rect = position, text = text, color = color, fontSize = style.fontSize });

        // Nothing is rendered here; a texture adds no text to the screen.
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend,
            float imageAspect, Color color, float borderWidth, float borderRadius) { }

        // A button is drawn as its label and reports the click the host made inside it this frame.
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Label(position, text, style);
            return Input.GetMouseButtonDown(0) && Event.current != null && position.Contains(Event.current.mousePosition);
        }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
        public static FullScreenMode fullScreenMode = FullScreenMode.FullScreenWindow;
        // The monitor's mode, as the host sets it.
        public static Resolution currentResolution = new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };

        /// <summary>
        /// The new size takes effect at once in this stub. Unity applies a resolution change at the
        /// end of the frame.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5
    }

    // Keyboard and mouse as the host feeds them: a key or click pressed for a frame reads as
    // down during that frame only; a held key stays held until the host lets it go. A pressed
    // key that types adds its character to the frame's inputString, as Unity's does (a letter,
    // upper case while Shift is held, a digit or a space; "\b" for Backspace, "\n" for Return).
    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly System.Text.StringBuilder typed = new System.Text.StringBuilder();
        private static bool mouseDown;

        public static string inputString => typed.ToString();

        public static Vector3 mousePosition;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseDown;
        public static bool anyKeyDown => down.Count > 0 || mouseDown;

        // The host's side: a press for the next frame, a held key, a click at a screen point.
        public static void PressKey(KeyCode key)
        {
            down.Add(key);
            bool shift = GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift);
            if (key >= KeyCode.A && key <= KeyCode.Z) typed.Append(shift ? char.ToUpperInvariant((char)key) : (char)key);
            else if ((key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) || key == KeyCode.Space || key == KeyCode.Backspace) typed.Append((char)key);
            else if (key == KeyCode.Return) typed.Append('\n');
        }
        public static void HoldKey(KeyCode key, bool on) { if (on) held.Add(key); else held.Remove(key); }
        public static void Click(Vector3 position) { mousePosition = position; mouseDown = true; }

        internal static void EndFrame() { down.Clear(); typed.Clear(); mouseDown = false; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }

    // A fixed orthographic view: world units map to pixels around the screen centre. The render
    // settings are kept as set; nothing is drawn.
    public class Camera : Behaviour
    {
        // Unity's main camera is the scene's tagged one: a hidden helper camera is never it.
        public static Camera main => Array.Find(FindObjectsOfType<Camera>(), c => c.enabled && c.gameObject.hideFlags == HideFlags.None);
        // The enabled cameras on active objects.
        public static Camera[] allCameras => Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled);
        public float pixelsPerUnit = 30f;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public bool orthographic { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Vector3 WorldToScreenPoint(Vector3 p) =>
            new Vector3(Screen.width / 2f + (p.x - transform.position.x) * pixelsPerUnit, Screen.height / 2f + (p.y - transform.position.y) * pixelsPerUnit, p.z - transform.position.z);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: turning it on or off sends no OnEnable or OnDisable, unlike Unity's
        /// enabled property. The loop only reads it when it next dispatches Start, Update or the
        /// other messages.
        /// </summary>
        public bool enabled = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal Coroutine waitingOn;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>
        /// Starts even when the object is inactive. Unity refuses to start a coroutine on an
        /// inactive object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(co);
            // Unity runs a new coroutine up to its first yield at once.
            EngineLoop.Advance(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in EngineLoop.coroutines)
                if (co.owner == (object)this) co.done = true;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        // No time scale and no pause here, so the unscaled and real clocks follow the frame clock.
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; } = true;
        // Whether the window has focus; the host takes it away with EngineLoop.SetFocus.
        public static bool isFocused { get; internal set; } = true;
        // -1: no cap, the platform's default rate.
        public static int targetFrameRate { get; set; } = -1;
        private static readonly System.Threading.CancellationTokenSource exiting = new System.Threading.CancellationTokenSource();
        // Cancelled when the player quits.
        public static System.Threading.CancellationToken exitCancellationToken => exiting.Token;
        /// <summary>
        /// A fixed value in this stub. Unity reports the version set in the project's player
        /// settings.
        /// </summary>
        public static string version = "1.0";
        // The player's own log file; this stand-in writes none, so it is empty, as Unity reports
        // it where the player keeps no log.
        public static string consoleLogPath => "";

        // The player opens a browser; here the last address asked for is kept.
        public static string LastOpenedUrl;
        public static void OpenURL(string url) => LastOpenedUrl = url;

        // Runs OnApplicationQuit on every behaviour, then tears every object down (OnDestroy),
        // as the player does when it exits.
        public static void Quit()
        {
            if (!isPlaying) return;
            exiting.Cancel();
            foreach (MonoBehaviour mb in EngineLoop.behaviours.ToArray())
                EngineLoop.Call(mb, "OnApplicationQuit");
            isPlaying = false;
            foreach (GameObject go in EngineLoop.gameObjects.ToArray())
                EngineLoop.Destroy(go);
        }
    }

    // The player's frame loop, driven by the host: Step runs one frame.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            if (!Application.isPlaying) return;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.enabled || mb.started || !mb.gameObject.activeInHierarchy) continue;
                mb.started = true;
                Call(mb, "Start");
            }
            ForEachLive("Update");
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.done && co.waitingOn == null && Time.time >= co.resumeAt) Advance(co);
            coroutines.RemoveAll(c => c.done);
            ForEachLive("LateUpdate");
            UI.HorizontalOrVerticalLayoutGroup.LayOutAll(behaviours);
            GUI.Drawn.Clear();
            // GUI space runs top-down, the mouse's screen space bottom-up.
            Event.current = new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) };
            // OnGUI runs once per frame, with a Repaint event only. Unity calls it for a Layout
            // event and again for each input event, as well as for the repaint.
            ForEachLive("OnGUI");
            Event.current = null;
            Input.EndFrame();
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds && Application.isPlaying; t += deltaTime) Step(deltaTime);
        }

        // The host's side: the window gains or loses focus.
        public static void SetFocus(bool focused) => Application.isFocused = focused;

        private static void ForEachLive(string method)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.enabled && mb.started && mb.gameObject.activeInHierarchy) Call(mb, method);
        }

        /// <summary>
        /// Awake and OnEnable run at once even when the object is inactive. Unity calls them only
        /// when the object is active in the hierarchy, and defers them until the object is
        /// activated.
        /// </summary>
        internal static void Attach(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            Call(mb, "Awake");
            if (!mb.destroyed && mb.enabled) Call(mb, "OnEnable");
        }

        internal static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) Destroy(c);
                go.transform.parent = null;
                go.destroyed = true;
                gameObjects.Remove(go);
                return;
            }
            if (obj is MonoBehaviour mb)
            {
                if (mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, "OnDisable");
                mb.StopAllCoroutines();
                behaviours.Remove(mb);
                mb.destroyed = true;
                Call(mb, "OnDestroy");
                return;
            }
            obj.destroyed = true;
        }

        // Resumes a coroutine until it yields something that waits, or ends.
        internal static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                if (co.owner.destroyed) { co.done = true; break; }
                IEnumerator top = co.stack.Peek();
                if (!top.MoveNext())
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); break; }
                    continue;
                }
                object y = top.Current;
                if (y is WaitForSeconds w) { co.resumeAt = Time.time + w.seconds; break; }
                if (y is WaitForSecondsRealtime wr) { co.resumeAt = Time.time + wr.seconds; break; }
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (y is Coroutine other && !other.done) { co.waitingOn = other; break; }
                co.resumeAt = Time.time + 0.0001f; // null or anything else: the next frame
                break;
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            foreach (Coroutine waiter in coroutines.ToArray())
            {
                if (waiter.waitingOn != co) continue;
                waiter.waitingOn = null;
                Advance(waiter);
            }
        }

        // Unity calls its messages by name, whatever their access.
        internal static void Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(mb, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("[Unity] " + type.Name + "." + method + ": " + e.InnerException); }
        }
    }
}

namespace UnityEngine.Networking
{
    // Files import the namespace; its members come with the files that call them.
    public partial class UnityWebRequest { }
}

namespace UnityEngine.Events
{
    // Files import the namespace; its members come with the files that call them.
    public delegate void UnityAction();
}

namespace UnityEngine.SceneManagement
{
    // One scene is loaded here, and it is the active one.
    public static class SceneManager
    {
        private static readonly Scene loaded = new Scene("Main", 1, 0);

        public static int sceneCount => 1;
        public static Scene GetActiveScene() => loaded;

        public static Scene GetSceneAt(int index)
        {
            if (index != 0) throw new ArgumentException("Invalid scene index " + index);
            return loaded;
        }
    }

    public struct Scene
    {
        internal Scene(string name, int handle, int buildIndex) { this.name = name; this.handle = handle; this.buildIndex = buildIndex; }
        public string name { get; }
        public int handle { get; }
        public int buildIndex { get; }
        public bool IsValid() => handle != 0;
    }
}

namespace UnityEngine
{
    // Named by a using alias only.
    public static class Random { }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public enum TextureFormat { ARGB32 = 5 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum SpriteMeshType { FullRect, Tight }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, default(TextureFormat), false);

        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        private Color[] pixels;

        /// <summary>
        /// The size and format are ignored and no pixels are allocated. SetPixels stores whatever
        /// array it gets, with none of Unity's checks that its length matches the texture's size.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }

        public void SetPixels(Color[] colors) => pixels = colors;

        // Nothing is uploaded here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;

        /// <summary>
        /// Only the texture is kept; the rect, pivot, pixels per unit and border are dropped.
        /// Unity's sprite keeps and reports them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture };
    }

    // A UI object's transform: its rect, by the anchors' offsets, pivot and size.
    public class RectTransform : Transform
    {
        public Vector2 offsetMin, offsetMax, pivot, sizeDelta, anchoredPosition;
        /// <summary>
        /// A plain field kept as set, so changing sizeDelta in this stub does not change it. Unity
        /// derives rect from the anchors, offsets and size.
        /// </summary>
        public Rect rect;

        // The rect's corners (bottom-left, top-left, top-right, bottom-right) around its position,
        // by pivot and size; on an overlay canvas these are screen pixels.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            float x0 = position.x - pivot.x * sizeDelta.x, y0 = position.y - pivot.y * sizeDelta.y;
            float x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            fourCornersArray[0] = new Vector3(x0, y0, 0f);
            fourCornersArray[1] = new Vector3(x0, y1, 0f);
            fourCornersArray[2] = new Vector3(x1, y1, 0f);
            fourCornersArray[3] = new Vector3(x1, y0, 0f);
        }
    }

    public static class Resources
    {
        // Loaded objects of T, inactive ones too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only components are collected, so asking for GameObject, or for assets such as
            // Texture2D or Material, finds nothing in this stub. Unity's search returns those too.
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.gameObjects)
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            return found.ToArray();
        }
    }
}

namespace UnityEngine.UI
{
    // The uGUI components the mod adds by type name.
    public class Image : MonoBehaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
        // A filled image shows the share fillAmount of itself.
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
    }

    // Sizes the layout reads; -1 leaves one unset, as in uGUI.
    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    // A layout group places its active children in order, from its top-left corner inside its
    // padding, one after another with its spacing, each sized to its preferred size (its
    // LayoutElement's, else its own); nothing expands or flexes. The engine loop runs the pass
    // each frame before OnGUI, as uGUI's canvas does before it renders.
    public abstract class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal static void LayOutAll(List<MonoBehaviour> behaviours)
        {
            var groups = new List<HorizontalOrVerticalLayoutGroup>();
            foreach (MonoBehaviour mb in behaviours)
                if (mb is HorizontalOrVerticalLayoutGroup g && !g.destroyed && g.enabled && g.gameObject.activeInHierarchy && g.transform is RectTransform) groups.Add(g);
            // Outer groups first, so an inner group places its children from where it was put.
            groups.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (HorizontalOrVerticalLayoutGroup g in groups) g.Place((RectTransform)g.transform);
        }

        private static int Depth(Transform t) => t.parent == null ? 0 : 1 + Depth(t.parent);

        private void Place(RectTransform rt)
        {
            float x = rt.position.x - rt.pivot.x * rt.sizeDelta.x + padding.left;
            float top = rt.position.y + (1f - rt.pivot.y) * rt.sizeDelta.y - padding.top;
            foreach (Transform child in rt.children)
            {
                LayoutElement le = child.GetComponent<LayoutElement>();
                if (!child.gameObject.activeSelf || !(child is RectTransform c) || le != null && le.ignoreLayout) continue;
                c.sizeDelta = new Vector2(le != null && le.preferredWidth >= 0f ? le.preferredWidth : c.sizeDelta.x,
                    le != null && le.preferredHeight >= 0f ? le.preferredHeight : c.sizeDelta.y);
                Vector3 to = new Vector3(x + c.pivot.x * c.sizeDelta.x, top - (1f - c.pivot.y) * c.sizeDelta.y, c.position.z);
                // Positions here are world ones, so the child's own children move along with it.
                foreach (Transform below in c.GetComponentsInChildren<Transform>(true))
                    if (below != c) below.position += to - c.position;
                c.position = to;
                if (this is VerticalLayoutGroup) top -= c.sizeDelta.y + spacing;
                else x += c.sizeDelta.x + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Top = 258 }

    public enum FontWeight { Regular = 400, SemiBold = 600 }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
        public float fontSize { get; set; }
        public UnityEngine.Color color { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
    }
}
