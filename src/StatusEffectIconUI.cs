/*
 * Shows one active status effect as an icon with a frame tint and a duration fill, and animates
 * its appearance, growth and removal with PrimeTween. The owner calls Display whenever the effect
 * changes, and Display picks one of three paths: a fresh appear animation, a punch when remaining
 * time went up, or a silent refresh. Update eases the fill toward the elapsed fraction each frame.
 * Hide plays a shrink-and-fade, then runs the callback and destroys the object. Every path calls
 * StopMotion first, so at most one sequence and one frame flash run at a time.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

public class StatusEffectIconUI : MonoBehaviour
{
    [SerializeField] private Image iconImage;
    [SerializeField] private Image frameImage;
    [SerializeField] private Image durationFill;
    [SerializeField] private CanvasGroup canvasGroup;
    [Tooltip("Optional inner visual for animations. Defaults to this object."), SerializeField] private Transform visualRoot;
    [Header("Motion"), SerializeField, Min(0.05f)] private float appearDuration = 0.25f;
    [SerializeField, Min(0.05f)] private float hideDuration = 0.18f;
    [SerializeField, Min(0.01f)] private float fillDuration = 0.3f;
    [SerializeField, Range(0f, 0.5f)] private float punchStrength = 0.15f;
    [SerializeField, Min(0f)] private float rotationStrength = 4f;

    private StatusEffectState.ActiveEffect _effect;
    private int _duration;
    private int _lastRemaining;
    /// <summary>
    /// Captured once in Initialize; every animation path returns the visual to this scale and
    /// rotation.
    /// </summary>
    private Vector3 _baseScale;
    private Quaternion _baseRotation;
    private Color _frameColor;
    private bool _initialized;
    /// <summary>
    /// Set as a side effect of TargetFill and read by Update and Hide, so TargetFill must run
    /// before those reads mean anything.
    /// </summary>
    private bool _wasTimed;
    private Sequence _motion;
    private Tween _frameFlash;

    public bool IsHiding { get; private set; }

    private void Awake() => Initialize();

    /// <summary>
    /// Guarded so it runs only once, whether Awake or an earlier Display call gets here first, so
    /// the base transform is captured before any tween changes it.
    /// </summary>
    private void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        if (visualRoot == null) visualRoot = transform;
        _baseScale = visualRoot.localScale;
        _baseRotation = visualRoot.localRotation;
    }

    public void Display(StatusEffectState.ActiveEffect effect, bool animate)
    {
        Initialize();
        // A redisplay counts as new when there was no effect, the effect object differs, or the
        // icon was mid-hide, so a hiding icon that is shown again gets its full appear state back.
        var creating = _effect == null || _effect != effect || IsHiding;
        // Example: the last seen remaining time was 10 and the effect now reports 30, so grew is
        // true and a punch plays instead of an appear.
        var grew = !creating && effect.RemainingMinutes > _lastRemaining;
        _effect = effect;
        _lastRemaining = effect.RemainingMinutes;
        // Clamped to at least 1 so the division in TargetFill never divides by zero.
        _duration = Mathf.Max(1, effect.DurationMinutes);
        if (iconImage != null)
        {
            iconImage.sprite = effect.Definition.icon;
            iconImage.enabled = iconImage.sprite != null;
        }
        _frameColor = effect.Definition.feedbackColor;
        if (frameImage != null) frameImage.color = _frameColor;
        if (creating)
        {
            StopMotion(); IsHiding = false; visualRoot.localScale = _baseScale; visualRoot.localRotation = _baseRotation;
            if (canvasGroup != null) canvasGroup.alpha = 1f;
            if (durationFill != null) durationFill.fillAmount = TargetFill();
            // Without animation the icon snaps to its final state and skips the rotation punch and
            // frame flash below.
            if (!animate) return;
            visualRoot.localScale = _baseScale * 0.4f;
            _motion = Sequence.Create().Group(Tween.Scale(visualRoot, _baseScale, appearDuration, Ease.OutBack));
            if (canvasGroup != null) { canvasGroup.alpha = 0f; _motion.Group(Tween.Alpha(canvasGroup, 1f, appearDuration)); }
        }
        else if (grew && animate)
        {
            StopMotion(); visualRoot.localScale = _baseScale; visualRoot.localRotation = _baseRotation;
            if (canvasGroup != null) canvasGroup.alpha = 1f;
            _motion = Sequence.Create();
            if (punchStrength > 0f) _motion.Group(Tween.PunchScale(visualRoot, _baseScale * punchStrength, 0.25f, 2f));
        }
        else return;
        // The rotation punch is added to both the appear sequence and the grow sequence.
        if (rotationStrength > 0f) _motion.Group(Tween.PunchLocalRotation(
            visualRoot, new Vector3(0f, 0f, rotationStrength), 0.25f, 2f));
        if (frameImage == null) return;
        // The flash colour is halfway to white but keeps the frame's own alpha, so a translucent
        // frame does not turn opaque.
        var flash = Color.Lerp(_frameColor, Color.white, 0.5f); flash.a = _frameColor.a;
        _frameFlash = Tween.Custom(0f, 1f, 0.2f, v => frameImage.color = Color.Lerp(flash, _frameColor, v));
    }

    private float TargetFill()
    {
        _wasTimed = _effect.HasIndependentApplication && _effect.Lifetime == StatusEffectLifetime.GameMinutes;
        // The fill shows elapsed time: with a duration of 60 and 45 remaining it is 1 - 0.75 =
        // 0.25; untimed effects show 0.
        return _wasTimed ? 1f - Mathf.Clamp01(_effect.RemainingMinutes / (float)_duration) : 0f;
    }

    private void Update()
    {
        if (_effect == null || IsHiding) return;
        // Keeps the comparison value current, so the next Display measures growth against the
        // latest remaining time.
        _lastRemaining = _effect.RemainingMinutes;
        if (durationFill == null) return;
        var target = TargetFill();
        // The step is deltaTime / fillDuration, so with 0.3 a full 0-to-1 sweep takes 0.3 seconds;
        // when the sweep is shorter it arrives sooner.
        durationFill.fillAmount = _wasTimed ?
            Mathf.MoveTowards(durationFill.fillAmount, target, Time.deltaTime / Mathf.Max(0.01f, fillDuration)) : 0f;
    }

    public void Hide(Action onHidden)
    {
        // Repeat calls are ignored, so only the first caller's onHidden ever runs.
        if (IsHiding) return;
        IsHiding = true; StopMotion();
        var fromScale = visualRoot.localScale;
        var fromAlpha = canvasGroup != null ? canvasGroup.alpha : 1f;
        var fromFill = durationFill != null ? durationFill.fillAmount : 0f;
        // The fill sweeps to full during the hide only when a timed effect actually ran out.
        var expired = _wasTimed && _effect.RemainingMinutes <= 0;
        // A single custom tween drives scale toward 65% of base and alpha to 0 together; onHidden
        // runs before Destroy.
        _motion = Sequence.Create().Chain(Tween.Custom(0f, 1f, Mathf.Max(0.05f, hideDuration), value =>
        {
            visualRoot.localScale = Vector3.Lerp(fromScale, _baseScale * 0.65f, value);
            if (canvasGroup != null) canvasGroup.alpha = Mathf.Lerp(fromAlpha, 0f, value);
            if (expired && durationFill != null) durationFill.fillAmount = Mathf.Lerp(fromFill, 1f, value);
        }, Ease.InSine)).ChainCallback(() => { onHidden?.Invoke(); Destroy(gameObject); });
    }

    private void StopMotion()
    {
        // isAlive guards the default, never-started structs as well as finished tweens.
        if (_motion.isAlive) _motion.Stop();
        if (_frameFlash.isAlive) _frameFlash.Stop();
        // Restores the frame colour so an interrupted flash does not leave the frame lightened.
        if (frameImage != null) frameImage.color = _frameColor;
    }

    private void OnDisable()
    {
        StopMotion();
        // Before Initialize, visualRoot may be unassigned and the base values unset, so the reset
        // is skipped.
        if (!_initialized) return;
        visualRoot.localScale = _baseScale; visualRoot.localRotation = _baseRotation;
    }
}
