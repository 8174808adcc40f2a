// Stand-in for the Unity engine, which can't be had here: a plain scene of GameObjects and their
// components, with no rendering. It holds only what the mod, the example and the tests call; the time
// and the keys are set by whoever plays the host's part.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        // Every GameObject made, until Destroy removes it.
        private static readonly List<GameObject> _scene = new List<GameObject>();

        public string name;
        // Set once Destroy has been called on this object.
        public bool destroyed { get; private set; }

        internal static void Add(GameObject go) => _scene.Add(go);

        // Destroying a GameObject removes its children with it; other objects are only marked destroyed.
        public static void Destroy(Object obj)
        {
            // Destroy takes effect at once here, while Unity waits until the end of the frame; a
            // destroyed component also stays in its GameObject's list, so FindObjectsOfType still
            // returns it, whereas Unity removes it.
            obj.destroyed = true;
            if (obj is GameObject go) _scene.RemoveAll(g => g.transform.IsChildOf(go.transform));
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            _scene.SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // The parent's scale is left out of the world position here, while Unity also scales
            // localPosition by it, so the two agree only under an unscaled parent.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : _parent.rotation.Inverse() * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : _parent.rotation.Inverse() * value;
        }

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            _parent = parent;
            if (worldPositionStays) { position = p; rotation = r; }
        }

        public bool IsChildOf(Transform parent) => this == parent || (_parent != null && _parent.IsChildOf(parent));
    }

    public enum StereoTargetEyeMask { None, Left, Right, Both }
    public enum CameraClearFlags { Skybox, SolidColor, Depth, Nothing }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public float nearClipPlane = 0.3f;
        public float depth;
        public RenderTexture targetTexture;
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        public CameraClearFlags clearFlags;

        public static Camera main =>
            FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            aspect = other.aspect;
            nearClipPlane = other.nearClipPlane;
            depth = other.depth;
            targetTexture = other.targetTexture;
            stereoTargetEye = other.stereoTargetEye;
            clearFlags = other.clearFlags;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }
    }

    public enum HumanBodyBones { Head }

    public class Animator : Behaviour
    {
        // The bones of the avatar, set by whoever builds the rig.
        public readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();

        public Transform GetBoneTransform(HumanBodyBones bone) => bones.GetValueOrDefault(bone);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector2[] uv;
        public int[] triangles;
        /// <summary>
        /// Both do nothing here, unlike Unity, which computes the normals and the bounds from the
        /// vertices.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Behaviour
    {
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial;
    }

    public class Shader : Object
    {
        // Every shader is taken to be there, as the game's built-in ones are.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Texture mainTexture;
        public Color color = Color.white;
        public int renderQueue = 2000;
        /// <summary>
        /// The shader is dropped here, while Unity's Material keeps it as its shader.
        /// </summary>
        public Material(Shader shader) { }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class RenderTexture : Texture { }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { _pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] pixels) => _pixels = (Color32[])pixels.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        /// <summary>
        /// Does nothing here, while Unity uploads the pixels to the GPU; the format and mipChain
        /// given to the constructor are ignored too.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => MathF.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // The conjugate, which undoes a unit rotation.
        internal Quaternion Inverse() => new Quaternion(-x, -y, -z, w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        // Rotates v by q as q v q*, written out.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0f) * q.Inverse();
            return new Vector3(p.x, p.y, p.z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Tan(float f) => MathF.Tan(f);
        public static float Max(float a, float b) => MathF.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);
    }

    public static class Time
    {
        /// <summary>
        /// A plain field that the host sets, unlike Unity's read-only Time.time, which the engine
        /// advances each frame.
        /// </summary>
        public static float time;
    }

    public enum KeyCode { A, D, K, S, W }

    public static class Input
    {
        private static HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _down = new HashSet<KeyCode>();

        // Sets the keys held this frame; a key counts as down on the first frame it is held.
        public static void SetKeys(IEnumerable<KeyCode> held)
        {
            var now = new HashSet<KeyCode>(held);
            _down = new HashSet<KeyCode>(now.Except(_held));
            _held = now;
        }

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
