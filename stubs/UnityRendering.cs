// Stand-in for UnityEngine's rendering types (no renderer here): meshes keep their data,
// materials their properties, textures read a PNG's size from its header.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        // The host sets the device its frames draw with; Null is a headless server.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Null;
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 = 4 }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;

        public int vertexCount { get { return _vertices.Length; } }
        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])_normals.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])_uv.Clone(); } set { _uv = (Vector2[])value.Clone(); } }
        public int[] triangles { get { return (int[])_triangles.Clone(); } }

        public void SetVertices(List<Vector3> v) { _vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { _normals = n.ToArray(); }
        public void SetUVs(int channel, List<Vector2> u) { _uv = u.ToArray(); }

        public void SetTriangles(List<int> t, int submesh)
        {
            foreach (int i in t) if (i < 0 || i >= _vertices.Length) throw new ArgumentException("Triangle index out of range");
            _triangles = t.ToArray();
        }

        public void RecalculateBounds()
        {
            bounds = new Bounds(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 p in _vertices) bounds.Encapsulate(p);
        }

        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        internal readonly string[] Properties = { "_MainTex", "_Color", "_BumpMap" };
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        private readonly HashSet<string> _properties;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; }
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset = Vector2.zero;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            _properties = new HashSet<string>(shader.Properties);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new HashSet<string>(source._properties);
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
        }

        public Texture2D mainTexture
        {
            get { object t; return _values.TryGetValue("_MainTex", out t) ? (Texture2D)t : null; }
            set { _values["_MainTex"] = value; }
        }

        public bool HasProperty(string property) { return _properties.Contains(property); }
        public void SetColor(string property, Color c) { _values[property] = c; }
        public void SetTexture(string property, Texture2D t) { _values[property] = t; }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
    }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        // Takes the size from the PNG header (no pixels are decoded, nothing draws them here).
        public bool LoadImage(byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < sig.Length; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return width > 0 && height > 0;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }

        internal override Component CopyComponent()
        {
            Renderer copy = (Renderer)base.CopyComponent();
            copy.sharedMaterials = (Material[])sharedMaterials.Clone();
            return copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class LODGroup : Component { }
}
