/*
 * Shows a three-layer energy bar only while the FatigueManager reports overtired, and fills each
 * layer from the manager's energy minutes. OnEnable subscribes to Changed and draws at once
 * without animation. Later changes animate: a first appearance scales and fades in from an empty
 * bar, a rise in minutes while the bar is visible plays a scale punch, and the fill tweens from
 * the displayed value to the new one. _displayedMinutes holds what the images currently show, and
 * _targetMinutes holds the last value read from the manager.
 */
using UnityEngine;
using UnityEngine.UI;
using PrimeTween;

[DisallowMultipleComponent]
public class EnergyBarUI : MonoBehaviour
{
    [SerializeField] private FatigueManager manager;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private Image fill1, fill2, fill3;

    [Header("Motion")]
    [SerializeField, Min(0.01f)] private float appearDuration = 0.3f;
    [SerializeField, Min(0.01f)] private float fillDuration = 0.4f;
    [SerializeField, Range(0f, 0.3f)] private float recoveryPunch = 0.08f;

    /// <summary>
    /// Each fill image covers 60 minutes, so the three layers span 0 to 180 minutes.
    /// </summary>
    private const float MinutesPerLayer = 60f;
    private Vector3 _baseScale;
    private float _displayedMinutes;
    private float _targetMinutes;
    private bool _visible;
    private Tween _fillTween;
    private Tween _fadeTween;
    private Tween _scaleTween;

    private void Awake()
    {
        _baseScale = transform.localScale;
        if (canvasGroup != null)
        {
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }
    }

    private void OnEnable()
    {
        if (manager != null) manager.Changed += OnChanged;
        Refresh(false);
    }

    private void OnChanged() => Refresh(true);

    private void Refresh(bool animate)
    {
        float minutes = manager != null ? manager.EnergyMinutes : 0f;
        bool overtired = manager != null && manager.IsOvertired;
        bool appearing = overtired && !_visible;
        // This compares against the previous _targetMinutes, so it must run before the next line
        // overwrites that value.
        bool recovering = overtired && _visible && minutes > _targetMinutes;
        _targetMinutes = minutes;

        if (!overtired)
        {
            HideImmediately();
            SetDisplayedMinutes(minutes);
            return;
        }

        _visible = true;
        if (!animate)
        {
            StopTweens();
            transform.localScale = _baseScale;
            if (canvasGroup != null) canvasGroup.alpha = 1f;
            SetDisplayedMinutes(minutes);
            return;
        }

        if (appearing)
        {
            StopTweens();
            // The bar starts empty, so the fill tween below grows from zero up to the current
            // minutes.
            SetDisplayedMinutes(0f);
            transform.localScale = _baseScale * 0.85f;
            _scaleTween = Tween.Scale(transform, _baseScale, appearDuration, Ease.OutBack);
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                _fadeTween = Tween.Alpha(canvasGroup, 1f, appearDuration);
            }
        }
        else if (recovering && recoveryPunch > 0f)
        {
            // El punch no se acumula: arrancar el siguiente parte el original
            if (_scaleTween.isAlive) _scaleTween.Stop();
            // Resetting to the base scale first keeps repeated punches from starting at an offset
            // scale.
            transform.localScale = _baseScale;
            _scaleTween = Tween.PunchScale(transform, _baseScale * recoveryPunch, 0.3f, 2);
        }

        if (_fillTween.isAlive) _fillTween.Stop();
        // Any running fill tween is already stopped. If the value has not changed, the images are
        // just set directly instead of starting a zero-length tween.
        if (Mathf.Approximately(_displayedMinutes, minutes))
        {
            SetDisplayedMinutes(minutes);
            return;
        }

        // Duración fija: visible también cuando el cambio de minutos es grande (p.ej. dormir)
        _fillTween = Tween.Custom(_displayedMinutes, minutes, fillDuration, SetDisplayedMinutes, Ease.OutCubic);
    }

    /// <summary>
    /// For example, 130 minutes gives fill1 1, fill2 1 and fill3 (130-120)/60 ≈ 0.17. Values above
    /// 180 clamp every layer to full, and negative values clamp them to empty.
    /// </summary>
    private void SetDisplayedMinutes(float minutes)
    {
        _displayedMinutes = minutes;
        if (fill1 != null) fill1.fillAmount = Mathf.Clamp01(minutes / MinutesPerLayer);
        if (fill2 != null) fill2.fillAmount = Mathf.Clamp01((minutes - MinutesPerLayer) / MinutesPerLayer);
        if (fill3 != null) fill3.fillAmount = Mathf.Clamp01((minutes - 2f * MinutesPerLayer) / MinutesPerLayer);
    }

    private void HideImmediately()
    {
        StopTweens();
        _visible = false;
        // A stopped appear or punch tween can leave the scale mid-way, so the scale is restored
        // here.
        transform.localScale = _baseScale;
        if (canvasGroup != null) canvasGroup.alpha = 0f;
    }

    private void StopTweens()
    {
        if (_fillTween.isAlive) _fillTween.Stop();
        if (_fadeTween.isAlive) _fadeTween.Stop();
        if (_scaleTween.isAlive) _scaleTween.Stop();
    }

    private void OnDisable()
    {
        if (manager != null) manager.Changed -= OnChanged;
        // Stops every tween and hides the bar, so no tween keeps writing to it while it is
        // disabled.
        HideImmediately();
    }
}
