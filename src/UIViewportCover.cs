/*
 * Enlarges an overlay uniformly so it covers its viewport plus padding on each side, never
 * shrinking it below its authored scale. Refresh reruns whenever the viewport size changes,
 * checked in LateUpdate and before canvases render.
 */
using UnityEngine;

// Keeps overlays large enough to cover the whole viewport.
// The authored scale and size are captured once on configuration;
// at runtime this only writes local scale on the overlay itself.
[DisallowMultipleComponent]
[RequireComponent(typeof(RectTransform))]
[ExecuteAlways]
[DefaultExecutionOrder(-9999)]
public sealed class UIViewportCover : MonoBehaviour
{
    [SerializeField, Min(0f)] float edgePadding = 12f;
    [SerializeField] RectTransform viewport;
    [SerializeField] Vector3 authoredScale;
    [SerializeField] Vector2 authoredSize;
    [SerializeField] bool configured;

    Vector2 _lastSize;
    DrivenRectTransformTracker _tracker;
    bool _tracking;

    public void Configure(RectTransform sourceViewport)
    {
        viewport = sourceViewport;
        // configured is serialized, so later Configure calls only swap the viewport and never
        // recapture a scale this component already changed.
        if (!configured)
        {
            var rect = (RectTransform)transform;
            authoredScale = rect.localScale;
            // Size as seen at the authored scale, e.g. a 200x100 rect at scale 2 gives 400x200.
            authoredSize = Vector2.Scale(rect.rect.size, new Vector2(authoredScale.x, authoredScale.y));
            configured = true;
        }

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
        if (!configured || viewport == null || authoredSize.x <= 0f || authoredSize.y <= 0f) return;

        if (!_tracking)
        {
            // Marks the scale as driven by this component while enabled; OnDisable releases it.
            _tracker.Add(this, (RectTransform)transform,
                DrivenTransformProperties.Scale);
            _tracking = true;
        }

        _lastSize = viewport.rect.size;
        // E.g. a 1000x500 viewport, padding 12 and authored size 400x200 give max(1, 1024/400 =
        // 2.56, 524/200 = 2.62) = 2.62, applied to x and y only.
        float scale = Mathf.Max(
            1f,
            (_lastSize.x + edgePadding * 2f) / authoredSize.x,
            (_lastSize.y + edgePadding * 2f) / authoredSize.y);
        transform.localScale = new Vector3(
            authoredScale.x * scale,
            authoredScale.y * scale,
            authoredScale.z);
    }
}
