using UnityEngine;

/// <summary>
/// Scales the 3D phone and its screen UI to fit the current viewport size,
/// keeping both aligned with each other.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[DefaultExecutionOrder(-10000)]
public sealed class PhoneViewportLayout : MonoBehaviour
{
    [SerializeField] private RectTransform viewport;
    [SerializeField] private Transform phoneMesh;
    [SerializeField] private RectTransform phoneScreen;
    /// <summary>
    /// Serialized together with the captured pose so the fit survives scene reloads and holds in
    /// edit mode.
    /// </summary>
    [SerializeField] private Quaternion originRotation = Quaternion.identity;
    [SerializeField] private Vector3 meshPosition;
    [SerializeField] private Vector3 meshScale;
    [SerializeField] private Vector3 screenPosition;
    [SerializeField] private Vector3 screenScale;
    [SerializeField] private bool configured;
    [SerializeField] private Vector3 originPosition;
    [SerializeField] private bool originConfigured;

    private Vector2 _lastViewportSize;
    private DrivenRectTransformTracker _tracker;
    private bool _tracked;

    public void Configure(RectTransform sourceViewport, Transform mesh, RectTransform screen)
    {
        ClearDrivenProperties();
        viewport = sourceViewport;
        // Captured only once, so calling Configure again never replaces the origin with an already
        // scaled position.
        if (!originConfigured)
        {
            // Remember the starting offset and rotation once.
            originPosition = transform.localPosition;
            originRotation = transform.localRotation;
            originConfigured = true;
        }
        // Poses are captured again only when the mesh or screen object changes, never from their
        // own scaled values.
        if (!configured || phoneMesh != mesh || phoneScreen != screen)
        {
            phoneMesh = mesh;
            phoneScreen = screen;
            if (phoneMesh == null || phoneScreen == null) return;
            meshPosition = phoneMesh.localPosition;
            meshScale = phoneMesh.localScale;
            screenPosition = phoneScreen.localPosition;
            screenScale = phoneScreen.localScale;
            configured = true;
        }
        Refresh();
    }

    private void Awake() => Refresh();

    private void OnEnable()
    {
        Canvas.willRenderCanvases += RefreshIfNeeded;
        Refresh();
    }

    private void OnDisable()
    {
        Canvas.willRenderCanvases -= RefreshIfNeeded;
        ClearDrivenProperties();
    }

    private void LateUpdate() => RefreshIfNeeded();

    private void RefreshIfNeeded()
    {
        // Only when the viewport size changed.
        if (viewport != null && viewport.rect.size != _lastViewportSize) Refresh();
    }

    /// <summary>Scales mesh and screen by the same factor and offsets them together.</summary>
    public void Refresh()
    {
        if (!configured || !originConfigured || viewport == null || phoneMesh == null || phoneScreen == null) return;

        var size = viewport.rect.size;
        // A zero-sized viewport, e.g. before the first layout pass, falls back to the 800x450
        // reference so the scale stays finite.
        Vector2 measured = size.x > 0f && size.y > 0f ? size : new Vector2(800f, 450f);
        if (!_tracked)
        {
            // Driven values depend on the viewport, so keep them out of scene diffs.
            if (phoneMesh is RectTransform meshRect)
                _tracker.Add(this, meshRect,
                    DrivenTransformProperties.AnchoredPosition3D |
                    DrivenTransformProperties.Scale);
            _tracker.Add(this, phoneScreen,
                DrivenTransformProperties.AnchoredPosition3D |
                DrivenTransformProperties.Scale);
            _tracked = true;
        }
        _lastViewportSize = size;
        // Scaling only shrinks, never grows: at 1600x900 the result is 1, at 400x225 it is 0.5.
        float containScale = Mathf.Min(1f, measured.x / 800f, measured.y / 450f);
        // Shrink slightly more on viewports wider than 16:9.
        float ultraWide = Mathf.Clamp01(measured.x / measured.y / (16f / 9f) - 1f);
        containScale *= 1f - 0.05f * ultraWide;

        // Offset expressed in the origin's local axes so the scaled phone stays anchored.
        var motion = Quaternion.Inverse(originRotation) * (originPosition * (containScale - 1f));
        phoneMesh.localScale = meshScale * containScale;
        phoneMesh.localPosition = meshPosition * containScale + motion;
        phoneScreen.localScale = screenScale * containScale;
        phoneScreen.localPosition = screenPosition * containScale + motion;
    }

    private void ClearDrivenProperties()
    {
        _tracker.Clear();
        _tracked = false;
    }
}
