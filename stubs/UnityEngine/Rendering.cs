// Stand-in for the Unity engine: textures, sprites, materials, renderers, lights and canvases. Nothing is drawn;
// what a caller sets is kept.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        Color32[] m_pixels;
        /// <summary>
        /// Format and mipChain are ignored here, while Unity creates the texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public void SetPixels32(Color32[] colors) => m_pixels = (Color32[])colors.Clone();
        /// <summary>
        /// Apply does nothing here; Unity uploads the changed pixels to the graphics card.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept, while Unity's sprite also keeps the rect, pivot and
        /// pixelsPerUnit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public void SetFloat(string name, float value) => m_floats[name] = value;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        bool m_instanced;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set { m_materials = (Material[])value.Clone(); m_instanced = false; }
        }

        // The first read makes this renderer's own copies and keeps them as its materials.
        public Material[] materials
        {
            get
            {
                if (!m_instanced) m_materials = m_materials.Select(m => new Material(m)).ToArray();
                m_instanced = true;
                return (Material[])m_materials.Clone();
            }
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // The outermost canvas this one sits under, or itself.
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.m_parent; !(t is null); t = t.m_parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }
}
