// Stand-in for the Unity engine's rendering types (renderers, materials, shaders, sprites,
// textures, meshes, lights, cameras, particles, gradients, curves): value holders; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Materials and property blocks keep floats, colors and textures in dictionaries keyed by ids.
    /// PropertyToID hands out those ids in first-asked order, starting at 1. A renderer copies
    /// blocks in and out per material index, with -1 standing for the whole renderer. Gradients,
    /// curves, meshes and particle systems only hold and work out values, and nothing is drawn.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        public static int PropertyToID(string name) { if (!_ids.TryGetValue(name, out var id)) _ids[name] = id = _ids.Count + 1; return id; }
    }

    public class Material : Object
    {
        [SerializeField] private Color _color = Color.white;
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        public Material() { }
        /// <summary>
        /// Only the name, color and shader are copied here, unlike Unity, which copies every
        /// property of the source, so floats and textures set on the source are lost.
        /// </summary>
        public Material(Material source) { if (source != null) { name = source.name; _color = source._color; shader = source.shader; } }
        public Shader shader { get; set; }
        public Color color { get => _color; set => _color = value; }
        /// <summary>
        /// This is always true here, unlike Unity, which checks whether the shader has the
        /// property.
        /// </summary>
        public bool HasProperty(int id) => true;
        public bool HasProperty(string name) => true;
        public void SetFloat(int id, float v) => _floats[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int id, Color c) => _colors[id] = c;
        public void SetTexture(int id, Texture t) => _textures[id] = t;
        public Texture GetTexture(int id) => _textures.TryGetValue(id, out var t) ? t : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        public void Clear() { _floats.Clear(); _colors.Clear(); _textures.Clear(); }
        public bool HasFloat(int id) => _floats.ContainsKey(id);
        public bool HasColor(int id) => _colors.ContainsKey(id);
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public void SetTexture(int id, Texture t) => _textures[id] = t;
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public void SetFloat(int id, float v) => _floats[id] = v;
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetColor(int id, Color c) => _colors[id] = c;
        public Color GetColor(int id) => _colors.TryGetValue(id, out var c) ? c : Color.white;
        public bool isEmpty => _floats.Count == 0 && _colors.Count == 0;
        internal void CopyTo(MaterialPropertyBlock o)
        {
            o.Clear();
            foreach (var p in _floats) o._floats[p.Key] = p.Value;
            foreach (var p in _colors) o._colors[p.Key] = p.Value;
            foreach (var p in _textures) o._textures[p.Key] = p.Value;
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool _enabled = true;
        [SerializeField] private Material[] _materials = { new Material() };
        private readonly Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();
        [field: SerializeField] public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        [field: SerializeField] public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value; }
        /// <summary>
        /// This gives the shared material itself, unlike Unity, which makes a per-renderer copy on
        /// first access, so changes here reach every renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// The bounds are centred on the position and sized by the lossy scale, unlike Unity, which
        /// uses the world bounds of what is drawn.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            if (_blocks.TryGetValue(materialIndex, out var stored)) stored.CopyTo(block); else block.Clear();
        }
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            if (block == null) { _blocks.Remove(materialIndex); return; }
            if (!_blocks.TryGetValue(materialIndex, out var stored)) _blocks[materialIndex] = stored = new MaterialPropertyBlock();
            block.CopyTo(stored);
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Texture : Object { public int width { get; set; } = 1; public int height { get; set; } = 1; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        /// <summary>
        /// Each read makes a new texture here, unlike Unity, which returns the same built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture => new Texture2D(1, 1);
    }
    public class Sprite : Object
    {
        public Texture2D texture { get; set; } = new Texture2D(1, 1);
        /// <summary>
        /// The rect, pivot and pixels per unit are ignored here, unlike Unity, which uses them to
        /// cut and place the sprite.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = t };
    }
    public class MeshFilter : Component { [field: SerializeField] public Mesh sharedMesh { get; set; } }
    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// This does nothing here, unlike Unity, which uploads the mesh to the graphics device.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Light : Behaviour
    {
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }


    [Serializable]
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    [Serializable]
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public Color Evaluate(float t)
        {
            Color c = Color.white; float a = 1;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                if (i == colorKeys.Length - 1 || t <= colorKeys[i].time) { c = i == 0 || t >= colorKeys[i].time ? colorKeys[i].color : Color.Lerp(colorKeys[i - 1].color, colorKeys[i].color, Mathf.InverseLerp(colorKeys[i - 1].time, colorKeys[i].time, t)); break; }
            }
            for (int i = 0; i < alphaKeys.Length; i++)
            {
                if (i == alphaKeys.Length - 1 || t <= alphaKeys[i].time) { a = i == 0 || t >= alphaKeys[i].time ? alphaKeys[i].alpha : Mathf.Lerp(alphaKeys[i - 1].alpha, alphaKeys[i].alpha, Mathf.InverseLerp(alphaKeys[i - 1].time, alphaKeys[i].time, t)); break; }
            }
            c.a = a;
            return c;
        }
    }

    [Serializable]
    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys = new Keyframe[0];
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1)) { _smooth = true };
        [SerializeField] private bool _smooth;
        public int length => keys.Length;
        public Keyframe this[int i] => keys[i];
        /// <summary>
        /// Between keys this uses linear interpolation, or smoothstep for EaseInOut curves, unlike
        /// Unity, which follows each key's tangents.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                {
                    float u = Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t);
                    return _smooth ? Mathf.SmoothStep(keys[i - 1].value, keys[i].value, u) : Mathf.Lerp(keys[i - 1].value, keys[i].value, u);
                }
            return keys[keys.Length - 1].value;
        }
    }

    public class ParticleSystem : Component
    {
        [SerializeField] private bool _playing;
        public bool isPlaying => _playing;
        public MainModule main => new MainModule(this);
        public void Play() => Play(true);
        public void Play(bool withChildren) { _playing = true; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) p._playing = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting) { _playing = false; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) p._playing = false; }
        public void Clear() => Clear(true);
        /// <summary>
        /// This does nothing here, unlike Unity, which removes the particles already emitted.
        /// </summary>
        public void Clear(bool withChildren) { }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color c) { color = c; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
        }
        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public ParticleSystemScalingMode scalingMode { get => _ps._scaling; set => _ps._scaling = value; }
        }
        private MinMaxGradient _startColor = Color.white;
        private bool _loop, _playOnAwake = true;
        private ParticleSystemScalingMode _scaling;
    }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}
