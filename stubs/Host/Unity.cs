// Stand-in for the Unity engine (UnityEngine and its UI, Events, EventSystems, SceneManagement and
// Rendering namespaces): a plain object model, a frame driver with simulated time, coroutines, keys
// and an IMGUI recorder, so the plugin's own code runs without the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        /// <summary>Destroyed at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object target) { if (!Dead(target)) Engine.pendingDestroy.Add(target); }
        public static void DestroyImmediate(Object target) { if (!Dead(target)) target.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }
        /// <summary>
        /// The sort mode is ignored, so results follow object creation order and then component
        /// order, whereas Unity sorts by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Engine.objects.Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => !c.destroyed).ToArray();
    }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent) { Component c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        internal override void DestroyNow()
        {
            if (destroyed) return;
            Engine.Send(this, "OnDisable"); Engine.Send(this, "OnDestroy");
            destroyed = true; go.components.Remove(this); Engine.StopAll(this);
        }
    }
    /// <summary>
    /// This is a plain field, so switching it sends no OnEnable or OnDisable, unlike Unity's
    /// enabled property, which does. A disabled behaviour here still gets OnEnable when woken,
    /// which Unity would not send.
    /// </summary>
    public class Behaviour : Component { public bool enabled = true; }
    public class Coroutine { internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>(); internal MonoBehaviour owner; }
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.coroutines.Add(c);
            // Runs at once up to the first yield, as Unity does.
            Engine.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) Engine.Stop(routine); }
        public void StopAllCoroutines() => Engine.StopAll(this);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Engine.objects.Add(this);
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        void Attach(Component c) { c.go = this; components.Add(c); }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            // Each component wakes only once, so turning an object on again sends no second
            // OnEnable and turning it off sends no OnDisable, whereas Unity sends both on every
            // change.
            active = value;
            // Components added while inactive wake when the object first becomes active.
            if (activeInHierarchy) foreach (GameObject g in Tree()) if (g.activeInHierarchy) foreach (Component c in g.components.ToArray()) Engine.Wake(c);
        }
        IEnumerable<GameObject> Tree() { yield return this; foreach (Transform child in transform.children.ToArray()) foreach (GameObject g in child.gameObject.Tree()) yield return g; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>() => Tree().SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>().ToArray();
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null);
            destroyed = true; transform.destroyed = true; Engine.objects.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
            if (worldPositionStays) position = world;
        }
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        /// <summary>
        /// Only this transform's own localScale is applied, with no rotation, whereas Unity's
        /// TransformPoint uses the full world matrix, including rotations and every parent's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
        public Vector3 InverseTransformPoint(Vector3 p) { Vector3 d = p - position; return new Vector3(d.x / localScale.x, d.y / localScale.y, d.z / localScale.z); }
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/')) { current = current.children.FirstOrDefault(c => c.name == part); if (current == null) return null; }
            return current;
        }
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, offsetMin, offsetMax, anchoredPosition, sizeDelta;
    }

    /// <summary>
    /// The frame driver the example and tests call: Update, coroutines, LateUpdate, OnGUI (Layout
    /// then Repaint), then the frame's destroys.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly HashSet<Component> awake = new HashSet<Component>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        public static float DeltaTime = 0.1f;
        public static IEnumerable<GameObject> Objects => objects.ToArray();

        internal static void Wake(Component c) { if (awake.Add(c)) { Send(c, "Awake"); Send(c, "OnEnable"); } }
        internal static void Send(Component c, string message)
        {
            MethodInfo method;
            if (!messages.TryGetValue((c.GetType(), message), out method))
            {
                for (Type t = c.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(c.GetType(), message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) when (!(e.InnerException is ExitGUIException)) { Debug.LogException(e.InnerException); }
            catch (TargetInvocationException) { }
        }
        internal static void Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(c); return; }
                if (!more) { c.stack.Pop(); continue; }
                // A yielded enumerator runs nested at once; anything else waits for the next frame.
                if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                // Any other yielded value resumes on the next frame, a Coroutine returned by
                // StartCoroutine included, whereas Unity waits for a yielded Coroutine to finish.
                return;
            }
            coroutines.Remove(c);
        }
        internal static void Stop(Coroutine c)
        {
            if (!coroutines.Remove(c)) return;
            while (c.stack.Count > 0) (c.stack.Pop() as IDisposable)?.Dispose();
        }
        internal static void StopAll(MonoBehaviour owner) { foreach (Coroutine c in coroutines.Where(c => c.owner == owner).ToArray()) Stop(c); }
        internal static void StopAll(Component owner) { if (owner is MonoBehaviour m) StopAll(m); }
        static IEnumerable<Behaviour> Live() => objects.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.ToArray()).OfType<Behaviour>().Where(b => !b.destroyed && b.enabled && awake.Contains(b));

        /// <summary>Holds a key until Release, which marks it up for the next frame; Press holds it and marks it down for one frame.</summary>
        public static void Hold(params KeyCode[] keys) { foreach (KeyCode k in keys) held.Add(k); }
        public static void Release(params KeyCode[] keys) { foreach (KeyCode k in keys) if (held.Remove(k)) up.Add(k); }
        public static void Press(KeyCode key, params KeyCode[] modifiers)
        {
            Hold(modifiers); held.Add(key); down.Add(key);
            Frame();
            Release(modifiers); Release(key);
        }
        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            Time.frameCount++; Time.time += DeltaTime; Time.realtimeSinceStartup += DeltaTime; Time.deltaTime = DeltaTime;
            // No Start message is ever sent, unlike Unity, which calls Start once before a
            // behaviour's first Update.
            foreach (Behaviour b in Live()) Send(b, "Update");
            foreach (Coroutine c in coroutines.ToArray()) if (coroutines.Contains(c)) Step(c);
            foreach (Behaviour b in Live()) Send(b, "LateUpdate");
            GUI.BeginFrame();
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                GUI.Pass();
                foreach (Behaviour b in Live()) Send(b, "OnGUI");
            }
            GUI.EndFrame();
            down.Clear(); up.Clear();
            foreach (Object o in pendingDestroy.ToArray()) o.DestroyNow();
            pendingDestroy.Clear();
        }
        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }
        /// <summary>Runs frames until the simulated clock has moved on by this many seconds.</summary>
        public static void Wait(float seconds) { float end = Time.realtimeSinceStartup + seconds; while (Time.realtimeSinceStartup < end) Frame(); }
        /// <summary>Destroys every object and clears the engine's statics.</summary>
        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray()) g.DestroyNow();
            objects.Clear(); pendingDestroy.Clear(); coroutines.Clear(); awake.Clear(); held.Clear(); down.Clear();
            Time.time = Time.realtimeSinceStartup = Time.deltaTime = 0f; Time.frameCount = 0;
            Application.isBatchMode = false; Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            Camera.main = null; GUI.Reset(); Debug.Lines.Clear();
        }
    }

    public static class Time { public static float time, realtimeSinceStartup, deltaTime; public static int frameCount; }
    public static class Application { public static bool isBatchMode; }
    public static class Screen { public static int width = 1280, height = 720; }
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static CursorLockMode lockState = CursorLockMode.Locked; public static bool visible; }
    public static class Debug
    {
        public static readonly List<string> Lines = new List<string>();
        public static void Log(object message) => Lines.Add(Convert.ToString(message));
        public static void LogWarning(object message) => Lines.Add(Convert.ToString(message));
        public static void LogError(object message) => Lines.Add(Convert.ToString(message));
        public static void LogException(Exception error) => Lines.Add(error.ToString());
    }
    public enum KeyCode { None, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Alpha0 = 48, Alpha1, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, Mouse0 = 323, Mouse1 = 324 }
    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Engine.down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Engine.up.Contains(key);
        public static Vector3 mousePosition;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
    }
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Expand(float amount) => size += Vector3.one * amount;
        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point), hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f; size = hi - lo;
        }
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }
    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return from + (to - from) * t; }
    }

    public class Texture : Object { public int width = 1, height = 1; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// Pixels are not stored: SetPixel and Apply do nothing, unlike Unity, which writes the
        /// colour and uploads the texture on Apply.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }
    /// <summary>Art is not part of the stand-in: sprites are blank placeholders of a given size.</summary>
    public class Sprite : Object
    {
        public Texture2D texture = new Texture2D(64, 64);
        public Rect textureRect = new Rect(0, 0, 64, 64);
    }
    /// <summary>
    /// This always returns a new shader under the given name, whereas Unity returns null for a
    /// shader it cannot find.
    /// </summary>
    public class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }
    public class Material : Object
    {
        public readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Material(Shader shader) { name = shader.name; }
        /// <summary>
        /// Only _ZTest counts as present, whatever the shader, whereas Unity answers from the
        /// material's shader.
        /// </summary>
        public bool HasProperty(string property) => property == "_ZTest";
        public void SetInt(string property, int value) => ints[property] = value;
    }
    public class Renderer : Component
    {
        public bool enabled = true;
        public Bounds localBounds = new Bounds(Vector3.up * 0.5f, Vector3.one);
        /// <summary>
        /// The local box is only moved by the transform's position, whereas Unity's world bounds
        /// also take rotation and scale into account.
        /// </summary>
        public Bounds bounds => new Bounds(transform.TransformPoint(localBounds.center), localBounds.size);
        public Material material;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        public bool useWorldSpace;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }
    /// <summary>A camera that projects world x/y onto the screen around its own position; z is depth.</summary>
    public class Camera : Behaviour
    {
        public static Camera main;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 d = p - transform.position;
            return new Vector3(Screen.width / 2f + d.x * 20f, Screen.height / 2f + d.y * 20f, d.z);
        }
    }

    // ---- IMGUI: every control drawn in a frame is recorded; clicks and typing are queued. ----
    public enum EventType { MouseDown, MouseUp, Repaint = 7, Layout = 8 }
    public class Event { public static Event current = new Event { type = EventType.Layout }; public EventType type; }
    public class ExitGUIException : Exception { }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public class RectOffset { public int left, right, top, bottom; public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; } }
    public class GUIStyleState { public Texture2D background; public Color textColor; }
    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public int fontSize; public FontStyle fontStyle; public bool richText, wordWrap; public TextAnchor alignment;
        public GUIStyle() { }
        /// <summary>
        /// Only the text settings, the padding object and the normal state are carried over, and
        /// the other seven states start fresh, unlike Unity's copy constructor, which copies every
        /// setting.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap; alignment = other.alignment; padding = other.padding; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background }; }
    }
    public class GUISkin { public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle(); }
    public class GUIContent { public string text, tooltip; public GUIContent(string text, string tooltip = null) { this.text = text; this.tooltip = tooltip; } }
    public sealed class GUILayoutOption { }
    /// <summary>One control as drawn in the last completed frame's Repaint pass.</summary>
    public sealed class GUIControl { public string Kind, Text; public bool Value, Enabled; }
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white, contentColor = Color.white, backgroundColor = Color.white;
        public static bool enabled = true;
        /// <summary>The controls of the last frame, in drawing order.</summary>
        public static List<GUIControl> Screen = new List<GUIControl>();
        static List<GUIControl> drawing = new List<GUIControl>();
        static readonly List<(string text, int occurrence)> clicks = new List<(string, int)>();
        static readonly List<(int field, string text)> typing = new List<(int, string)>();
        static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        static int fields;
        /// <summary>Clicks, on the next frame, the button or toggle showing this text.</summary>
        public static void Click(string text, int occurrence = 0) => clicks.Add((text, occurrence));
        /// <summary>Types into the text field at this index (in drawing order) on the next frame.</summary>
        public static void Type(int field, string text) => typing.Add((field, text));
        public static IEnumerable<string> Texts => Screen.Select(c => c.Text);
        internal static void BeginFrame() { drawing = new List<GUIControl>(); }
        internal static void EndFrame() { Screen = drawing; clicks.Clear(); typing.Clear(); }
        internal static void Reset() { Screen = new List<GUIControl>(); drawing = new List<GUIControl>(); clicks.Clear(); typing.Clear(); enabled = true; }
        /// <summary>Each pass counts controls afresh, so occurrences and field indices match across passes.</summary>
        internal static void Pass() { seen.Clear(); fields = 0; }
        static bool Record(string kind, string text, bool value)
        {
            string key = kind + "\n" + text;
            seen.TryGetValue(key, out int n); seen[key] = n + 1;
            if (Event.current.type == EventType.Repaint) drawing.Add(new GUIControl { Kind = kind, Text = text, Value = value, Enabled = enabled });
            // Clicks register only during the Layout pass, whereas Unity's Button and Toggle
            // report a click during the mouse event that completes it.
            if (kind == "Label" || !enabled || Event.current.type != EventType.Layout) return false;
            int index = clicks.FindIndex(c => c.text == text && c.occurrence == n);
            if (index < 0) return false;
            clicks.RemoveAt(index);
            return true;
        }
        internal static string Field(string text)
        {
            int index = fields++;
            Record("TextField", text, false);
            if (Event.current.type != EventType.Layout || !enabled) return text;
            int typed = typing.FindIndex(t => t.field == index);
            if (typed < 0) return text;
            string value = typing[typed].text; typing.RemoveAt(typed);
            return value;
        }
        internal static bool Clicked(string kind, string text, bool value = false) => Record(kind, text, value);
        public static void Label(Rect position, string text, GUIStyle style = null) => Record("Label", text, false);
        public static void Label(Rect position, GUIContent content, GUIStyle style = null) => Record("Label", content.text, false);
        public static void Box(Rect position, string text) => Record("Box", text, false);
        public static bool Button(Rect position, string text, GUIStyle style = null) => Record("Button", text, false);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Record("Image", "", false);
        /// <summary>
        /// Keyboard focus is not modelled, so naming and focusing controls do nothing, unlike
        /// Unity, where FocusControl moves focus to the named control.
        /// </summary>
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }
        public static void DragWindow(Rect position) { }
    }
    public static class GUIUtility { public static void ExitGUI() => throw new ExitGUIException(); }
    /// <summary>
    /// The rect is always placed at the origin, whereas Unity reserves it at the current layout
    /// position.
    /// </summary>
    public static class GUILayoutUtility { public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0, 0, width, height); }
    public static class GUILayout
    {
        public delegate void WindowFunction(int id);
        /// <summary>
        /// No window frame or title is recorded, and the rect always comes back unchanged, so
        /// windows never move or resize as they can in Unity.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction func, string text, GUIStyle style = null) { func(id); return rect; }
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Clicked("Label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked("Label", text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked("Button", text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Clicked("Toggle", text, value) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked("Toggle", text, value) ? !value : value;
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { string value = GUI.Field(text); return value.Length > maxLength ? value.Substring(0, maxLength) : value; }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position always comes back exactly as passed in, since nothing scrolls here,
        /// unlike Unity, which returns the position after the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction action) => listeners.Add(action);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction action in listeners.ToArray()) action(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color = Color.white; public bool raycastTarget = true; }
    public class Image : Graphic { public Sprite sprite; }
    public class CanvasRenderer : Component { }
    public struct Navigation { public enum Mode { None, Horizontal, Vertical, Automatic = 3, Explicit = 4 } public Mode mode; }
    public class Selectable : Behaviour { public bool interactable = true; public Graphic targetGraphic; public Navigation navigation; }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        /// <summary>A player's click: does nothing while the button is not interactable or not shown.</summary>
        public bool Click() { if (!interactable || !gameObject.activeInHierarchy) return false; onClick.Invoke(); return true; }
    }
}

namespace UnityEngine.EventSystems { public class EventSystem : Behaviour { public static EventSystem current; } }
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace UnityEngine.Rendering
{
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
