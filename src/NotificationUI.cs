/*
 * Shows text messages one at a time in a bubble placed at a socket. Each bubble fades in, rises,
 * then fades out. ShowNotification queues distinct messages, and TryShowNext takes the next one
 * once the current sequence's final callback clears _isShowing. Before each message,
 * RefreshBubbleLayout sizes the bubble to the text, and LateUpdate repeats that whenever the
 * text's font changes. OnDisable drops the queue and resets the bubble.
 */
using System.Collections.Generic;
using TMPro;
using PrimeTween;
using UnityEngine;

public class NotificationUI : MonoBehaviour
{
    [SerializeField] private CanvasGroup notificationGroup;
    [SerializeField] private TextMeshProUGUI notificationText;

    [Header("Bubble layout")]
    [SerializeField] private Vector2 minimumSize = new Vector2(112f, 48f);
    [SerializeField] private Vector2 maximumSize = new Vector2(260f, 124f);
    [SerializeField] private Vector2 textPadding = new Vector2(12f, 8f);
    [SerializeField, Min(1f)] private float maximumFontSize = 30f;
    [SerializeField, Min(1f)] private float minimumFontSize = 22f;

    [Header("Spawn Position")]
    [SerializeField] private Transform socket;
    [SerializeField] private Vector3 socketOffset;

    [Header("Animation")]
    [SerializeField, Min(0.01f)] private float appearDuration = 0.2f;
    [SerializeField, Min(0.1f)] private float holdDuration = 2f;
    [SerializeField, Min(0.01f)] private float fadeOutDuration = 0.8f;
    [SerializeField, Min(0.01f)] private float riseDistance = 40f;
    [SerializeField] private bool useSocketRotation = true;

    private readonly Queue<string> _messages = new Queue<string>();

    private Sequence _sequence;
    private Vector3 _basePosition;
    private string _currentMessage;
    private bool _isShowing;
    /// <summary>
    /// The font the last layout was measured with; a different font in LateUpdate triggers a new
    /// measurement.
    /// </summary>
    private TMP_FontAsset _layoutFont;

    private void Awake()
    {
        _basePosition = notificationGroup.transform.localPosition;

        // Starts invisible and lets input pass through the bubble and its text.
        notificationGroup.alpha = 0f;
        notificationGroup.interactable = false;
        notificationGroup.blocksRaycasts = false;
        notificationText.raycastTarget = false;
    }

    /// <summary>
    /// Ставит уведомление в очередь. Отображение идёт по одному сообщению.
    /// </summary>
    public void ShowNotification(string message)
    {
        // Messages sent while the component is disabled are dropped, in line with OnDisable
        // clearing the queue.
        if (string.IsNullOrWhiteSpace(message) || !isActiveAndEnabled)
            return;

        // A message already showing or already waiting is ignored, so repeated calls do not stack
        // identical bubbles.
        if (_currentMessage == message || _messages.Contains(message))
            return;

        _messages.Enqueue(message);
        TryShowNext();
    }

    private void TryShowNext()
    {
        if (_isShowing || _messages.Count == 0)
            return;

        _isShowing = true;
        _currentMessage = _messages.Dequeue();

        // Position and rotation are taken from the socket once per message, so the bubble does not
        // follow the socket while it is shown.
        transform.position = socket.position + socketOffset;

        if (useSocketRotation)
            transform.rotation = socket.rotation;

        Transform visual = notificationGroup.transform;

        notificationText.text = _currentMessage;
        RefreshBubbleLayout();

        notificationGroup.alpha = 0f;
        visual.localPosition = _basePosition;

        Vector3 targetPosition = _basePosition + Vector3.up * riseDistance;
        // The rise covers the hold and the fade together, while the fade-out starts after
        // holdDuration. With the defaults, the bubble fades in for 0.2 s, rises for 2.8 s, and
        // fades during the last 0.8 s, for 3.0 s in total.
        float riseDuration = holdDuration + fadeOutDuration;

        _sequence = Sequence.Create()
            .Chain(Tween.Alpha(
                notificationGroup,
                1f,
                appearDuration,
                Ease.OutSine))

            .Chain(Tween.LocalPosition(
                visual,
                targetPosition,
                riseDuration,
                Ease.Linear))

            .Group(Tween.Alpha(
                notificationGroup,
                0f,
                fadeOutDuration,
                Ease.InSine,
                startDelay: holdDuration))

            .ChainCallback(() =>
            {
                // Resetting here and calling TryShowNext chains queued messages without any
                // outside trigger.
                visual.localPosition = _basePosition;
                _currentMessage = null;
                _isShowing = false;
                TryShowNext();
            });
    }

    private void LateUpdate()
    {
        if (_isShowing && notificationText != null && notificationText.font != _layoutFont)
            RefreshBubbleLayout();
    }

    private void RefreshBubbleLayout()
    {
        if (notificationGroup == null || notificationText == null || notificationText.font == null)
            return;

        if (!(notificationGroup.transform is RectTransform bubbleRect))
            return;

        _layoutFont = notificationText.font;
        // Clamps keep the maximum font size at least 1, the minimum between 1 and the maximum, and
        // the padding non-negative.
        float safeMaximumFontSize = Mathf.Max(1f, maximumFontSize);
        float safeMinimumFontSize = Mathf.Clamp(minimumFontSize, 1f, safeMaximumFontSize);
        var padding = new Vector2(Mathf.Max(0f, textPadding.x), Mathf.Max(0f, textPadding.y));

        // Auto-sizing is turned off and the margin is zeroed before measuring, so the preferred
        // size is taken at the maximum font size and margins from an earlier pass do not add up.
        notificationText.enableAutoSizing = false;
        notificationText.fontSize = safeMaximumFontSize;
        notificationText.textWrappingMode = TextWrappingModes.Normal;
        notificationText.alignment = TextAlignmentOptions.Center;
        notificationText.margin = Vector4.zero;
        notificationText.overflowMode = TextOverflowModes.Ellipsis;

        Vector2 preferred = notificationText.GetPreferredValues(
            notificationText.text,
            float.PositiveInfinity,
            float.PositiveInfinity);
        // The single-line width at the maximum font size plus padding is clamped between the
        // limits. The height is then measured with the text wrapped to that width. For example, a
        // 300-unit line with 12 padding gives 324, which is clamped to 260, and the height is
        // measured at a wrap width of 236.
        float targetWidth = Mathf.Ceil(Mathf.Clamp(
            preferred.x + padding.x * 2f,
            Mathf.Max(minimumSize.x, padding.x * 2f + 1f),
            Mathf.Max(maximumSize.x, minimumSize.x)));
        float targetHeight = Mathf.Clamp(
            notificationText.GetPreferredValues(
                notificationText.text,
                Mathf.Max(1f, targetWidth - padding.x * 2f),
                float.PositiveInfinity).y + padding.y * 2f,
            Mathf.Max(minimumSize.y, padding.y * 2f + 1f),
            Mathf.Max(maximumSize.y, minimumSize.y));
        targetHeight = Mathf.Ceil(targetHeight);

        bubbleRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, targetWidth);
        bubbleRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);

        var textRect = notificationText.rectTransform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        // Stretches the text to fill the bubble, inset by the padding on every side.
        textRect.offsetMin = padding;
        textRect.offsetMax = -padding;

        notificationText.fontSizeMin = safeMinimumFontSize;
        notificationText.fontSizeMax = safeMaximumFontSize;
        // Auto-sizing now shrinks the font, down to the minimum, wherever the clamped bubble is
        // too small.
        notificationText.enableAutoSizing = true;
        notificationText.ForceMeshUpdate();

        // Up to three passes handle glyphs that extend past the text rect. The bubble grows by
        // twice the overhang on each axis until it hits the maximum. On an axis with no room left
        // to grow, both margins move inward by the overhang instead. ForceMeshUpdate refreshes
        // textInfo for the next check.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Vector2 overhang = GetGlyphOverhang(notificationText);
            if (overhang.x <= 0f && overhang.y <= 0f)
                break;

            float expandedWidth = Mathf.Min(
                Mathf.Max(maximumSize.x, minimumSize.x),
                targetWidth + Mathf.Ceil(overhang.x * 2f));
            float expandedHeight = Mathf.Min(
                Mathf.Max(maximumSize.y, minimumSize.y),
                targetHeight + Mathf.Ceil(overhang.y * 2f));

            Vector4 margin = notificationText.margin;
            if (overhang.x > 0f && expandedWidth <= targetWidth)
            {
                margin.x += Mathf.Ceil(overhang.x);
                margin.z += Mathf.Ceil(overhang.x);
            }

            if (overhang.y > 0f && expandedHeight <= targetHeight)
            {
                margin.y += Mathf.Ceil(overhang.y);
                margin.w += Mathf.Ceil(overhang.y);
            }

            notificationText.margin = margin;
            targetWidth = expandedWidth;
            targetHeight = expandedHeight;

            bubbleRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, targetWidth);
            bubbleRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeight);
            notificationText.ForceMeshUpdate();
        }
    }

    /// <summary>
    /// Returns, per axis, the largest distance by which any visible character's corners pass
    /// outside the text rect. It is zero when every glyph fits or no glyph is visible.
    /// </summary>
    private static Vector2 GetGlyphOverhang(TMP_Text text)
    {
        Rect bounds = text.rectTransform.rect;
        var overhang = Vector2.zero;

        for (int characterIndex = 0; characterIndex < text.textInfo.characterCount; characterIndex++)
        {
            var glyph = text.textInfo.characterInfo[characterIndex];
            if (!glyph.isVisible)
                continue;

            overhang.x = Mathf.Max(
                overhang.x,
                bounds.xMin - glyph.bottomLeft.x,
                glyph.topRight.x - bounds.xMax);
            overhang.y = Mathf.Max(
                overhang.y,
                bounds.yMin - glyph.bottomLeft.y,
                glyph.topRight.y - bounds.yMax);
        }

        return overhang;
    }

    private void OnDisable()
    {
        // Stopping the sequence skips its final callback, so the state that callback would reset
        // is reset by hand below.
        if (_sequence.isAlive)
            _sequence.Stop();

        _messages.Clear();
        _currentMessage = null;
        _isShowing = false;

        notificationGroup.alpha = 0f;
        notificationGroup.transform.localPosition = _basePosition;
    }
}
