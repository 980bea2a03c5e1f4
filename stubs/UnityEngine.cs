// Stand-in for the Unity engine's core module: a plain in-process model of objects, the
// GameObject/Transform hierarchy with RectTransform layout, cameras, textures, materials, screen,
// input and the player loop, holding only what the plug-in, the example and the tests call.
// Nothing is rendered, every object is active, parenting keeps local values and RectTransforms have
// no rotation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every live object in creation order, as the engine's object table.</summary>
        private static readonly List<Object> _live = new List<Object>();
        private bool _destroyed;

        public Object()
        {
            _live.Add(this);
        }

        public virtual string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destruction is immediate here, children included, and no OnDestroy message reaches
            // scripts; Unity delays it to the end of the frame and calls OnDestroy on each script.
            obj._destroyed = true;
            _live.Remove(obj);
            obj.OnDestroy();
        }

        internal virtual void OnDestroy()
        {
        }

        /// <summary>Components of the loaded scene, as Unity's search of active objects; every object is active here.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode)
            where T : Object
            => _live.OfType<T>().Where(o => o is Component).ToArray();

        internal static T[] FindAll<T>() => _live.OfType<T>().ToArray();

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        /// <summary>Every loaded object of the type: inactive ones and assets too.</summary>
        public static T[] FindObjectsOfTypeAll<T>()
            where T : Object
            => Object.FindAll<T>();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        /// <summary>A RectTransform among the types makes it a UI object, as in Unity.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => true;
        public int layer { get; set; }

        /// <summary>Every GameObject made at run time belongs to the one loaded scene.</summary>
        public Scene scene => new Scene("Main");

        public T AddComponent<T>()
            where T : Component
            => (T)AddComponent(typeof(T));

        /// <summary>Awake runs as the component is added, as Unity does on an active object.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Attach(component);
            // Only Awake runs; Unity also calls OnEnable on an enabled behaviour when it is added.
            PlayerLoop.Call(component, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        internal void Detach(Component component) => _components.Remove(component);

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        internal override void OnDestroy()
        {
            foreach (Transform child in transform) Destroy(child.gameObject);
            foreach (var component in _components.ToArray()) Destroy(component);
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        /// <summary>Looks on this object first, then up its parents; every object is active, so includeInactive changes nothing.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void OnDestroy() => gameObject.Detach(this);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling enabled sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
            }
        }

        public int childCount => _children.Count;
        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position => TransformPoint(Vector3.zero);

        public Transform GetChild(int index) => _children[index];

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        /// <summary>Follows a slash-separated path of child names.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == parent) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            // Rotation is never applied: the point is scaled and then offset, whereas Unity also
            // rotates it by the local rotation.
            var local = localPosition + Vector3.Scale(localScale, point);
            return _parent is null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = (_parent is null ? point : _parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        private float _z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        /// <summary>A root's size is its sizeDelta; a child's adds the span of its anchors.</summary>
        public Rect rect
        {
            get
            {
                var area = ParentRect;
                float width = area.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = area.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The point of the parent's rect that anchoredPosition is measured from.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                var area = ParentRect;
                return new Vector2(
                    area.x + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    area.y + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        // Kept in step with anchoredPosition, so a resized parent moves its anchored children.
        public override Vector3 localPosition
        {
            get
            {
                var p = AnchorReference + anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorReference;
                _z = value.z;
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        private float? _aspect;

        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;

        /// <summary>Follows the target texture or the screen until it is set.</summary>
        public float aspect
        {
            get => _aspect ?? (targetTexture != null
                ? (float)targetTexture.width / targetTexture.height
                : (float)Screen.width / Screen.height);
            set => _aspect = value;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        private bool _created;

        /// <summary>
        /// The depth argument is dropped; Unity keeps it as the texture's depth buffer bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public RenderTextureFormat format { get; set; }

        public bool Create() => _created = true;

        public void Release() => _created = false;

        public bool IsCreated() => _created;
    }

    public sealed class Shader : Object
    {
        private readonly (string name, ShaderPropertyType type)[] _properties;

        /// <summary>Stand-in only: Unity compiles shaders from source; here the host declares the properties.</summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        public int GetPropertyCount() => _properties.Length;

        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].type;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public void SetFloat(string name, float value) => _values[name] = value;

        public float GetFloat(string name) => Get<float>(name);

        public Color GetColor(string name) => Get<Color>(name);

        public Vector4 GetVector(string name) => Get<Vector4>(name);

        /// <summary>
        /// A property never set reads as zero here; Unity gives the value that the material's
        /// shader declares for it.
        /// </summary>
        private T Get<T>(string name) => _values.TryGetValue(name, out var value) ? (T)value : default;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size shows at once; Unity applies a resolution change only when the current
            // frame ends.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>Stand-in only: the host presses a key, which is down for the next frame.</summary>
        public static void PressKey(KeyCode key) => _pressed.Add(key);

        internal static void NextFrame()
        {
            _down.Clear();
            _down.UnionWith(_pressed);
            _pressed.Clear();
        }
    }

    /// <summary>
    /// Stand-in only: the host's player loop. Step runs one frame as Unity does: Start once on each
    /// behaviour that has not started, then Update on every enabled behaviour.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly HashSet<Behaviour> _started = new HashSet<Behaviour>();

        public static void Step()
        {
            Input.NextFrame();
            var live = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(b => b.enabled).ToArray();
            foreach (var behaviour in live)
                if (_started.Add(behaviour)) Call(behaviour, "Start");
            foreach (var behaviour in live)
                if (behaviour != null) Call(behaviour, "Update");
        }

        /// <summary>Calls a message method of any access that the component's class or a base declares.</summary>
        internal static void Call(Component component, string message)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(component, null);
                return;
            }
        }
    }

    public struct LayerMask
    {
        public int value;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        // Equal within a tiny distance, as Unity compares vectors.
        public static bool operator ==(Vector2 a, Vector2 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y;
            return dx * dx + dy * dy < 9.99999944E-11f;
        }

        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public override bool Equals(object other) => other is Vector2 v && this == v;

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);

        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
        public float xMin => x;
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
    }

    public static class Mathf
    {
        public static bool Approximately(float a, float b)
            => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        public static float Abs(float f) => Math.Abs(f);

        public static float Round(float f) => (float)Math.Round(f);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed,
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32,
        Depth,
        ARGBHalf,
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture,
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public bool IsValid() => name != null;
    }
}
