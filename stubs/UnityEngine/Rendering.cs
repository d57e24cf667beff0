// Stand-in for Unity's rendering types (Shader, Material, Mesh, renderers, Light, textures, Graphics, Sprite): plain data, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> registry = new Dictionary<string, Shader>();
        readonly HashSet<string> properties;

        // Not Unity API: the host declares the shaders that exist and the properties each one has.
        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            properties = new HashSet<string>(propertyNames ?? new string[0]);
            registry[name] = this;
        }

        public static Shader Find(string name) => registry.TryGetValue(name, out Shader s) && s != null ? s : null;

        internal bool Declares(string property) => properties.Contains(property);
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        List<string> keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            keywords = new List<string>(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public bool HasProperty(string name) => shader != null && shader.Declares(name);

        public void SetColor(string name, Color value) => colors[name] = value;

        // Unset colours read black, except the main colour, which shaders default to white.
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : name == "_Color" ? Color.white : Color.black;

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword))
            {
                keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public string[] shaderKeywords
        {
            get { return keywords.ToArray(); }
            set { keywords = new List<string>(value ?? new string[0]); }
        }

        internal override Object CloneInternal() => new Material(this);
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        // Settable so the host can model meshes imported without Read/Write.
        public bool isReadable { get; set; } = true;

        public Bounds bounds { get; set; }

        void CheckReadable(string what)
        {
            if (!isReadable)
            {
                throw new UnityException("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            }
        }

        public Vector3[] vertices
        {
            get
            {
                CheckReadable("vertices");
                return (Vector3[])verts.Clone();
            }
            set
            {
                verts = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get
            {
                CheckReadable("triangles");
                var all = new List<int>();
                subMeshes.ForEach(all.AddRange);
                return all.ToArray();
            }
            set
            {
                if (Valid(value))
                {
                    subMeshes = new List<int[]> { (int[])value.Clone() };
                }
            }
        }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
                if (subMeshes.Count > value)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                }
            }
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (Valid(triangles))
            {
                subMeshes[submesh] = (int[])triangles.Clone();
            }
        }

        // Unity refuses (with an error) triangle lists that are ragged or point past the vertices.
        bool Valid(int[] triangles)
        {
            bool ok = triangles != null && triangles.Length % 3 == 0 && Array.TrueForAll(triangles, i => i >= 0 && i < verts.Length);
            if (!ok)
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            }
            return ok;
        }

        public int[] GetTriangles(int submesh)
        {
            CheckReadable("triangles");
            return (int[])subMeshes[submesh].Clone();
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in verts)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        internal override Object CloneInternal()
        {
            var copy = new Mesh { name = name, isReadable = isReadable, bounds = bounds };
            copy.verts = (Vector3[])verts.Clone();
            copy.subMeshes = subMeshes.ConvertAll(s => (int[])s.Clone());
            return copy;
        }
    }

    public class Renderer : Component
    {
        [SerializeField]
        Material[] m_Materials = new Material[0];
        // Materials this renderer instanced (or was handed through material/materials); other slots are shared.
        readonly List<Material> owned = new List<Material>();

        [field: SerializeField]
        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public Material material
        {
            get
            {
                if (m_Materials.Length == 0)
                {
                    return null;
                }
                m_Materials[0] = Own(m_Materials[0]);
                return m_Materials[0];
            }
            set
            {
                sharedMaterial = value;
                owned.Add(value);
            }
        }

        // Like Unity: the first read swaps shared materials for per-renderer copies; each read returns a new array.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                {
                    m_Materials[i] = Own(m_Materials[i]);
                }
                return (Material[])m_Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                owned.AddRange(m_Materials);
            }
        }

        Material Own(Material shared)
        {
            if (shared == null || owned.Contains(shared))
            {
                return shared;
            }
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            owned.Add(copy);
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField]
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        Mesh ownedMesh;

        [field: SerializeField]
        public Mesh sharedMesh { get; set; }

        // Like Unity, reading mesh gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !ReferenceEquals(sharedMesh, ownedMesh))
                {
                    var copy = (Mesh)sharedMesh.CloneInternal();
                    copy.name = sharedMesh.name + " Instance";
                    sharedMesh = ownedMesh = copy;
                }
                return sharedMesh;
            }
            set { sharedMesh = ownedMesh = value; }
        }
    }

    public class Light : Behaviour
    {
        [field: SerializeField]
        public LightType type { get; set; } = LightType.Point;

        [field: SerializeField]
        public Color color { get; set; } = Color.white;

        [field: SerializeField]
        public float range { get; set; } = 10f;

        [field: SerializeField]
        public float intensity { get; set; } = 1f;

        [field: SerializeField]
        public LightShadows shadows { get; set; }
    }

    public class Collider : Component
    {
        [field: SerializeField]
        public bool enabled { get; set; } = true;

        [field: SerializeField]
        public bool isTrigger { get; set; }

        [field: SerializeField]
        public Bounds bounds { get; set; }
    }

    public class Rigidbody : Component
    {
        [field: SerializeField]
        public Vector3 velocity { get; set; }
    }

    // Pixels are stored row by row from the bottom, as Unity's GetPixels returns them.
    public class Texture : Object
    {
        internal int w;
        internal int h;
        internal Color[] pixels = new Color[0];

        public virtual int width => w;

        public virtual int height => h;

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color[width * height];
        }

        internal override Object CloneInternal()
        {
            var copy = (Texture)ShallowCopy();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
            {
                throw new UnityException("SetPixels called with invalid number of pixels in the array");
            }
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0)
            {
                return Color.clear;
            }
            return pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h)
            {
                pixels[y * w + x] = color;
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        public bool Reinitialize(int width, int height)
        {
            Resize(width, height);
            return true;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null)
            {
                Debug.LogError("ReadPixels called with no active RenderTexture");
                return;
            }
            int sx0 = (int)source.x, sy0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = sx0 + x, sy = sy0 + y, dx = destX + x, dy = destY + y;
                    if (sx >= 0 && sy >= 0 && sx < src.w && sy < src.h && dx >= 0 && dy >= 0 && dx < w && dy < h)
                    {
                        pixels[dy * w + dx] = src.pixels[sy * src.w + sx];
                    }
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.format = format;
            Resize(width, height);
        }

        public RenderTextureFormat format { get; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
            => new RenderTexture(width, height, depthBuffer, format);

        // Nothing is pooled, so there is nothing to give back.
        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        // Copies pixels, scaling nearest-neighbour when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null)
            {
                return;
            }
            for (int y = 0; y < dest.h; y++)
            {
                for (int x = 0; x < dest.w; x++)
                {
                    bool empty = source.w == 0 || source.h == 0;
                    dest.pixels[y * dest.w + x] = empty ? Color.clear : source.pixels[y * source.h / dest.h * source.w + x * source.w / dest.w];
                }
            }
        }
    }

    public class Sprite : Object
    {
        Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Rect textureRect => rect;

        public float pixelsPerUnit { get; private set; }

        // In pixels, as Unity reports it; Create takes it normalised.
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
    }
}
