// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.UI, UnityEngine.Events).
// Not the engine: a registry of live objects, a component tree, scenes, a clock and an IMGUI that draws
// nothing but records each label, box and button of the frame so the host can print it.

namespace UnityEngine
{
    public class Object
#if IL2CPP
        : Il2CppSystem.Object
#endif
    {
        private static readonly List<Object> Live = new();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public string name = "";

        protected Object() => Live.Add(this);

        public int GetInstanceID() => _id;

        public override string ToString() => $"{name} ({GetType().Name})";

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                foreach (var child in go.AllComponents()) Destroy(child);
            obj._destroyed = true;
            Live.Remove(obj);
        }

        internal static void DestroyAll()
        {
            foreach (var obj in Live.ToArray()) Destroy(obj);
        }

        internal static IEnumerable<T> All<T>() where T : Object => Live.OfType<T>();

        // Unity's null check: a destroyed object compares equal to null.
        public static bool operator ==(Object? a, Object? b)
        {
            var aNull = a is null || a._destroyed;
            var bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public bool activeSelf = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            _components.Add(component);
            return component;
        }

        public T? GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        internal IEnumerable<Component> AllComponents() => _components;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.AllComponents().OfType<T>());
            foreach (var child in t.Children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform? _parent;
        internal readonly List<Transform> Children = new();

        public Transform? parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public void SetParent(Transform? newParent)
        {
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float value) =>
            a == b ? 0f : Clamp01((value - a) / (b - a));

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);

        // Halves round to the even integer, as Math.Round does by default.
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public struct Vector2(float x, float y)
    {
        public float x = x;
        public float y = y;
        public static Vector2 zero => new(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x:F0}, {y:F0})";
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x;
        public float y = y;
        public float width = width;
        public float height = height;

        public bool Contains(Vector2 point) =>
            point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;

        public override string ToString() => $"({x:F0}, {y:F0}, {width:F0}x{height:F0})";
    }

    public struct Color(float r, float g, float b, float a = 1f)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);
    }

    public class RectOffset(int left, int right, int top, int bottom)
    {
        public int left = left, right = right, top = top, bottom = bottom;
    }

    public class Texture2D(int width, int height) : Object
    {
        private readonly Color[] _pixels = new Color[width * height];
        public static Texture2D whiteTexture { get; } = new(1, 1);
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Time
    {
        public static int frameCount;
        public static float time;
        public static float unscaledTime;
        public static float deltaTime = 0.05f;
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Layout, Used }

    public class Event
    {
        public static Event current = new() { type = EventType.Repaint };
        public EventType type;
        public Vector2 mousePosition;

        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Texture2D? background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(string styleName) => name = styleName;

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            padding = other.padding;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        }

        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset padding = new(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new();

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public class GUISkin
    {
        public GUIStyle box = new("box");
        public GUIStyle label = new("label");
    }

    /// <summary>One control drawn this frame: its kind, text, rect on screen and style.</summary>
    public record GUIDrawn(string Kind, string Text, Rect Rect, GUIStyle? Style = null);

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static Color backgroundColor = Color.white;

        /// <summary>What the last OnGUI pass drew; the host clears it before each pass.</summary>
        public static readonly List<GUIDrawn> Drawn = new();
        private static Vector2 _origin;

        private static Rect OnScreen(Rect r) => new(r.x + _origin.x, r.y + _origin.y, r.width, r.height);

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(new("label", text, OnScreen(position), style));
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add(new("box", text, OnScreen(position), style));

        /// <summary>A click is a mouse-up inside the button.</summary>
        public static bool Button(Rect position, string text)
        {
            var rect = OnScreen(position);
            Drawn.Add(new("button", text, rect));
            var e = Event.current;
            if (e.type != EventType.MouseUp || !rect.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            _origin = new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView() => _origin = Vector2.zero;
    }

    public class WaitForSeconds(float seconds)
    {
        public readonly float Seconds = seconds;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene(string name)
    {
        public string name { get; } = name;
    }

    public static class SceneManager
    {
        private static Scene _active = new("");
        public static event Action<Scene>? sceneLoaded;
        public static event Action<Scene>? sceneUnloaded;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            if (_active.name != "") UnloadActiveScene();
            _active = new Scene(sceneName);
            sceneLoaded?.Invoke(_active);
        }

        /// <summary>Unloading a scene destroys every object in it.</summary>
        public static void UnloadActiveScene()
        {
            var old = _active;
            _active = new Scene("");
            Object.DestroyAll();
            if (old.name != "") sceneUnloaded?.Invoke(old);
        }
    }
}

namespace UnityEngine.Events
{
#if IL2CPP
    // Il2Cpp's UnityAction is an Il2Cpp object made from a managed delegate by an explicit cast.
    public class UnityAction : Il2CppSystem.Object
    {
        private readonly Action _action;
        private UnityAction(Action action) => _action = action;
        public static explicit operator UnityAction(Action action) => new(action);
        public void Invoke() => _action();
    }
#else
    public delegate void UnityAction();
#endif

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() => _listeners.ToList().ForEach(l => l.Invoke());
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick { get; } = new();
    }
}
