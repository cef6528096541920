/*
 * Drives a closing-eyes overlay: the vertical softness of two RectMask2D components sets how open
 * the eyelids look, and a CanvasGroup alpha fades the whole overlay. Each public call first
 * cancels any running reopen coroutine, so direct control always overrides the reopen-and-hide
 * animation.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using PrimeTween;

/// <summary>
/// Script for the sleep eyes.
/// </summary>
public class SleepEyes : MonoBehaviour
{
    /// <summary>
    /// Left closed eye mask.
    /// </summary>
    [SerializeField]
    private RectMask2D eye1;

    /// <summary>
    /// Right closed eye mask.
    /// </summary>
    [SerializeField]
    private RectMask2D eye2;

    /// <summary>
    /// Maximum opening of the eyes.
    /// </summary>
    [SerializeField]
    private float maxEyeOpened;
    
    /// <summary>
    /// Reference to the visibility of the canvas group.
    /// </summary>
    [SerializeField]
    private CanvasGroup _canvasVisible;

    /// <summary>
    /// Kept so a new visibility request can stop the previous fade before starting its own.
    /// </summary>
    private Tween _visibilityTween;
    /// <summary>
    /// Non-null only while Recover runs.
    /// </summary>
    private Coroutine _recovery;

    public Tween EyesVisible(bool visible)
    {
        CancelRecovery();
        return SetVisibility(visible);
    }

    private Tween SetVisibility(bool visible)
    {
        float target = visible ? 1 : 0;
        if (_visibilityTween.isAlive) _visibilityTween.Stop();
        // Already at the target, so the alpha is snapped and a default, not alive, tween is
        // returned, which callers checking isAlive will not wait on.
        if (Mathf.Approximately(_canvasVisible.alpha, target))
        {
            _canvasVisible.alpha = target;
            return default;
        }
        // Every fade takes 2 s with an OutSine ease.
        _visibilityTween = Tween.Alpha(_canvasVisible, target, 2f, Ease.OutSine);
        return _visibilityTween;
    }

    public void SetEyesPosition(float openPercent)
    {
        CancelRecovery();
        ApplyEyesPosition(openPercent);
    }

    private void ApplyEyesPosition(float openPercent)
    {
        openPercent = Mathf.Clamp01(openPercent);
        // Softness scales linearly with openness; with maxEyeOpened 300, openPercent 0.5 gives
        // 150, and out-of-range input is clamped first.
        int currentSoftness = Mathf.RoundToInt(maxEyeOpened * openPercent);
        eye1.softness = new Vector2Int(0, currentSoftness);
        eye2.softness = new Vector2Int(0, currentSoftness);
    }

    public void ResetEyes()
    {
        CancelRecovery();
        // Stops every tween on the canvas group, including ones not stored in _visibilityTween.
        Tween.StopAll(_canvasVisible);
        _canvasVisible.alpha = 0;
        SetEyesPosition(1f);
    }

    /// <summary>
    /// The eyelids visibly open again before the overlay disappears, rather
    /// than vanishing while they are closed.
    /// </summary>
    public void ReopenAndHide(float openPercent, float duration)
    {
        CancelRecovery();
        _recovery = StartCoroutine(Recover(Mathf.Clamp01(openPercent), duration));
    }

    private IEnumerator Recover(float startOpen, float duration)
    {
        // The duration floor of 0.01 s avoids dividing by zero; starting at 0.2 open, halfway
        // through SmoothStep gives 0.5 and the eyes are 0.6 open.
        float elapsed = 0f, seconds = Mathf.Max(0.01f, duration);
        while (elapsed < seconds)
        {
            elapsed += Time.deltaTime;
            float percent = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / seconds));
            ApplyEyesPosition(Mathf.Lerp(startOpen, 1f, percent));
            yield return null;
        }
        // The overlay fades only once the eyes are fully open, and the coroutine waits out the 2 s
        // fade unless the overlay was already hidden.
        Tween hidden = SetVisibility(false);
        if (hidden.isAlive) yield return hidden.ToYieldInstruction();
        _recovery = null;
    }

    private void CancelRecovery()
    {
        if (_recovery == null) return;
        StopCoroutine(_recovery);
        _recovery = null;
        // The recovery may already be in its fade stage, so its visibility tween is stopped too.
        if (_visibilityTween.isAlive) _visibilityTween.Stop();
    }

    private void OnDisable()
    {
        CancelRecovery();
    }
}
