// Stand-in for the Unity engine (UnityEngine): scene objects, components, transforms, cameras,
// lights, textures and fonts, kept in a registry of live objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        static int nextId = 1;
        readonly int id = nextId++;
        internal bool destroyed;
        string objName = "";
        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>Destroys the object; a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object o)
        {
            // Destruction happens at once here, while Unity delays Destroy until the end of the
            // current frame; Unity also refuses to destroy a Transform, but here that destroys the
            // whole object.
            if (o == null) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Transform t) t.gameObject.DestroyTree();
            else if (o is Component c) { c.destroyed = true; c.gameObject.components.Remove(c); }
            else o.destroyed = true;
        }

        /// <summary>Every component of the type on an active object, enabled or not.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) => new Il2CppReferenceArray<Object>(
            GameObject.live.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components).Where(type.Managed.IsInstanceOfType).Cast<Object>().ToArray());
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            live.Add(this);
        }

        /// <summary>Every live object, for the host's own listing.</summary>
        public static IReadOnlyList<GameObject> All => live;

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, true);
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            live.Remove(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // Awake runs here even when the object is inactive, whereas Unity waits until the
            // object becomes active and then also calls OnEnable for an enabled behaviour, which
            // nothing here does.
            c.Awake();
            return c;
        }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        /// <summary>Runs once when the component is added, as Unity's Awake does.</summary>
        protected internal virtual void Awake() { }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();

        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return gameObject;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.Tree(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Ancestors()
        {
            for (Transform t = transform; t != null; t = t.parent) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        /// <summary>
        /// No active check is made on the ancestors, whereas Unity's GetComponentInParent skips
        /// inactive objects unless asked to include them.
        /// </summary>
        public T GetComponentInParent<T>() where T : class => Ancestors().SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        public Component GetComponentInParent(Il2CppSystem.Type type) =>
            Ancestors().SelectMany(g => g.components).FirstOrDefault(type.Managed.IsInstanceOfType);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        /// <summary>
        /// aspect stays 0 until ResetAspect is called, while in Unity it defaults to the screen's
        /// aspect ratio.
        /// </summary>
        public float aspect { get; private set; }
        public int projectionResets { get; private set; }
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => GameObject.live.Where(g => g.tag == "MainCamera" && g.activeInHierarchy)
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
        public void ResetAspect() => aspect = (float)Screen.width / Screen.height;
        /// <summary>
        /// Only counts the calls, where Unity recomputes the projection from the camera's settings.
        /// </summary>
        public void ResetProjectionMatrix() => projectionResets++;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; }
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    /// <summary>A drawn mesh; its bounds are a box of the set size around the object.</summary>
    public class Renderer : Component
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new Bounds(transform.position, size);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Does nothing, since SetPixel already writes the stored pixels; in Unity, Apply is what
        /// uploads pixel changes to the GPU.
        /// </summary>
        public void Apply() { }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); } return white; } }
    }

    public class Font : Object
    {
        public int fontSize { get; private set; }
        /// <summary>
        /// No OS font is loaded; the stub just keeps the name and size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname, fontSize = size };
    }
}
