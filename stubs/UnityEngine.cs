// Stand-in for the Unity engine, which can't be had here. It is not the engine: it holds only the objects,
// components, materials, textures and meshes that the plug-in touches, and the frame that calls its
// behaviours (Awake, Start, LateUpdate, OnDestroy) and runs the deferred destroys, so the plug-in's code runs.
// Images are decoded for real by the StbImageSharp package; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // equality is by reference, as the base class has it
    public class Object
    {
        private static readonly List<Object> pendingDestroys = new List<Object>();
        private bool destroyed;
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static void Destroy(Object obj) { if (obj != null && !pendingDestroys.Contains(obj)) pendingDestroys.Add(obj); }
        internal virtual void DestroyNow() { destroyed = true; }
        // What a destroy destroys in turn (OnDestroy may call Destroy) is run in the same pass.
        internal static void RunDestroys() { while (pendingDestroys.Count > 0) { var obj = pendingDestroys[0]; pendingDestroys.RemoveAt(0); if (obj != null) obj.DestroyNow(); } }

        public static Object[] FindObjectsOfType(Type type) => GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).Where(type.IsInstanceOfType).ToArray<Object>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public int layer;
        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name) { this.name = name; transform = Add(new Transform()); Live.Add(this); }
        private T Add<T>(T component) where T : Component { component.gameObject = this; components.Add(component); return component; }
        public T AddComponent<T>() where T : Component, new()
        {
            var component = Add(new T());
            if (component is Behaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Only the flag changes in this stub. In Unity, activating an object calls Awake on its
        /// behaviours at once; here Awake waits for the next Engine.RunFrame, and deactivating
        /// calls no OnDisable.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        internal override void DestroyNow()
        {
            foreach (var component in components.ToArray()) component.DestroyNow();
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            Live.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var found = new List<T>(); transform.Collect(found, includeInactive); return found.ToArray(); }
        internal override void DestroyNow() { gameObject.components.Remove(this); base.DestroyNow(); }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Quaternion localRotation = new Quaternion(0, 0, 0, 1);

        // No world space is modelled, so the local values stay as they are whatever worldPositionStays says.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.children.Add(this);
        }

        // Self first, then the children depth first, as Unity orders them.
        internal void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (var child in children) child.Collect(found, includeInactive);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here: setting it calls neither OnEnable nor OnDisable, unlike Unity's
        /// property.
        /// </summary>
        public bool enabled = true;
        internal bool awoken, started;
        internal void Wake() { if (awoken) return; awoken = true; Call("Awake"); }
        // The engine finds the message methods by name, private ones included.
        internal void Call(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
        internal override void DestroyNow() { if (awoken) Call("OnDestroy"); base.DestroyNow(); }
    }

    public class MonoBehaviour : Behaviour { }

    public static class Engine
    {
        // One frame: Awake for behaviours that became active, Start once for each enabled behaviour on an
        // active object, then LateUpdate, then the destroys deferred during the frame.
        public static void RunFrame()
        {
            Behaviour[] Running() => Object.FindObjectsOfType<Behaviour>();
            // Only Awake, Start, LateUpdate and OnDestroy are ever sent in this stub; Unity also
            // sends OnEnable, Update and other messages.
            foreach (var behaviour in Running()) { behaviour.Wake(); if (behaviour.enabled && !behaviour.started) { behaviour.started = true; behaviour.Call("Start"); } }
            foreach (var behaviour in Running()) if (behaviour.enabled && behaviour.started) behaviour.Call("LateUpdate");
            Object.RunDestroys();
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        // Unity hands out and takes copies of the array, so changing one in place changes nothing.
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Material : Object
    {
        private readonly HashSet<string> properties;
        private readonly Dictionary<string, object> values;
        private readonly HashSet<string> keywords;

        // The game's part: a material whose shader has these properties.
        public Material(string name, params string[] shaderProperties) { this.name = name; properties = new HashSet<string>(shaderProperties); values = new Dictionary<string, object>(); keywords = new HashSet<string>(); }
        public Material(Material source) { name = source.name; properties = new HashSet<string>(source.properties); values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords); }

        public bool HasProperty(string property) => properties.Contains(property);
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var value) ? value as Texture : null;
        public void SetTextureScale(string property, Vector2 scale) => values[property + "_Scale"] = scale;
        public void SetTextureOffset(string property, Vector2 offset) => values[property + "_Offset"] = offset;
        public void SetColor(string property, Color color) => values[property] = color;
        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out var value) && value is float number ? number : 0f;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public sealed class Texture2D : Texture
    {
        private byte[] pixels;
        public bool isReadable => pixels != null;

        /// <summary>
        /// The format, mip-chain and linear arguments are ignored in this stub: the buffer is
        /// always four bytes a pixel, while Unity lays it out by the format given.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { this.width = width; this.height = height; pixels = new byte[width * height * 4]; }
        internal void Resize(int newWidth, int newHeight, byte[] rgba) { width = newWidth; height = newHeight; pixels = rgba; }

        // There is no GPU to upload to; what stays is that a released texture can no longer be changed.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (makeNoLongerReadable) pixels = null;
        }
    }

    public static class ImageConversion
    {
        // Resizes the texture to the decoded PNG or JPEG; false leaves it as it was.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            tex.Resize(image.Width, image.Height, image.Data);
            return true;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private int[] indices = new int[0];
        public IndexFormat indexFormat = IndexFormat.UInt16;
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public int vertexCount { get; private set; }
        public Bounds bounds { get; private set; }

        public Vector3[] vertices
        {
            get => positions;
            set { if (indexFormat == IndexFormat.UInt16 && value.Length > 65535) throw new ArgumentException("A mesh with 16-bit indices may not have more than 65535 vertices."); positions = value; vertexCount = value.Length; }
        }
        public int[] triangles
        {
            get => indices;
            set { if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= vertexCount)) throw new ArgumentException("Failed setting triangles: indices reference out of bounds vertices."); indices = value; }
        }

        public void RecalculateBounds() => bounds = positions.Length == 0 ? default : new Bounds { min = new Vector3(positions.Min(p => p.x), positions.Min(p => p.y), positions.Min(p => p.z)), max = new Vector3(positions.Max(p => p.x), positions.Max(p => p.y), positions.Max(p => p.z)) };

        // Freeing the CPU copy leaves the arrays empty; the vertex count stays known, as in Unity.
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) { positions = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; indices = new int[0]; } }
    }

    public struct Bounds { public Vector3 min, max; }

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
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() => $"({x}, {y}, {z}, {w})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
