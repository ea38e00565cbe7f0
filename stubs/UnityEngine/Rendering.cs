// Stand-in for Unity's rendering, particle, light and UI types. Nothing is drawn: each type holds the
// settings the mod gives it (materials, pixels, meshes, colours) so the host can show them, and a
// ParticleSystem counts the particles it was asked to emit.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Renderers, materials, textures, meshes and particle systems keep the values set on them and
    /// hand them back, copying arrays and property blocks as they pass in or out; nothing of them
    /// reaches a screen.
    /// </summary>
    public class Renderer : Component
    {
        private MaterialPropertyBlock _properties;

        public bool enabled { get; set; } = true;
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new Il2CppReferenceArray<Material>(new Material[0]);
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new Il2CppReferenceArray<Material>(new[] { value });
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _properties = properties?.Copy();

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_properties);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
    }

    public sealed class Shader : Object
    {
        /// <summary>Shaders a URP game build carries, with the properties each declares.</summary>
        private static readonly Dictionary<string, string[]> BuiltIn = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_Smoothness" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseMap", "_BaseColor" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Transparent"] = new[] { "_MainTex" },
            ["Hidden/Internal-Colored"] = new[] { "_Color", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull" }
        };

        internal string[] properties = new string[0];

        /// <summary>
        /// Only the names listed in BuiltIn are found, and HasProperty answers from the same list.
        /// Each call makes a new Shader. Unity finds any shader the build includes.
        /// </summary>
        public static Shader Find(string name)
            => BuiltIn.TryGetValue(name, out string[] declared) ? new Shader { name = name, properties = declared } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        /// <summary>
        /// color and mainTexture are kept apart from the values stored by SetColor and SetTexture.
        /// In Unity they read and write the shader's main colour and texture properties.
        /// </summary>
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => Array.IndexOf(shader.properties, name) >= 0;
        public void SetTexture(string name, Texture value) => _values[name] = value;
        public void SetColor(string name, Color value) => _values[name] = value;
        public void SetFloat(string name, float value) => _values[name] = value;
        public void SetInt(string name, int value) => _values[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color value) ? value : Color.clear;

        internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { _colors = new Dictionary<string, Color>(_colors) };
        internal void CopyFrom(MaterialPropertyBlock other) => _colors = new Dictionary<string, Color>(other?._colors ?? new Dictionary<string, Color>());
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// format and mipChain are ignored: only width times height colours are kept, with no mip
        /// levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = WhiteTexture();

        private static Texture2D WhiteTexture()
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            Array.Fill(texture._pixels, Color.white);
            return texture;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture.");
            _pixels = (Color[])colors.Clone();
        }

        public Color[] GetPixels() => (Color[])_pixels.Clone();
        /// <summary>
        /// Apply does nothing here. Unity uploads the pixels and, when makeNoLongerReadable is
        /// true, drops the readable copy, after which GetPixels fails; here GetPixels keeps
        /// working.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Mesh : Object
    {
        private readonly Dictionary<int, int[]> _submeshes = new Dictionary<int, int[]>();

        public Il2CppStructArray<Vector3> vertices { get; set; }
        public Il2CppStructArray<Vector2> uv { get; set; }
        public Il2CppStructArray<int> triangles { get => new Il2CppStructArray<int>(_submeshes.TryGetValue(0, out int[] t) ? t : new int[0]); set => _submeshes[0] = value.ToArray(); }
        public int subMeshCount { get; set; } = 1;

        public void SetTriangles(Il2CppStructArray<int> indices, int submesh)
        {
            if (submesh >= subMeshCount) throw new IndexOutOfRangeException("Mesh.SetTriangles: submesh index is out of bounds.");
            _submeshes[submesh] = indices.ToArray();
        }

        /// <summary>
        /// Both are empty, so no normals or bounds are computed or kept, unlike Unity.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public sealed class GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public sealed class GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public sealed class ParticleSystem : Component
    {
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();

        public bool isPlaying { get; private set; }
        /// <summary>Every particle the system was asked to emit since it was made.</summary>
        public int emittedCount { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        internal override void OnAttached() => gameObject.AddComponent<ParticleSystemRenderer>();

        /// <summary>
        /// Play only sets isPlaying and ignores withChildren. Neither rateOverTime nor passing time
        /// makes particles, so emittedCount grows only through Emit; in Unity a playing system
        /// emits by itself.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Emit(int count) => emittedCount += Math.Max(0, count);

        private T Get<T>(string key, T fallback) => _settings.TryGetValue(key, out object value) ? (T)value : fallback;
        private void Set(string key, object value) => _settings[key] = value;

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public bool loop { get => _system.Get("loop", true); set => _system.Set("loop", value); }
            public float duration { get => _system.Get("duration", 5f); set => _system.Set("duration", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => _system.Get("space", ParticleSystemSimulationSpace.Local); set => _system.Set("space", value); }
            public int maxParticles { get => _system.Get("max", 1000); set => _system.Set("max", value); }
            public MinMaxCurve startLifetime { get => _system.Get("lifetime", new MinMaxCurve(5f)); set => _system.Set("lifetime", value); }
            public MinMaxCurve startRotation { get => _system.Get("rotation", new MinMaxCurve(0f)); set => _system.Set("rotation", value); }
            public MinMaxCurve startSpeed { get => _system.Get("speed", new MinMaxCurve(5f)); set => _system.Set("speed", value); }
            public MinMaxCurve startSize { get => _system.Get("size", new MinMaxCurve(1f)); set => _system.Set("size", value); }
            public MinMaxGradient startColor { get => _system.Get("color", new MinMaxGradient(Color.white)); set => _system.Set("color", value); }
            public MinMaxCurve gravityModifier { get => _system.Get("gravity", new MinMaxCurve(0f)); set => _system.Set("gravity", value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) { _system = system; }
            public MinMaxCurve rateOverTime { get => _system.Get("rate", new MinMaxCurve(10f)); set => _system.Set("rate", value); }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _system;
            internal ShapeModule(ParticleSystem system) { _system = system; }
            public ParticleSystemShapeType shapeType { get => _system.Get("shape", ParticleSystemShapeType.Cone); set => _system.Set("shape", value); }
            public float angle { get => _system.Get("angle", 25f); set => _system.Set("angle", value); }
            public float radius { get => _system.Get("radius", 1f); set => _system.Set("radius", value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;
            internal ColorOverLifetimeModule(ParticleSystem system) { _system = system; }
            public bool enabled { get => _system.Get("colorEnabled", false); set => _system.Set("colorEnabled", value); }
            public MinMaxGradient color { get => _system.Get("colorOverLifetime", new MinMaxGradient(Color.white)); set => _system.Set("colorOverLifetime", value); }
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; }
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class RectTransform : Component
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LineAlignment { View, TransformZ }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public sealed class Text : Graphic
    {
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public string text { get; set; } = "";
    }

    /// <summary>Named in a using alias only.</summary>
    public sealed class Slider : Behaviour { }
}
