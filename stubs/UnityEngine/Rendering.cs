// Stand-in for Unity's rendering types (Shader, Material, Mesh, renderers, Light, textures, Graphics, Sprite): plain data, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    // Only here so that `using UnityEngine.Rendering;` finds the namespace.
    public enum ShadowCastingMode { }
}

namespace UnityEngine
{
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> registry = new Dictionary<string, Shader>();
        readonly HashSet<string> properties;

        // Not Unity API: the host declares the shaders that exist and the properties each one has.
        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            properties = new HashSet<string>(propertyNames);
            registry[name] = this;
        }

        public static Shader Find(string name) => registry.GetValueOrDefault(name);

        internal bool Declares(string property) => properties.Contains(property);
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly List<string> keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new List<string>(source.keywords);
        }

        public Shader shader { get; }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public bool HasProperty(string name) => shader.Declares(name);

        public void SetColor(string name, Color value) => colors[name] = value;

        // Unset colours read black, except the main colour, which shaders default to white.
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : name == "_Color" ? Color.white : Color.black;

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword))
            {
                keywords.Add(keyword);
            }
        }

        public string[] shaderKeywords => keywords.ToArray();
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        // Settable so the host can model meshes imported without Read/Write.
        public bool isReadable { get; set; } = true;

        public Bounds bounds { get; private set; }

        /// <summary>
        /// Readable whatever isReadable says: Unity refuses vertex access on a mesh that isn't
        /// readable and gives an empty array, but this stub never checks the flag.
        /// </summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { verts = (Vector3[])value.Clone(); }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                subMeshes.ForEach(all.AddRange);
                return all.ToArray();
            }
            // Unlike Unity, setting triangles doesn't recalculate bounds here; RecalculateBounds
            // must be called for bounds to follow.
            set { subMeshes = new List<int[]> { (int[])value.Clone() }; }
        }

        // Only ever raised, to split a one-submesh copy.
        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count < value)
                {
                    subMeshes.Add(new int[0]);
                }
            }
        }

        /// <summary>
        /// Bounds are left untouched here too, whereas Unity's SetTriangles recalculates them by
        /// default.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => subMeshes[submesh] = triangles.ToArray();

        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in verts)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        // Instantiate of a mesh: a copy with arrays of its own.
        internal Mesh CloneInternal()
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
        // Materials this renderer instanced (or was handed through materials); other slots are shared.
        readonly List<Material> owned = new List<Material>();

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
            set { m_Materials = (Material[])value.Clone(); }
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
            if (owned.Contains(shared))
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

    public class MeshFilter : Component
    {
        [field: SerializeField]
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Every property starts at zero or black here, whereas a Light added in Unity starts white
    /// with intensity 1 and range 10.
    /// </summary>
    public class Light : Component
    {
        public LightType type { get; set; }

        public Color color { get; set; }

        public float range { get; set; }

        public float intensity { get; set; }

        public LightShadows shadows { get; set; }
    }

    public class Collider : Component
    {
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

        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            Resize(width, height);
        }

        /// <summary>
        /// Format and mip chain are ignored: every texture holds a single level of float Color
        /// values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height)
        {
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        /// <summary>
        /// Copies exactly as many colours as the texture holds, ignoring extra ones and throwing if
        /// the array is shorter; Unity rejects an array whose length isn't width times height.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);

        /// <summary>
        /// Does nothing here, as pixels are never uploaded; in Unity, Apply sends pixel changes to
        /// the GPU.
        /// </summary>
        public void Apply()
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
            int sx0 = (int)source.x, sy0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    pixels[(destY + y) * w + destX + x] = src.pixels[(sy0 + y) * src.w + sx0 + x];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture(int width, int height)
        {
            Resize(width, height);
        }

        /// <summary>
        /// Depth, format and read/write mode are ignored and each call makes a new texture, where
        /// Unity hands out pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height);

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
            for (int y = 0; y < dest.h; y++)
            {
                for (int x = 0; x < dest.w; x++)
                {
                    dest.pixels[y * dest.w + x] = source.pixels[y * source.h / dest.h * source.w + x * source.w / dest.w];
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

        /// <summary>
        /// The pivot argument is dropped here, while a Unity Sprite keeps it and reports it through
        /// its pivot property.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pixelsPerUnit = pixelsPerUnit,
        };
    }
}
