// Stand-in for the Unity engine's rendering types. Nothing is drawn: renderers, meshes, materials,
// shaders and textures keep what they are given so that the example and tests can read it back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];

        public void SetVertices(List<Vector3> points) => vertices = points.ToArray();
        public void SetNormals(List<Vector3> directions) => normals = directions.ToArray();
        /// <summary>
        /// The channel is ignored: every call overwrites uv, whereas Unity writes the UV set of
        /// that channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> coordinates) => uv = coordinates.ToArray();
        /// <summary>
        /// The submesh is ignored and the whole index list is replaced, whereas Unity sets the
        /// triangles of that submesh only.
        /// </summary>
        public void SetTriangles(List<int> indices, int submesh) => triangles = indices.ToArray();

        // Bounds and tangents only serve drawing, which the stand-in does not do.
        public void RecalculateBounds()
        {
        }

        public void RecalculateTangents()
        {
        }
    }

    public class Shader : Object
    {
        public Shader(string name)
        {
            this.name = name;
        }

        /// <summary>The game renders with HDRP, so its Lit shader is the one shader found by name.</summary>
        public static Shader Find(string name) => name == "HDRP/Lit" ? new Shader(name) : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            floats = new Dictionary<string, float>(source.floats);
        }

        public void SetColor(string property, Color color) => colors[property] = color;
        public void SetTexture(string property, Texture texture) => textures[property] = texture;
        public void SetFloat(string property, float value) => floats[property] = value;
        public Texture GetTexture(string property) => textures.GetValueOrDefault(property);
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public TextureFormat format { get; }
        public int mipmapCount { get; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            mipmapCount = mipChain ? (int)System.Math.Log2(System.Math.Max(width, height)) + 1 : 1;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Any array length is kept here. Unity rejects an array whose length is not width times
        /// height.
        /// </summary>
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // Uploading to the graphics card is the engine's part; the pixels are already kept.
        public void Apply(bool updateMipmaps)
        {
        }
    }
}
