using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(RectTransform))]
// Drives size and scale so the panel fits the viewport.
[ExecuteAlways]
[DefaultExecutionOrder(-10000)]
public sealed class UIViewportLayout : MonoBehaviour
{
    const float LogicalWidth = 800f;
    const float LogicalHeight = 450f;

    [SerializeField] RectTransform viewport;
    RectTransform _rect;
    Vector2 _lastSize;
    DrivenRectTransformTracker _tracker;
    bool _tracking;

    public void Configure(RectTransform sourceViewport)
    {
        viewport = sourceViewport;
        _rect = (RectTransform)transform;
        // Centered anchors and pivot let sizeDelta equal the rect size and keep the panel centered
        // at any scale.
        _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0.5f);
        _rect.pivot = new Vector2(0.5f, 0.5f);
        Refresh();
    }

    void Awake()
    {
        Refresh();
    }

    void OnEnable()
    {
        Canvas.willRenderCanvases += RefreshIfChanged;
        Refresh();
    }

    void OnDisable()
    {
        Canvas.willRenderCanvases -= RefreshIfChanged;
        _tracker.Clear();
        _tracking = false;
    }

    void LateUpdate()
    {
        RefreshIfChanged();
    }

    void RefreshIfChanged()
    {
        if (viewport != null && viewport.rect.size != _lastSize)
            Refresh();
    }

    public void Refresh()
    {
        if (viewport == null) return;

        Vector2 size = viewport.rect.size;
        // A viewport rect that is not laid out yet reports zero size; the logical size stands in
        // so scale is never zero.
        Vector2 safeSize = size.x > 0f && size.y > 0f
            ? size
            : new Vector2(LogicalWidth, LogicalHeight);

        // The logical reference size is the fallback only for a viewport whose rect is not valid yet.
        if (_rect == null) _rect = (RectTransform)transform;
        if (!_tracking)
        {
            _tracker.Add(
                this,
                _rect,
                DrivenTransformProperties.SizeDelta
                | DrivenTransformProperties.Scale);
            _tracking = true;
        }

        _lastSize = size;

        // Reference values are logical pixels. The scale never makes a child larger than its
        // reference size; it only shrinks for smaller viewports.
        float scale = Mathf.Min(
            1f,
            safeSize.x / LogicalWidth,
            safeSize.y / LogicalHeight);
        _rect.localScale = new Vector3(scale, scale, 1f);

        // Convert the actual viewport rect into logical reference pixels and keep the child centered.
        // Do not write anchoredPosition; it stays relative to the same mid-screen pivot.
        _rect.sizeDelta = safeSize / scale;
    }
}
