// Stand-in for the Unity engine's rendering types: renderers, materials, sprites, textures and
// particle systems keep the state the plugins set and read; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// This returns the shared material itself and creates one only when there is none, so a
        /// write through it reaches every renderer that shares it, unlike Unity, which on first
        /// read swaps in a copy for this renderer alone.
        /// </summary>
        public Material material { get => sharedMaterial ?? (sharedMaterial = new Material((Shader)null)); set => sharedMaterial = value; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(_block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { _block = new MaterialPropertyBlock(); _block.CopyFrom(properties); }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public class Shader : Object
    {
        // Any shader name resolves: the stand-in draws nothing, so every shader is as good as another.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) : this(source.shader) { foreach (var p in source._colors) _colors[p.Key] = p.Value; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 3000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// The three colour names always count as present here, whatever the shader, while in Unity
        /// the shader's own properties decide.
        /// </summary>
        public bool HasProperty(string name) => name == "_Color" || name == "_BaseColor" || name == "_TintColor" || _colors.ContainsKey(name);
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : Color.white;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public bool isEmpty => _colors.Count == 0;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            if (other != null) foreach (var p in other._colors) _colors[p.Key] = p.Value;
        }
    }

    public struct SortingLayer
    {
        static readonly string[] _names = { "Default", "Far BG 2", "Far BG 1", "Mid BG", "Immediate BG", "Actors", "Player", "Tiles", "MID Dressing", "Immediate FG", "Far FG", "Vignette", "Over", "HUD", "Foreground" };

        public int id { get; private set; }
        public string name => _names[id];
        public int value => id;

        public static SortingLayer[] layers
        {
            get
            {
                var all = new SortingLayer[_names.Length];
                for (int i = 0; i < all.Length; i++) all[i] = new SortingLayer { id = i };
                return all;
            }
        }

        public static int NameToID(string name) => Math.Max(0, Array.IndexOf(_names, name));
        public static string IDToName(int id) => id >= 0 && id < _names.Length ? _names[id] : "";
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mipChain arguments are ignored here, and pixels are held as Color32
            // whatever format is asked for.
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        // Reads the size from a PNG header; the pixels are not decoded.
        public bool LoadImage(byte[] data)
        {
            // JPEG data, which Unity's LoadImage also accepts, returns false here.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = BigEndian(data, 16);
            height = BigEndian(data, 20);
            _pixels = new Color32[width * height];
            return true;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept: rect, pivot and pixelsPerUnit are ignored here, so the sprite
        /// carries none of the size or pivot data Unity gives it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture };
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystem : Component
    {
        // The modules are handles onto the system, so a copy written through changes the system.
        MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        MinMaxCurve _startLifetime = new MinMaxCurve(5f);
        float _duration = 5f;
        bool _emission = true;
        bool _playing = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying => _playing && gameObject.activeInHierarchy;

        public void Play(bool withChildren) => ForEach(withChildren, p => p._playing = true);
        /// <summary>
        /// The stopBehavior argument is ignored, so stopping here never clears particles, while
        /// Unity clears them for StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => ForEach(withChildren, p => p._playing = false);

        void ForEach(bool withChildren, Action<ParticleSystem> act)
        {
            if (!withChildren) { act(this); return; }
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) act(p);
        }

        public struct MainModule
        {
            readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public float duration { get => _ps._duration; set => _ps._duration = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._emission; set => _ps._emission = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This is always null in this stub, while Unity returns the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => null;
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object { }
}
