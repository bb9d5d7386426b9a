// Stand-in for the Unity engine (UnityEngine): a plain host that lets the plug-in's code run.
// It is not Unity. Objects, game objects, components and transforms are kept in memory, and
// the math types compute for real; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>
    /// Numbered 0 to 15 in order, unlike Unity, where Escape is 27, Return 13, Space 32 and F1 282.
    /// </summary>
    public enum KeyCode { None, Escape, Space, Return, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class Object
    {
        // Every live object, for the Find calls.
        internal static readonly List<Object> live = new List<Object>();
        private string objectName = "";
        internal bool destroyed;

        public Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Takes effect at once, unlike Unity, which waits until the end of the frame's update; a
        /// destroyed component also stays in its game object's list, so GetComponent still finds
        /// it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            var go = obj as GameObject;
            if (go != null)
            {
                foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.Remove();
                go.transform.SetParent(null, false);
            }
            else
            {
                obj.destroyed = true;
                live.Remove(obj);
            }
        }

        /// <summary>Copies the object's game object with all its components under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            // Copies only the object's own components, not its children, and sends Awake even to
            // an inactive copy; Unity copies the whole hierarchy and runs Awake only when the copy
            // is active. Members are copied shallowly, so references to the original's parts are
            // not redirected to the copy.
            var src = original as GameObject ?? ((Component)(object)original).gameObject;
            var copy = new GameObject(src.name + "(Clone)", src);
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            foreach (var c in copy.Components) Messages.Send(c, "Awake");
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        /// <summary>The enabled components of active objects in the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid()).ToArray();

        /// <summary>
        /// Only the name, unlike Unity, which adds the type in parentheses.
        /// </summary>
        public override string ToString() => name;
    }

    public class ScriptableObject : Object { }

    public struct Scene
    {
        internal bool valid;
        public bool IsValid() => valid;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // A copy of src's components, for Instantiate.
        internal GameObject(string name, GameObject src)
        {
            this.name = name;
            layer = src.layer;
            active = src.active;
            foreach (var c in src.components) Attach(c.CloneFor());
        }

        internal IEnumerable<Component> Components => components;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        /// <summary>A new object is in the scene; the game's assets (prefabs) are not.</summary>
        public Scene scene { get; internal set; } = new Scene { valid = true };
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity also runs OnEnable or OnDisable, and a pending Awake.
        /// </summary>
        public void SetActive(bool value) => active = value;

        private void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            components.Add(c);
        }

        internal void Remove()
        {
            foreach (var c in components) { c.destroyed = true; live.Remove(c); }
            destroyed = true;
            live.Remove(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and runs its Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Sent even when the game object is inactive; Unity waits until it is first activated.
            Messages.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (!includeInactive && !activeInHierarchy) return found.ToArray();
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual Component CloneFor()
        {
            var c = (Component)MemberwiseClone();
            c.destroyed = false;
            live.Add(c);
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored and position and localPosition are not linked, so no
            // value changes with the parent, unlike Unity.
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        /// <summary>Last among its siblings, so it is drawn over them.</summary>
        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        internal override Component CloneFor()
        {
            var t = (Transform)base.CloneFor();
            t.parent = null;
            t.children = new List<Transform>();
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        /// <summary>The size around the pivot; anchors are not laid out in this stand-in.</summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    // Calls a behaviour's message method (Awake, Update, OnGUI), private or not, as Unity does.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        public static void Send(object target, string message)
        {
            var key = (target.GetType(), message);
            if (!found.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                found[key] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.WriteLine("[Unity] " + e);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, starting at 1920 by 1080; in Unity both are read-only and report the actual
        /// window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string layerName) => layerName == "" ? -1 : Array.IndexOf(names, layerName);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        /// <summary>
        /// Exact, unlike Unity, where == also holds for vectors that are only approximately equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() * 31;
        public override string ToString() => $"({x:0.#}, {y:0.#})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}x{height:0.#})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
    }

    /// <summary>The scale and translation part of a matrix, which is all GUI.matrix is given.</summary>
    public struct Matrix4x4
    {
        public float m00, m11, m22, m03, m13, m23;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1 };
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z };
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(m00 * p.x + m03, m11 * p.y + m13, m22 * p.z + m23);
        internal Vector2 InversePoint(Vector2 p) => new Vector2((p.x - m03) / m00, (p.y - m13) / m11);
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Min(params float[] values) => values.Min();
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        /// <summary>
        /// A pixel outside the texture throws here; Unity clamps or repeats it by the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply() { }
    }

    public enum RenderTextureFormat { ARGB32 }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        /// <summary>Stand-in only: the text the last camera render put on it.</summary>
        public string Content { get; internal set; } = "";
        public void Release() => Content = "";
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        /// <summary>
        /// The pivot is dropped; a Unity sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames[0] };
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>Puts the texts of the active TextMesh Pro objects on its layers into its texture.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            targetTexture.Content = string.Join("\n", Object.FindObjectsOfType<TMPro.TMP_Text>()
                .Where(t => (cullingMask & 1 << t.gameObject.layer) != 0).Select(t => t.text));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
        /// <summary>
        /// Does nothing, as nothing is laid out here; Unity rebuilds the canvas layouts.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
