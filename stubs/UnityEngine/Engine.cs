// Stand-in for the Unity engine (UnityEngine): plain objects, components, math values and one
// frame call for a host. Nothing draws, sounds or simulates physics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        internal static readonly List<Object> live = new List<Object>();
        private int id;
        private bool destroyed;
        private string ownName = "";

        public Object()
        {
            id = ++lastId;
            live.Add(this);
        }

        public virtual string name { get => ownName; set => ownName = value; }

        public int GetInstanceID() => id;

        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = !a, bMissing = !b;
            return aMissing || bMissing ? aMissing && bMissing : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object value ? this == value : other == null && !this;

        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once, children, components and OnDestroy included; Unity waits
        /// until the end of the current frame before it actually destroys the object.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            value.destroyed = true;
            live.Remove(value);
            if (value is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.Cast<Transform>().ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
                gameObject.transform.SetParent(null);
            }
            else if (value is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Makes a shallow member copy: a cloned GameObject shares its component list and
            // transform with the original, and no Awake is sent, whereas Unity clones the whole
            // hierarchy.
            var copy = (T)original.MemberwiseClone();
            copy.id = ++lastId;
            copy.name = original.name + "(Clone)";
            live.Add(copy);
            return copy;
        }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Inactive objects are returned too; Unity's FindObjectsOfType leaves them out.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type) => live.Where(type.IsInstanceOfType).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            foreach (Type type in types.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Makes the component and sends it Awake at once, as Unity does.
        /// </summary>
        public Component AddComponent(Type type)
        {
            // Only Awake is sent; Unity also sends OnEnable here and Start before the component's
            // first Update.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) behaviour.Send("Awake");
            return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in gameObject.transform) Collect(child.gameObject, found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 position { get; set; }
        public Transform parent => parentTransform;
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;

        /// <summary>
        /// worldPositionStays is ignored and no position is recalculated, unlike in Unity.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }

        /// <summary>
        /// Only direct children are matched, by exact name; Unity's Find also accepts a path such
        /// as "a/b".
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Calls the most derived parameterless method of that name, as Unity's messages do.
        /// </summary>
        internal void Send(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); }
                return;
            }
        }

        /// <summary>
        /// A host's call, not Unity's: runs one frame, sending Update to every live, active behaviour.
        /// </summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in live.OfType<MonoBehaviour>().ToArray())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Send("Update");
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
    }

    public sealed class AudioClip : Object
    {
        public AudioClip(string name) { this.name = name; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public void Play() { }
    }

    public sealed class Sprite : Object
    {
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
            uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Material : Object
    {
        public Material(Material source) { }
        public Texture2D mainTexture { get; set; }
        /// <summary>
        /// Always false, whereas Unity reports whether the material's shader has the property.
        /// </summary>
        public bool HasProperty(string property) => false;
        public void SetFloat(string property, float value) { }
        public void SetColor(string property, Color value) { }
        public void DisableKeyword(string keyword) { }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp }
    public enum SpriteMeshType { FullRect }
    public enum KeyCode { LeftAlt }

    public static class GUIUtility
    {
        /// <summary>
        /// Kept in memory only; Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4();
        public float sqrMagnitude => x * x + y * y + z * z + w * w;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public sealed class Rigidbody : Component { }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        /// <summary>
        /// There are no colliders here, so a ray hits nothing.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
    }
}
