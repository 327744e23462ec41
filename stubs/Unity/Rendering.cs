// Stand-in for Unity's materials, shaders, textures, sprites, text meshes, lights, line/trail renderers and UnityEngine.Rendering: data holders, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point = 0 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect = 0 }
    public enum TextAlignment { Center = 1 }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        internal Shader() { }
        /// <summary>
        /// This always returns a new Shader, even for a name no shader has; Unity returns null when
        /// the shader is not found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }

    public class Material : Object
    {
        static readonly string[] standard = { "_Color", "_BaseColor", "_MainTex", "_BaseMap" };
        internal readonly Dictionary<string, object> props = new();
        internal readonly HashSet<string> keywords = new();
        internal readonly Shader shader;
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            props = new(source.props); keywords = new(source.keywords);
        }
        public int renderQueue { internal get; set; } = 2000;
        public Color color
        {
            get => props.TryGetValue("_BaseColor", out var c) || props.TryGetValue("_Color", out c) ? (Color)c : Color.white;
            set { SetColor("_BaseColor", value); SetColor("_Color", value); }
        }
        public Texture mainTexture
        {
            get => props.TryGetValue("_BaseMap", out var t) || props.TryGetValue("_MainTex", out t) ? (Texture)t : null;
            set { SetTexture("_BaseMap", value); SetTexture("_MainTex", value); }
        }
        public void SetColor(string name, Color value) => props[name] = value;
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetTexture(string name, Texture value) => props[name] = value;
        /// <summary>
        /// This answers from the set properties and a fixed list of names, not from the shader, so
        /// the four listed names count as present for any material, unlike Unity.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name) || Array.IndexOf(standard, name) >= 0;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Vector4> vectors = new();
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            vectors.Clear();
            foreach (var kv in other.vectors) vectors[kv.Key] = kv.Value;
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        internal Color[] pixels;
        internal Texture2D() : this(4, 4) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4); Array.Fill(white.pixels, Color.white); }
                return white;
            }
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        /// <summary>
        /// Empty body: pixels live only in the array, so there is nothing to upload, unlike Unity,
        /// which sends the changes to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Sprite() { }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public sealed class SpriteRenderer : Renderer { public Sprite sprite { get; set; } }

    public sealed class Font : Object
    {
        Material mat;
        internal Font() { }
        public Material material => mat ? mat : mat = new Material(Shader.Find("GUI/Text Shader"));
    }

    [RequireComponent(typeof(MeshRenderer))] public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
    }

    public sealed class LineRenderer : Renderer
    {
        internal Vector3[] positions = new Vector3[2];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = .1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public struct ScriptableRenderContext { }
#pragma warning disable CS0067
    public static class RenderPipelineManager
    {
        /// <summary>
        /// Neither event is ever raised in this stub; Unity raises them around each camera's
        /// rendering in a scriptable render pipeline.
        /// </summary>
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
    }
#pragma warning restore CS0067
}
