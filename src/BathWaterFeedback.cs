/*
 * Plays a one-shot bath splash. Each play first stops and clears any earlier run, restarts the
 * particle system with looping off, then animates three or four flat rings. Each ring grows from a
 * start scale to its final elliptical radius while it fades, and each starts a little later than
 * the one before. The rings are built once, on first need, as hidden children of the surface
 * origin, and they share one runtime mesh, one material and one MaterialPropertyBlock. Update
 * advances time only while playing, and RefreshRings ends playback once every ring has expired. A
 * director stop, OnDisable or StopAndClear hides the rings and clears the particles. OnDestroy
 * destroys the ring objects and the mesh.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Rendering;

// Visual feedback for Dovakan's bath. The particle component owns motion; this component expands and
// fades three transparent horizontal rings on a fixed water-surface Transform. Rendering avoids a
// per-frame Renderer.material instance.
[DisallowMultipleComponent]
public sealed class BathWaterFeedback : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private ParticleSystem splash;

    [Tooltip("Center of the water disturbance. Rings lie on this transform's local XZ plane.")]
    [SerializeField] private Transform surfaceOrigin;

    [Tooltip("Transparent water material, shared by all rings without modifying the asset.")]
    [SerializeField] private Material rippleMaterial;

    /// <summary>
    /// OnEnable subscribes to this director and caches it, so assigning a different director only
    /// takes effect after the component is re-enabled.
    /// </summary>
    [Tooltip("Optional cutscene director. Stopping it also clears this effect.")]
    [SerializeField] private PlayableDirector director;

    [Header("Water rings")]
    [SerializeField, Range(3, 4)] private int rippleCount = 4;

    [Tooltip("Final ellipse radii in the surface origin's local X and Z units.")]
    [SerializeField] private Vector2 rippleRadius = new Vector2(0.31f, 0.6f);
    [SerializeField, Min(0.05f)] private float rippleDuration = 1.05f;
    /// <summary>
    /// Ring i starts i × stagger seconds after play. With the defaults, ring 3 starts at 0.33 s, so
    /// the whole effect ends at 0.33 + 1.05 = 1.38 s.
    /// </summary>
    [SerializeField, Min(0f)] private float rippleStagger = 0.11f;
    /// <summary>
    /// This is the fraction of the final radius at which each ring starts.
    /// </summary>
    [SerializeField, Range(0.01f, 1f)] private float rippleStartScale = 0.24f;

    [Tooltip("Ring thickness as a fraction of its radius.")]
    [SerializeField, Range(0.005f, 0.15f)] private float rippleThickness = 0.025f;
    [SerializeField, Min(0f)] private float surfaceOffset = 0.008f;
    /// <summary>
    /// The alpha here is the peak; RefreshRings multiplies it by a fade envelope.
    /// </summary>
    [SerializeField] private Color rippleColor = new Color(0.76f, 0.87f, 0.86f, 0.56f);

    /// <summary>
    /// 48 segments give 96 vertices and 288 triangle indices.
    /// </summary>
    private const int RingSegments = 48;
    /// <summary>
    /// Both naming pairs are written into the block, so the colour and the white texture reach
    /// whichever name the material's shader declares.
    /// </summary>
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

    private Mesh _ringMesh;
    private MeshRenderer[] _rings;
    private Transform[] _ringTransforms;
    private MaterialPropertyBlock _properties;
    /// <summary>
    /// This holds the director that was actually subscribed, so OnDisable unsubscribes that same
    /// instance even if the serialized field has changed since.
    /// </summary>
    private PlayableDirector _subscribedDirector;
    /// <summary>
    /// Seconds since the last PlaySplash; ring ages are derived from it.
    /// </summary>
    private float _elapsed;
    private bool _playing;

    private void Awake()
    {
        // Building the rings in Awake keeps the first PlaySplash from allocating, and StopAndClear
        // makes sure no particles or rings show at start.
        if (!Application.isPlaying) return;
        EnsureRings();
        StopAndClear();
    }

    private void OnEnable()
    {
        if (!Application.isPlaying || director == null) return;
        _subscribedDirector = director;
        _subscribedDirector.stopped += OnDirectorStopped;
    }

    // Splash and rings are bounded by duration plus the final stagger.
    public void PlaySplash()
    {
        // Inactive components ignore the request. EnsureRings is a no-op once the rings exist, and
        // StopAndClear resets elapsed so a replay restarts from ring 0.
        if (!Application.isPlaying || !isActiveAndEnabled) return;
        EnsureRings();
        StopAndClear();

        if (splash != null)
        {
            var main = splash.main;
            // With looping forced off, the splash ends on its own; Play(true) also starts child
            // systems.
            main.loop = false;
            splash.Play(true);
        }

        // Without a material no rings are ever built, so only the particles play.
        _playing = _rings != null;
        // This applies the age-0 state in the same frame: ring 0 is enabled at start scale but has
        // alpha 0, because the fade-in factor is 0.
        if (_playing) RefreshRings();
    }

    public void StopAndClear()
    {
        if (!Application.isPlaying) return;
        _playing = false;
        _elapsed = 0f;
        // StopEmittingAndClear removes live particles at once, in child systems too.
        if (splash != null) splash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (_rings == null) return;

        for (int i = 0; i < _rings.Length; i++)
        {
            if (_rings[i] != null) _rings[i].enabled = false;
        }
    }

    private void Update()
    {
        if (!_playing) return;
        _elapsed += Time.deltaTime;
        RefreshRings();
    }

    // Ease-out expansion and alpha decay keep the motion readable at gameplay distance.
    private void RefreshRings()
    {
        // These floors match the inspector minimums in case the values were set from code.
        float duration = Mathf.Max(0.05f, rippleDuration);
        float stagger = Mathf.Max(0f, rippleStagger);
        bool anyVisible = false;
        for (int i = 0; i < _rings.Length; i++)
        {
            // Example with elapsed 0.2 and stagger 0.11: the ages are 0.2, 0.09, −0.02 and −0.13,
            // so only rings 0 and 1 are visible.
            float age = _elapsed - i * stagger;
            bool visible = age >= 0f && age < duration;
            _rings[i].enabled = visible;
            // Rings that have not started yet, with a negative age, still count as pending, so
            // playback continues until the last ring expires.
            anyVisible |= age < duration;
            if (!visible) continue;
            float ratio = age / duration;
            // This is a quadratic ease-out: a ratio of 0.5 gives 0.75.
            float eased = 1f - (1f - ratio) * (1f - ratio);
            // Example: with a start of 0.24 and eased 0.75, scale = 0.24 + 0.76 × 0.75 = 0.81.
            float scale = Mathf.Lerp(Mathf.Clamp(rippleStartScale, 0.01f, 1f), 1f, eased);
            _ringTransforms[i].localScale = new Vector3(
                Mathf.Max(0.001f, rippleRadius.x) * scale,
                1f,
                Mathf.Max(0.001f, rippleRadius.y) * scale);
            var color = rippleColor;
            // Alpha fades in linearly over the first 0.06 s, then decays as (1 − ratio)². At a
            // ratio of 0.5 the factor is 0.25, so the default alpha of 0.56 becomes 0.14.
            color.a *= Mathf.Clamp01(age / 0.06f) * (1f - ratio) * (1f - ratio);
            // One block is reused for every ring, so the colour must be written before each
            // SetPropertyBlock call.
            _properties.SetColor(BaseColorId, color);
            _properties.SetColor(ColorId, color);
            _rings[i].SetPropertyBlock(_properties);
        }

        // When this becomes false, every ring has reached its duration and is already disabled,
        // and Update stops refreshing.
        _playing = anyVisible;
    }

    private void EnsureRings()
    {
        // If no material is assigned, _rings stays null; every caller checks for that.
        if (_rings != null || rippleMaterial == null) return;

        // Children of an external surface origin outlive this component, which is why OnDestroy
        // removes them explicitly.
        Transform parent = surfaceOrigin != null ? surfaceOrigin : transform;
        int count = Mathf.Clamp(rippleCount, 3, 4);
        _ringMesh = CreateRingMesh();
        _rings = new MeshRenderer[count];
        _ringTransforms = new Transform[count];
        _properties = new MaterialPropertyBlock();
        // A white texture keeps the sampled texture from tinting the ring, since every UV is 0.5,
        // 0.5.
        _properties.SetTexture(BaseMapId, Texture2D.whiteTexture);
        _properties.SetTexture(MainTexId, Texture2D.whiteTexture);

        for (int i = 0; i < count; i++)
        {
            // DontSave keeps these runtime objects out of saved scenes, and the copied layer keeps
            // camera layer culling consistent with the water.
            var go = new GameObject(
                "Bath water ring " + (i + 1),
                typeof(MeshFilter),
                typeof(MeshRenderer))
            {
                hideFlags = HideFlags.DontSave,
                layer = parent.gameObject.layer
            };
            Transform ringTransform = go.transform;
            ringTransform.SetParent(parent, false);
            // Each ring is lifted a further 0.0005 per index, so overlapping transparent rings are
            // never coplanar.
            ringTransform.localPosition = new Vector3(0f, Mathf.Max(0f, surfaceOffset) + i * 0.0005f, 0f);
            // All rings share one mesh, and size comes only from each ring's transform scale.
            go.GetComponent<MeshFilter>().sharedMesh = _ringMesh;

            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = rippleMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Rings stay hidden until RefreshRings gives them a valid age.
            renderer.enabled = false;
            _rings[i] = renderer;
            _ringTransforms[i] = ringTransform;
        }
    }

    private Mesh CreateRingMesh()
    {
        // Even indices hold outer vertices and odd indices hold inner ones, two per segment.
        var vertices = new Vector3[RingSegments * 2];
        var normals = new Vector3[vertices.Length];
        var colors = new Color32[vertices.Length];
        var uv = new Vector2[vertices.Length];
        var triangles = new int[RingSegments * 6];

        float innerRatio = 1f - Mathf.Clamp(rippleThickness, 0.005f, 0.15f);
        for (int segment = 0; segment < RingSegments; segment++)
        {
            float angle = segment * Mathf.PI * 2f / RingSegments;
            int outer = segment * 2;
            int inner = outer + 1;
            // The modulo wraps the last segment back to vertices 0 and 1, closing the ring.
            int nextOuter = (outer + 2) % vertices.Length;
            int nextInner = nextOuter + 1;

            // A unit disk interpolated between two radii yields an evenly shaded ring because
            // its vertex colour and alpha are constant across the band.
            Vector3 outerPoint = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            vertices[outer] = outerPoint;
            vertices[inner] = outerPoint * innerRatio;
            normals[outer] = normals[inner] = Vector3.up;
            colors[outer] = colors[inner] = new Color32(255, 255, 255, 255);
            uv[outer] = uv[inner] = new Vector2(0.5f, 0.5f);

            // Each segment is a quad built from two triangles spanning this pair of vertices and
            // the next pair.
            int tri = segment * 6;
            triangles[tri] = outer;
            triangles[tri + 1] = inner;
            triangles[tri + 2] = nextOuter;
            triangles[tri + 3] = inner;
            triangles[tri + 4] = nextInner;
            triangles[tri + 5] = nextOuter;
        }

        var mesh = new Mesh
        {
            name = "Bath water ring (runtime)",
            hideFlags = HideFlags.DontSave,
            vertices = vertices,
            normals = normals,
            colors32 = colors,
            uv = uv,
            triangles = triangles
        };
        mesh.RecalculateBounds();
        // Passing true releases the CPU copy, so the mesh can no longer be read or edited from
        // script after this.
        mesh.UploadMeshData(true);
        return mesh;
    }

    /// <summary>
    /// Any stop of the subscribed director clears the effect, whichever director instance is passed
    /// in.
    /// </summary>
    private void OnDirectorStopped(PlayableDirector stoppedDirector) => StopAndClear();

    private void OnDisable()
    {
        if (_subscribedDirector != null) _subscribedDirector.stopped -= OnDirectorStopped;
        _subscribedDirector = null;
        StopAndClear();
    }

    private void OnDestroy()
    {
        if (_ringTransforms != null)
        {
            for (int i = 0; i < _ringTransforms.Length; i++)
            {
                if (_ringTransforms[i] != null) Destroy(_ringTransforms[i].gameObject);
            }
        }
        if (_ringMesh != null) Destroy(_ringMesh);
    }
}
