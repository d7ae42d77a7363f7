// Stand-in for the Unity engine and its Addressables: a plain host, with the members that are
// called here. Nothing is rendered.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Unity also treats a destroyed object as false; this stub only checks for null.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        // As in the engine, a new component's Awake runs at once.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Unlike Unity, an earlier parent keeps this child and no parent link is set; the
        /// transform is only added to the new parent's list.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);

        /// <summary>
        /// Only direct children with the exact name match; Unity also follows paths separated by
        /// slashes.
        /// </summary>
        public Transform Find(string name) => children.Find(c => c.name == name);
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object { }

    public class Renderer : Component { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones;
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;

        /// <summary>
        /// Topology and submesh are ignored and the indices become the triangles; Unity keeps
        /// indices per submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => triangles = indices;

        // Tangents and bounds serve only the renderer, which the stand-in lacks.
        public void RecalculateTangents() { }

        public void RecalculateBounds() { }
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// Once the array exists, copies share it, so a write through a copy shows in the original,
        /// unlike Unity's by-value matrix.
        /// </summary>
        float[] m;

        public float this[int row, int column]
        {
            get => m == null ? 0f : m[row * 4 + column];
            set => (m ??= new float[16])[row * 4 + column] = value;
        }

        public static Matrix4x4 identity => new Matrix4x4 { m = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } };
    }

    // Nothing here reads a coordinate back, so vectors keep none.
    public struct Vector2
    {
        public Vector2(float x, float y) { }
    }

    public struct Vector3
    {
        public Vector3(float x, float y, float z) { }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    /// <summary>
    /// Unity's sprite texture cannot be set and sprites come from Sprite.Create; here a sprite is a
    /// plain object.
    /// </summary>
    public class Sprite : Object
    {
        public Texture2D texture;
    }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum MeshTopology { Triangles }

    public class Texture2D : Object
    {
        Color32[] pixels;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => (this.width, this.height) = (width, height);

        public void SetPixels32(Color32[] colors) => pixels = colors;

        public Color32[] GetPixels32() => pixels;

        /// <summary>
        /// Only readability is recorded; updateMipmaps is ignored and nothing is uploaded.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => isReadable = !makeNoLongerReadable;
    }

    public static class ImageConversion
    {
        // Only the PNG header is read: the stand-in keeps an image's size, not its pixels.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || BinaryPrimitives.ReadUInt64BigEndian(data) != 0x89504E470D0A1A0A) return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material() { }

        public Material(Material source)
        {
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public void SetTexture(string property, Texture2D value) => properties[property] = value;

        public void SetColor(string property, Color value) => properties[property] = value;

        public void SetFloat(string property, float value) => properties[property] = value;

        public Texture2D GetTexture(string property) => properties.TryGetValue(property, out var value) ? value as Texture2D : null;

        public float GetFloat(string property) => properties.TryGetValue(property, out var value) ? (float)value : 0f;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static readonly Dictionary<string, Object> catalog = new Dictionary<string, Object>();

        // A key with no asset yields null, as a failed load does in the game.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object
        {
            catalog.TryGetValue(key, out var asset);
            return new AsyncOperationHandle<T>(asset as T);
        }
    }

    public struct AsyncOperationHandle<T>
    {
        readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }

    public class AssetReferenceT<T> where T : Object { }
}
