// Stand-in of the Unity engine: assets (sprites, materials, textures) holding their data; nothing is drawn.
namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public partial class Sprite : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, where Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; color = source?.color ?? Color.white; mainTexture = source?.mainTexture; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        readonly System.Collections.Generic.Dictionary<string, object> m_properties = new System.Collections.Generic.Dictionary<string, object>();
        static readonly string[] s_standard = { "_MainTex", "_Color", "_BumpMap", "_MetallicGlossMap", "_EmissionMap" };

        public bool HasProperty(string name) => System.Array.IndexOf(s_standard, name) >= 0;
        /// <summary>
        /// SetTexture and SetColor only fill a private table. Unlike Unity, "_MainTex" and "_Color"
        /// here never touch mainTexture or color, and HasProperty answers from a fixed list, not
        /// from the shader.
        /// </summary>
        public void SetTexture(string name, Texture value) => m_properties[name] = value;
        public void SetColor(string name, Color value) => m_properties[name] = value;
        public Texture GetTexture(string name) => m_properties.TryGetValue(name, out object v) ? v as Texture : null;
    }

    public class Font : Object { }
}

namespace UnityEngine
{
    public static class ColorUtility
    {
        static string Hex(float f) => Mathf.RoundToInt(Mathf.Clamp01(f) * 255f).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);
        public static string ToHtmlStringRGBA(Color c) => ToHtmlStringRGB(c) + Hex(c.a);
    }
}
