/*
 * Captures the active scene's RenderSettings shadow color, ambient light and reflection intensity
 * once, then in Play Mode rewrites them as a mix between that captured baseline and a chosen
 * preset. Manual control (SelectPreset, SetBlend, or an Animator or Inspector changing blend) is
 * reapplied every LateUpdate. FadeToPreset and FadeToDefault instead run a PrimeTween custom tween
 * that moves from the currently read settings to a target and walks blend along with it, while
 * LateUpdate holds off. Every write passes through Apply, which remembers the last values and
 * flags a change. OnDisable puts the baseline back if this session changed anything and the
 * captured scene is still active.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Drives scene-wide realtime mood lighting.
/// Callers use SelectPreset or FadeToPreset. An Animator may also change the
/// Environment shadow, ambient and reflection values by animating blend.
/// </summary>
[DisallowMultipleComponent]
public sealed partial class EnvironmentLightingManager : MonoBehaviour
{
    internal readonly partial struct LightingValues
    {
        /// <summary>
        /// Holds the three RenderSettings values this component controls; Read, Lerp and Apply all
        /// move them together as one set.
        /// </summary>
        private readonly Color _shadow;
        private readonly Color _ambient;
        private readonly float _intensity;

        public LightingValues(Color shadow, Color ambient, float intensity)
        {
            _shadow = shadow;
            _ambient = ambient;
            _intensity = intensity;
        }

        /// <summary>
        /// Snapshots whatever RenderSettings hold right now, including values written by other
        /// code, not only by this component.
        /// </summary>
        public static LightingValues Read() =>
            new LightingValues(
                RenderSettings.subtractiveShadowColor,
                RenderSettings.ambientLight,
                RenderSettings.reflectionIntensity);

        /// <summary>
        /// Color.Lerp and Mathf.Lerp clamp blend to 0..1; for example, an intensity of 1.0 blended
        /// toward 0.15 at 0.5 gives 0.575.
        /// </summary>
        public static LightingValues Lerp(LightingValues from, LightingValues to, float blend)
        {
            return new LightingValues(
                Color.Lerp(from._shadow, to._shadow, blend),
                Color.Lerp(from._ambient, to._ambient, blend),
                Mathf.Lerp(from._intensity, to._intensity, blend));
        }

        /// <summary>
        /// Writes straight into the global RenderSettings, so the change affects the whole active
        /// scene at once.
        /// </summary>
        public void Apply()
        {
            RenderSettings.subtractiveShadowColor = _shadow;
            RenderSettings.ambientLight = _ambient;
            RenderSettings.reflectionIntensity = _intensity;
        }
    }

    [Serializable]
    public sealed class Preset
    {
        public string name;
        // In scene-wide Subtractive mode, realtime shadows are neutral gray. This tints them.
        [Tooltip("Lighting > Environment > Realtime Shadow Color. Used by Subtractive lighting.")]
        public Color shadowColor;
        // Scene-wide room/indirect light filling objects outside direct light cones.
        [Tooltip("Lighting > Environment > Ambient Color (Source: Color).")]
        public Color ambientColor;
        [Range(0f, 1f), Tooltip("Lighting > Environment Reflections > Intensity Multiplier.")]
        public float intensityMultiplier;

        public Preset(string name, Color shadowColor, Color ambientColor, float intensityMultiplier)
        {
            this.name = name;
            this.shadowColor = shadowColor;
            this.ambientColor = ambientColor;
            this.intensityMultiplier = intensityMultiplier;
        }

        /// <summary>
        /// Clamps the multiplier because the Range attribute only limits Inspector edits; a value
        /// such as 1.3 set in code is applied as 1.
        /// </summary>
        internal LightingValues Values =>
            new LightingValues(shadowColor, ambientColor, Mathf.Clamp01(intensityMultiplier));
    }

    [Header("Presets (starting points; tune for your scene)")]
    [SerializeField] private Preset[] presets =
    {
        new Preset(
            "Fairytale",
            new Color(0.30f, 0.23f, 0.40f),
            new Color(0.40f, 0.32f, 0.46f),
            0.65f),
        new Preset(
            "Horror",
            new Color(0.045f, 0.055f, 0.075f),
            new Color(0.055f, 0.070f, 0.085f),
            0.15f),
        new Preset(
            "Neutral",
            new Color(0.16f, 0.17f, 0.19f),
            new Color(0.18f, 0.18f, 0.18f),
            0.35f)
    };

    [Header("Manual / Animator control (Play Mode)")]
    [SerializeField, Min(0)] private int selectedPreset;
    [SerializeField, Range(0f, 1f), Tooltip("0 = original scene settings; 1 = selected preset. Do not animate during an automatic transition.")]
    private float blend;

    [Header("Automatic transition")]
    [SerializeField, Min(0f)] private float transitionDuration = 1f;
    [SerializeField] private Ease transitionEase = Ease.InOutSine;
    [SerializeField] private bool useUnscaledTime = true;

    /// <summary>
    /// Baseline that every manual blend starts from, and the values OnDisable restores.
    /// </summary>
    private LightingValues _defaults;
    /// <summary>
    /// Last values written through Apply, so that repeated identical frames cause no RenderSettings
    /// write.
    /// </summary>
    private LightingValues _lastApplied;
    /// <summary>
    /// Fixed endpoints of the current fade: the start comes from Read, not from the defaults.
    /// </summary>
    private LightingValues _transitionFrom;
    private LightingValues _transitionTo;

    /// <summary>
    /// RenderSettings belong to the active scene, so writes are refused once a different scene
    /// becomes active.
    /// </summary>
    private Scene _settingsScene;
    /// <summary>
    /// Stays true after disabling, so a re-enabled component keeps the original baseline instead of
    /// capturing preset values as defaults.
    /// </summary>
    private bool _captured;
    /// <summary>
    /// Set by Apply and cleared in OnDisable; restoring happens only when this flag shows that a
    /// write took place.
    /// </summary>
    private bool _changed;

    /// <summary>
    /// Lets the blend field follow fade progress, so that LateUpdate continues from the right value
    /// after the tween ends.
    /// </summary>
    private float _transitionStartBlend;
    private float _transitionEndBlend;
    /// <summary>
    /// A default Tween is not alive, so LateUpdate applies blend until the first fade starts.
    /// </summary>
    private Tween _transition;

    private void Awake()
    {
        CaptureDefaults();
    }

    private void CaptureDefaults()
    {
        if (_captured)
            return;

        _settingsScene = SceneManager.GetActiveScene();
        _defaults = LightingValues.Read();
        _lastApplied = _defaults;
        _captured = true;
    }

    /// <summary>
    /// Calling CaptureDefaults here makes sure the baseline exists before any write is compared or
    /// applied.
    /// </summary>
    private bool CanApply()
    {
        if (!Application.isPlaying || !isActiveAndEnabled)
            return false;

        CaptureDefaults();
        return SceneManager.GetActiveScene() == _settingsScene;
    }

    private bool HasPreset(int index)
    {
        return presets != null && index >= 0 && index < presets.Length && presets[index] != null;
    }

    /// <summary>
    /// Reapplying every frame is how edits to blend or selectedPreset from the Inspector or an
    /// Animator take effect.
    /// </summary>
    private void LateUpdate()
    {
        // During an automatic fade, manual blend writes are intentionally suspended.
        if (!_transition.isAlive)
            ApplyBlend();
    }

    /// <summary>
    /// Stops any fade but keeps the current blend; at blend 0 only the stored index changes and the
    /// defaults stay on screen.
    /// </summary>
    public void SelectPreset(int index)
    {
        if (!CanApply() || !ValidatePreset(index))
            return;

        StopTransition();
        selectedPreset = index;
        ApplyBlend();
    }

    public void SetBlend(float value)
    {
        if (!CanApply())
            return;

        StopTransition();
        blend = Mathf.Clamp01(value);
        ApplyBlend();
    }

    /// <summary>
    /// Always mixes from the captured defaults, never from the current settings, so the result
    /// depends only on blend and the selected preset.
    /// </summary>
    private void ApplyBlend()
    {
        if (!CanApply())
            return;

        blend = Mathf.Clamp01(blend);
        // At exactly zero the defaults apply even when the selected index has no preset.
        if (blend == 0f)
        {
            Apply(_defaults);
            return;
        }

        if (HasPreset(selectedPreset))
            Apply(LightingValues.Lerp(_defaults, presets[selectedPreset].Values, blend));
    }

    public void FadeToPreset(int index)
    {
        FadeToPreset(index, transitionDuration);
    }

    /// <summary>
    /// A duration of zero or less applies the target at once, through the same update path the
    /// tween uses.
    /// </summary>
    public void FadeToPreset(int index, float duration)
    {
        if (!CanApply() || !ValidatePreset(index))
            return;

        selectedPreset = index;
        // A target blend of 1 leaves blend at full preset, so LateUpdate keeps the preset after
        // the fade ends.
        StartTransition(presets[index].Values, 1f, duration);
    }

    [ContextMenu("Fade To Selected Preset (Play Mode)")]
    public void FadeToSelectedPreset()
    {
        FadeToPreset(selectedPreset);
    }

    [ContextMenu("Fade To Default (Play Mode)")]
    public void FadeToDefault()
    {
        if (!CanApply())
            return;

        // A target blend of 0 means LateUpdate applies the captured defaults once the fade ends.
        StartTransition(_defaults, 0f, transitionDuration);
    }

    /// <summary>
    /// The start point is read from RenderSettings, so a fade that interrupts another one continues
    /// from whatever is currently shown.
    /// </summary>
    private void StartTransition(LightingValues target, float targetBlend, float duration)
    {
        StopTransition();
        _transitionFrom = LightingValues.Read();
        _transitionTo = target;
        _transitionStartBlend = blend;
        _transitionEndBlend = targetBlend;

        if (duration <= 0f)
        {
            UpdateTransition(1f);
            return;
        }

        // Runs progress from 0 to 1 once, with easing; this is passed as the target and used
        // through the lambda parameter, and unscaled time keeps the fade moving while timeScale is
        // 0.
        _transition = Tween.Custom(
            this,
            0f,
            1f,
            duration,
            (manager, progress) => manager.UpdateTransition(progress),
            transitionEase,
            1,
            CycleMode.Restart,
            useUnscaledTime: useUnscaledTime);
    }

    /// <summary>
    /// Example: a start blend of 0, an end blend of 1 and progress 0.3 set blend to 0.3 and the
    /// values 30% of the way from the snapshot to the target.
    /// </summary>
    private void UpdateTransition(float progress)
    {
        // If Play Mode, enablement or the active scene no longer allow writes, the fade is stopped
        // instead of writing.
        if (!CanApply())
        {
            StopTransition();
            return;
        }

        blend = Mathf.Lerp(_transitionStartBlend, _transitionEndBlend, progress);
        Apply(LightingValues.Lerp(_transitionFrom, _transitionTo, progress));
    }

    /// <summary>
    /// When values.Matches(_lastApplied) is true, nothing is written and _changed keeps its current
    /// state.
    /// </summary>
    private void Apply(LightingValues values)
    {
        if (values.Matches(_lastApplied))
            return;

        values.Apply();
        _lastApplied = values;
        _changed = true;
    }

    [ContextMenu("Restore Default Immediately (Play Mode)")]
    public void RestoreDefault()
    {
        if (!CanApply())
            return;

        StopTransition();
        blend = 0f;
        Apply(_defaults);
    }

    /// <summary>
    /// Logs the bad index against this component, so that clicking the warning highlights it.
    /// </summary>
    private bool ValidatePreset(int index)
    {
        if (HasPreset(index))
            return true;

        Debug.LogWarning($"Environment lighting preset {index} is not assigned.", this);
        return false;
    }

    private void StopTransition()
    {
        if (_transition.isAlive)
            _transition.Stop();
    }

    /// <summary>
    /// Resets _lastApplied and blend, so that a later enable starts from the baseline.
    /// </summary>
    private void OnDisable()
    {
        StopTransition();

        // Runtime-only lighting must not remain in the scene after stopping Play Mode.
        // Restore once, only when this session changed settings and the original scene remains active.
        if (_captured)
        {
            if (_changed && _captured
                        && SceneManager.GetActiveScene() == _settingsScene)
            {
                _defaults.Apply();
            }

            _changed = false;
            _lastApplied = _defaults;
            blend = 0f;
        }
    }
}
