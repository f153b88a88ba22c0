// Plain stand-in for the Unity engine (no game, engine or renderer exists on this machine).
// It holds the engine members the mod calls, a player loop the host calls once per frame, an
// IMGUI that draws nothing but records each control's text, and an audio "device" that prints
// one line per sound played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Holds only a few keys, numbered from zero in order. Unity's KeyCode has many more keys with
    /// other numbers, such as 32 for Space and 97 for A.
    /// </summary>
    public enum KeyCode
    {
        None, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, Repaint, Used }

    // ---------------------------------------------------------------- objects and components

    public class Object
    {
        private static readonly List<Object> All = new List<Object>();

        public Object() { All.Add(this); }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Does nothing here. In Unity it keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Only drops the object from the FindObjectsOfTypeAll list, and does so at once. A
        /// destroyed behaviour stays on its GameObject and keeps getting messages here, while Unity
        /// removes it at the end of the frame and stops calling it.
        /// </summary>
        public static void Destroy(Object obj) => All.Remove(obj);

        internal static Object[] FindAll(Type type) => All.Where(type.IsInstanceOfType).ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and runs its Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            // Only Awake runs when a component is added here. Unity also calls OnEnable right
            // after Awake for an enabled behaviour, and this player loop never sends OnEnable.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
                PlayerLoop.Register(behaviour);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        internal IEnumerable<Component> Components => _components;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants().SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
            }
        }

        internal IEnumerable<Transform> SelfAndDescendants() =>
            new[] { this }.Concat(_children.SelectMany(c => c.SelfAndDescendants()));
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only decides whether the player loop calls the behaviour. Unity also
        /// calls OnEnable or OnDisable when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield now; the player loop resumes the rest.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step())
                PlayerLoop.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                PlayerLoop.Coroutines.Remove(routine);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator _routine;
        private float _resumeAt;
        private int _resumeFrame;

        internal Coroutine(IEnumerator routine) { _routine = routine; }

        // A small tolerance keeps float frame times from putting a wait off by one frame.
        internal bool Due => Time.frameCount >= _resumeFrame && Time.time >= _resumeAt - 1e-4f;

        /// <summary>Runs to the next yield; false once the routine has finished.</summary>
        internal bool Step()
        {
            if (!_routine.MoveNext()) return false;
            _resumeFrame = Time.frameCount + 1;
            _resumeAt = _routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : Time.time;
            return true;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, loaded assets and inactive objects included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindAll(type);
    }

    // ---------------------------------------------------------------- player loop and input

    /// <summary>
    /// The engine's frame, called once per frame by the host: advance time, Start new behaviours,
    /// Update, resume coroutines, LateUpdate, then OnGUI once for each queued input event and once
    /// more as Repaint. Messages are called even when private, as the engine does.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Event> Queue = new List<Event>();
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        /// <summary>The text of every control drawn in the last Repaint, one line per row.</summary>
        public static IReadOnlyList<string> ScreenText { get; private set; } = new string[0];

        internal static void Register(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            Send(behaviour, "Awake");
        }

        public static void QueueKey(KeyCode key)
        {
            KeysDown.Add(key);
            Queue.Add(new Event { type = EventType.KeyDown, keyCode = key });
        }

        public static void QueueClick(string text) =>
            Queue.Add(new Event { type = EventType.MouseUp, mousePosition = new Vector2(-1f, -1f), Click = text.Trim() });

        public static void QueueSet(string label, string value) =>
            Queue.Add(new Event { type = EventType.KeyDown, SetLabel = label.Trim(), SetValue = value });

        public static void QueueMouse(EventType type, Vector2 windowPosition) =>
            Queue.Add(new Event { type = type, mousePosition = windowPosition });

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (var b in Behaviours.ToArray())
                if (b.enabled && Started.Add(b))
                    Send(b, "Start");
            foreach (var b in Behaviours.Where(Started.Contains).ToArray())
                if (b.enabled) Send(b, "Update");
            foreach (var c in Coroutines.ToArray())
                if (Coroutines.Contains(c) && c.Due && !c.Step())
                    Coroutines.Remove(c);
            foreach (var b in Behaviours.Where(Started.Contains).ToArray())
                if (b.enabled) Send(b, "LateUpdate");

            foreach (var e in Queue.ToArray())
            {
                OnGui(e);
                if (e.Click != null) Console.WriteLine($"(nothing to click: {e.Click})");
                if (e.SetLabel != null) Console.WriteLine($"(no slider or text field after: {e.SetLabel})");
            }
            Queue.Clear();
            OnGui(new Event { type = EventType.Repaint });
            ScreenText = GUI.Lines.ToArray();
            KeysDown.Clear();
        }

        private static void OnGui(Event e)
        {
            Event.current = e;
            GUI.BeginPass();
            foreach (var b in Behaviours.Where(Started.Contains).ToArray())
            {
                if (!b.enabled) continue;
                Send(b, "OnGUI");
                GUI.RunWindows();
            }
            Event.current = null;
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException ex) { Debug.LogError($"{behaviour.GetType().Name}.{message}: {ex.InnerException}"); }
                return;
            }
        }
    }

    public static class Time
    {
        private static double _time;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            _time += dt;
            time = (float)_time;
        }
    }

    public static class Input
    {
        /// <summary>True during the frame in which the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => PlayerLoop.KeysDown.Contains(key);
    }

    public static class Cursor
    {
        /// <summary>
        /// Starts false here, while in Unity the cursor is visible until code hides it.
        /// </summary>
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920×1080, whereas Unity reports the size of the actual game window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    // ---------------------------------------------------------------- maths

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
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
        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    /// <summary>Nothing is rendered, so a matrix carries no numbers.</summary>
    public struct Matrix4x4
    {
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "at ({0:0.##}, {1:0.##}) size {2:0.##}×{3:0.##}", x, y, width, height);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    // ---------------------------------------------------------------- textures and fonts

    /// <summary>Nothing is rendered, so a texture keeps no pixels.</summary>
    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public void SetPixels(Color[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Font : Object
    {
        /// <summary>No fonts are installed for the stand-in.</summary>
        public static string[] GetOSInstalledFontNames() => new string[0];
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    // ---------------------------------------------------------------- audio

    public sealed class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > _data.Length) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, data.Length);
            return true;
        }

        /// <summary>
        /// Always true here, whereas Unity returns false when the clip's data cannot be loaded.
        /// </summary>
        public bool LoadAudioData() => true;

        public override string ToString() => $"{name} ({samples} samples, {channels} ch, {frequency} Hz)";
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }

        public void Play() => Device(clip, transform.position, volume);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => Device(clip, position, volume);

        // The audio device: one line per sound played.
        private static void Device(AudioClip clip, Vector3 position, float volume) =>
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] play {0} at {1}, volume {2:F2}", clip, position, volume));
    }

    // ---------------------------------------------------------------- IMGUI

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        internal string Click, SetLabel, SetValue;
        internal bool SetArmed;

        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            foreach (var field in typeof(GUIStyle).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                field.SetValue(this, field.GetValue(other) is GUIStyleState s ? s.Copy() : field.GetValue(other));
        }

        public static GUIStyle none => new GUIStyle();

        public GUIStyleState normal { get; private set; } = new GUIStyleState();
        public GUIStyleState hover { get; private set; } = new GUIStyleState();
        public GUIStyleState active { get; private set; } = new GUIStyleState();
        public GUIStyleState focused { get; private set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState();
        public GUIStyleState onHover { get; private set; } = new GUIStyleState();
        public GUIStyleState onActive { get; private set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; private set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset overflow { get; set; } = new RectOffset(0, 0, 0, 0);
        public Font font { get; set; }
        public int fontSize { get; set; } = 13;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        /// <summary>A rough size: no glyphs are measured.</summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * fontSize * 0.6f, fontSize + 6f);
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle toggle { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
        public GUIStyle scrollView { get; } = new GUIStyle();
        public GUIStyle horizontalSlider { get; } = new GUIStyle();
        public GUIStyle horizontalSliderThumb { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    /// <summary>
    /// Draws nothing. Each control records its text in draw order: a button as [text], a toggle as
    /// [x] text, a slider as &lt;value&gt;, a text field as {text}; controls inside one horizontal
    /// group share a line. A queued click makes the first button or toggle showing that text act
    /// once; a queued set gives the next slider or text field after the label starting with that
    /// text the new value.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; }

        internal static readonly List<string> Lines = new List<string>();
        private static readonly Stack<bool> Groups = new Stack<bool>();
        private static readonly List<string> Row = new List<string>();
        private static readonly List<(int id, WindowFunction func)> Windows = new List<(int, WindowFunction)>();

        internal static void BeginPass()
        {
            Lines.Clear();
            Groups.Clear();
            Row.Clear();
        }

        /// <summary>Window functions run after the OnGUI that placed them, as the engine does.</summary>
        internal static void RunWindows()
        {
            var windows = Windows.ToArray();
            Windows.Clear();
            foreach (var (id, func) in windows)
            {
                func(id);
                Flush();
            }
        }

        internal static void Record(string text)
        {
            if (Groups.Count > 0 && Groups.Peek()) Row.Add(text);
            else Lines.Add(text);
        }

        internal static void Group(bool? horizontal)
        {
            Flush();
            if (horizontal.HasValue) Groups.Push(horizontal.Value);
            else if (Groups.Count > 0) Groups.Pop();
        }

        private static void Flush()
        {
            if (Row.Count > 0) Lines.Add(string.Join("  ", Row));
            Row.Clear();
        }

        internal static bool Clicked(string text)
        {
            var e = Event.current;
            if (e?.Click == null || text.Trim() != e.Click) return false;
            e.Click = null;
            return true;
        }

        internal static void Labelled(string text)
        {
            var e = Event.current;
            if (e?.SetLabel != null && text.Trim().StartsWith(e.SetLabel, StringComparison.Ordinal))
                e.SetArmed = true;
        }

        internal static bool TakeSet(out string value)
        {
            var e = Event.current;
            value = e?.SetValue;
            if (e == null || !e.SetArmed) return false;
            e.SetArmed = false;
            e.SetLabel = null;
            return true;
        }

        /// <summary>
        /// Returns the rect unchanged, and DragWindow below does nothing. So mouse drags never move
        /// a window here, as they do in Unity.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Record($"window {id} {clientRect}");
            Windows.Add((id, func));
            return clientRect;
        }

        public static void DragWindow(Rect position) { }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(content?.text)) Record(content.text);
        }

        public static void Label(Rect position, string text, GUIStyle style) => GUILayout.Label(text, style);

        public static bool Button(Rect position, string text, GUIStyle style) => GUILayout.Button(text, style);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Group(true);
        public static void EndHorizontal() => GUI.Group(null);
        public static void BeginVertical(params GUILayoutOption[] options) => GUI.Group(false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUI.Group(false);
        public static void EndVertical() => GUI.Group(null);

        /// <summary>
        /// Gives back the scroll position untouched, whereas in Unity the user's scrolling changes
        /// the returned position.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            GUI.Group(false);
            return scrollPosition;
        }

        public static void EndScrollView() => GUI.Group(null);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record(text);
            GUI.Labelled(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record("[" + text + "]");
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (GUI.Clicked(text)) value = !value;
            GUI.Record((value ? "[x] " : "[ ] ") + text.Trim());
            return value;
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (GUI.TakeSet(out var typed)) text = typed;
            GUI.Record("{" + text + "}");
            return text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            if (GUI.TakeSet(out var typed) && float.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                value = Mathf.Clamp(v, leftValue, rightValue);
            GUI.Record("<" + value.ToString("0.###", CultureInfo.InvariantCulture) + ">");
            return value;
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Always returns a rect at the origin. Unity reserves space in the current layout and
        /// returns where that space lies.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
