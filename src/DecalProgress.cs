/*
 * Drives a _Progress shader float on a DecalProjector by giving it a private copy of its material,
 * so animation or a director can change progress without touching the shared asset. In play mode
 * progress is applied on enable, every LateUpdate and after animation properties are applied. In
 * edit mode it is applied only between StartPreview and StopPreview from the animation window.
 * ReleaseMaterial puts the original material back and destroys the copy.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering.Universal;

[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(DecalProjector))]
public sealed class DecalProgress : MonoBehaviour, IAnimationWindowPreview
{
    [SerializeField, Range(0f, 1f)] private float progress;

    private static readonly int ProgressId = Shader.PropertyToID("_Progress");
    private DecalProjector _projector;
    private Material _originalMaterial;
    private Material _instance;
    private float _appliedProgress = float.NaN;
    private bool _previewing;

    private void OnEnable()
    {
        if (Application.isPlaying) ApplyProgress();
    }

    private void LateUpdate()
    {
        // Follows animators or a director without touching the serialized asset.
        ApplyProgress();
    }

    private void OnDidApplyAnimationProperties()
    {
        ApplyProgress();
    }

    private void ApplyProgress()
    {
        if (!isActiveAndEnabled) return;
        // In edit mode nothing happens outside a preview, so the scene never keeps a generated
        // material.
        if (!Application.isPlaying && !_previewing) return;

        if (_projector == null) _projector = GetComponent<DecalProjector>();
        if (_projector == null) return;

        // Makes a new copy whenever the projector's material was replaced from outside, so the
        // swap follows material changes.
        if (_instance == null || _projector.material != _instance)
        {
            ReleaseMaterial();
            _originalMaterial = _projector.material;
            // Materials without _Progress are left as they are; the copy stays null, so this check
            // repeats on each call.
            if (_originalMaterial == null || !_originalMaterial.HasProperty(ProgressId)) return;
            _instance = new Material(_originalMaterial)
            {
                name = _originalMaterial.name + " (Decal Progress)",
                hideFlags = HideFlags.HideAndDontSave
            };
            _projector.material = _instance;
            // NaN equals nothing, so the next value is always written to the fresh copy.
            _appliedProgress = float.NaN;
        }

        float value = Mathf.Clamp01(progress);
        // Skips the write when the clamped value has not changed since the last one.
        if (value == _appliedProgress) return;
        _instance.SetFloat(ProgressId, value);
        _appliedProgress = value;
    }

    private void ReleaseMaterial()
    {
        Material instance = _instance;
        _instance = null;
        if (instance != null)
        {
            if (_projector != null && _projector.material == instance)
                _projector.material = _originalMaterial;
            // Destroy is not allowed outside play mode, so the copy is destroyed immediately in
            // the editor.
            if (Application.isPlaying) Destroy(instance);
            else DestroyImmediate(instance);
        }
        _originalMaterial = null;
    }

    public void StartPreview()
    {
        if (!isActiveAndEnabled || Application.isPlaying) return;
        _previewing = true;
        ApplyProgress();
    }

    public void StopPreview()
    {
        _previewing = false;
        ReleaseMaterial();
    }

    public Playable BuildPreviewGraph(PlayableGraph graph, Playable inputPlayable)
    {
        // The preview graph passes its input through unchanged; only StartPreview and StopPreview
        // matter here.
        return inputPlayable;
    }

    public void UpdatePreviewGraph(PlayableGraph graph)
    {
    }

    private void OnDisable()
    {
        StopPreview();
    }

    private void OnDestroy()
    {
        ReleaseMaterial();
    }
}
