/*
 * Builds a small row under a sleep chance label, holding an icon, a multiplier text and copied
 * particle effects, and plays a PrimeTween sequence that walks the displayed chance from a plan's
 * base value through each step's chance to its final value. Chance values leave the class only
 * through the setChance callback; the label's text is never written here, only its color. Play
 * always stops any earlier run before building a new timeline, and UpdatePlan swaps the plan
 * mid-run so the current interpolation retargets without restarting. The tween callbacks and
 * UpdateDisplayedChance share _step and _progress, which say which step is animating and how far
 * along it is.
 */
using System;
using System.Globalization;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Presentation-only sleep chance feedback. It gives the player time to connect
// each event-wheel multiplier to the smooth Sleep change transformation.
public sealed class SleepChanceFeedback : IDisposable
{
    readonly TMP_Text _chanceLabel;
    readonly TMP_Text _multiplier;
    readonly RectTransform _row;
    readonly Image _icon;
    readonly CanvasGroup _group;
    readonly ParticleSystem _positive;
    readonly ParticleSystem _negative;
    readonly CharacterAudio _audio;
    /// <summary>
    /// Receives every displayed chance, including the in-between values written on each tween
    /// frame.
    /// </summary>
    readonly Action<float> _setChance;
    readonly Settings _settings;
    /// <summary>
    /// Captured at construction so the settle callback and HideVisual can restore the label after
    /// step tints.
    /// </summary>
    readonly Color _baseColor;

    /// <summary>
    /// A default Sequence is not alive, so Stop before the first Play leaves it untouched.
    /// </summary>
    Sequence _sequence;
    SleepChancePlan _plan;
    float _progress;
    bool _running;
    /// <summary>
    /// -1 means no step has been shown yet, in which case UpdateDisplayedChance reports the base
    /// chance.
    /// </summary>
    int _step = -1;

    public SleepChanceFeedback(TMP_Text chanceLabel, MiniWheelOfHappy source, Settings settings, Action<float> setChance)
    {
        _chanceLabel = chanceLabel;
        _settings = settings;
        _setChance = setChance;
        _baseColor = chanceLabel.color;
        // The row is centered on the label and moved by settings.offset, below it with the default
        // of -78; it starts transparent and never blocks clicks.
        _row = CreateRect("SleepChanceFeedback", chanceLabel.transform, new Vector2(200f, 48f), settings.offset);
        _group = _row.gameObject.AddComponent<CanvasGroup>();
        _group.interactable = _group.blocksRaycasts = false;
        _group.alpha = 0f;

        // The icon sits 48 units left of the row's center and the multiplier 32 units right; the
        // particle copies are parented to the icon.
        RectTransform iconRect = CreateRect("StatusIcon", _row, Vector2.one * settings.iconSize, new Vector2(-48f, 0f));
        _icon = iconRect.gameObject.AddComponent<Image>();
        _icon.preserveAspect = true;
        _icon.raycastTarget = false;
        RectTransform multiplierRect = CreateRect("Multiplier", _row, new Vector2(100f, 44f), new Vector2(32f, 0f));
        _multiplier = multiplierRect.gameObject.AddComponent<TextMeshProUGUI>();
        _multiplier.raycastTarget = false;
        _multiplier.alignment = TextAlignmentOptions.MidlineLeft;
        _multiplier.enableAutoSizing = true;
        _multiplier.fontSizeMin = 18f;
        _multiplier.fontSizeMax = 26f;
        _multiplier.textWrappingMode = TextWrappingModes.NoWrap;
        _multiplier.overflowMode = TextOverflowModes.Ellipsis;
        RefreshFont();

        // Copy, never reparent: the scene particle systems keep their pooled
        // home, while this copy can be cleared cleanly when feedback is skipped.
        if (source != null)
        {
            _positive = CopyParticles(source.PositiveModifierVFX, iconRect);
            _negative = CopyParticles(source.NegativeModifierVFX, iconRect);
            _audio = source.ModifierAudio;
        }
        // Stays hidden until Play receives a plan with at least one step.
        _row.gameObject.SetActive(false);
    }

    public void Play(SleepChancePlan plan)
    {
        // Stopping first keeps an old sequence from calling into the new plan's steps.
        Stop();
        _plan = plan;
        // With no steps there is nothing to animate, so the final chance is pushed at once and the
        // row stays hidden.
        if (plan.Steps.Count == 0)
        {
            _setChance(plan.Chance);
            return;
        }

        RefreshFont();
        _running = true;
        _step = -1;
        // Timeline: baseHold, then per step a show callback, a stepDuration tween and stepPause,
        // then the settle callback, finalHold, a 0.2 s fade and hide; with default settings and
        // two steps that is 0.55 + 2 × (0.55 + 0.12) + 0.65 + 0.2 = 2.74 s.
        _setChance(plan.BaseChance);
        _row.gameObject.SetActive(true);
        _sequence = Sequence.Create();
        _sequence.ChainDelay(_settings.baseHold);
        for (int i = 0; i < plan.Steps.Count; i++)
        {
            // The closures need their own copy, because a for loop's variable is shared across
            // iterations and would read Steps.Count by the time the callbacks run.
            int index = i;
            _sequence.ChainCallback(() => ShowStep(index));
            _sequence.Chain(Tween.Custom(0f, 1f, _settings.stepDuration, value => AnimateStep(index, value), Ease.InOutSine));
            _sequence.ChainDelay(_settings.stepPause);
        }
        // Reads the _plan field rather than the parameter, so a plan swapped in by UpdatePlan
        // decides the final value.
        _sequence.ChainCallback(() =>
        {
            _running = false;
            _setChance(_plan.Chance);
            _chanceLabel.color = _baseColor;
            _row.localScale = Vector3.one;
        });
        _sequence.ChainDelay(_settings.finalHold);
        _sequence.Chain(Tween.Custom(1f, 0f, 0.2f, value => _group.alpha = value));
        _sequence.ChainCallback(HideVisual);
    }

    public void UpdatePlan(SleepChancePlan plan)
    {
        _plan = plan;
        // Outside a run there is no interpolation to retarget, so the final chance is shown
        // directly.
        if (_running) UpdateDisplayedChance();
        else _setChance(plan.Chance);
    }

    public void RefreshFont()
    {
        _multiplier.font = _chanceLabel.font;
        _multiplier.fontSharedMaterial = _chanceLabel.fontSharedMaterial;
    }

    void ShowStep(int index)
    {
        RefreshFont();
        _step = index;
        _progress = 0f;
        SleepChancePlan.Step step = _plan.Steps[index];
        _group.alpha = 1f;
        _icon.sprite = step.Icon;
        _icon.enabled = step.Icon != null;
        // Invariant formatting with up to two decimals: 1.5 shows "x1.5", 2 shows "x2", 0.333
        // shows "x0.33".
        _multiplier.text = step.GuaranteesSleep ? "100%" : "x" + step.Multiplier.ToString("0.##", CultureInfo.InvariantCulture);
        _multiplier.color = StepColor(step);
        StopParticles();
        // Only a FeedbackDirection above zero counts as positive; zero and negative pick the
        // negative particles, sound and color.
        ParticleSystem particles = step.FeedbackDirection > 0 ? _positive : _negative;
        if (particles != null) particles.Play(true);
        if (_audio != null) _audio.PlayCharacterSound(step.FeedbackDirection > 0 ? "WheelModifierPositive" : "WheelModifierNegative");
        UpdateDisplayedChance();
    }

    void AnimateStep(int index, float progress)
    {
        // Runs on every tween frame, so the font is copied only when the label's font or material
        // differs.
        if (_multiplier.font != _chanceLabel.font ||
            _multiplier.fontSharedMaterial != _chanceLabel.fontSharedMaterial) RefreshFont();
        _step = index;
        _progress = progress;
        // The row is fully visible by 20% progress; the scale punch peaks halfway, so with punch
        // 0.1 progress 0.5 gives scale 1.1, while the label color fades from the step color back
        // to its base.
        _group.alpha = Mathf.Clamp01(progress * 5f);
        _row.localScale = Vector3.one * (1f + Mathf.Sin(progress * Mathf.PI) * _settings.punch);
        _chanceLabel.color = Color.Lerp(StepColor(_plan.Steps[index]), _baseColor, progress);
        UpdateDisplayedChance();
    }

    void UpdateDisplayedChance()
    {
        if (_step < 0)
        {
            _setChance(_plan.BaseChance);
            return;
        }

        // Each step lerps from the previous step's chance, or the base for step 0, to its own
        // chance, while the last step targets plan.Chance instead; with base 0.40, step 0 at 0.60
        // and progress 0.5 the label gets 0.50.
        float from = _step == 0 ? _plan.BaseChance : _plan.Steps[_step - 1].Chance;
        float to = _step == _plan.Steps.Count - 1 ? _plan.Chance : _plan.Steps[_step].Chance;
        _setChance(Mathf.Lerp(from, to, _progress));
    }

    Color StepColor(SleepChancePlan.Step step)
    {
        return step.FeedbackDirection > 0 ? _settings.positiveColor : _settings.negativeColor;
    }

    /// <summary>
    /// Works even when nothing is playing: it clears the running flag and hides the row.
    /// </summary>
    public void Stop()
    {
        if (_sequence.isAlive) _sequence.Stop();
        _running = false;
        HideVisual();
    }

    void HideVisual()
    {
        StopParticles();
        // Unity's overloaded null check also catches components already destroyed with the scene.
        if (_group != null) _group.alpha = 0f;
        if (_row != null)
        {
            _row.localScale = Vector3.one;
            _row.gameObject.SetActive(false);
        }
        if (_chanceLabel != null) _chanceLabel.color = _baseColor;
    }

    void StopParticles()
    {
        if (_positive != null) _positive.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (_negative != null) _negative.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    ParticleSystem CopyParticles(ParticleSystem source, Transform parent)
    {
        if (source == null) return null;
        // Each copy is stopped and cleared at once so it stays silent until ShowStep plays it; it
        // sits at z -1 in front of the icon, scaled by vfxScale.
        ParticleSystem copy = UnityEngine.Object.Instantiate(source, parent, false);
        copy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        copy.transform.localPosition = new Vector3(0f, 0f, -1f);
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.one * _settings.vfxScale;
        copy.gameObject.SetActive(true);
        // Moving every child to the row's layer puts the copies under the same camera culling as
        // the rest of the row.
        foreach (Transform child in copy.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = _row.gameObject.layer;
        foreach (ParticleSystem particle in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particle.main;
            main.playOnAwake = false;
            // Hierarchy scaling lets the vfxScale on the copy's transform shrink the particles,
            // and playOnAwake is off so only ShowStep starts them.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        return copy;
    }

    static RectTransform CreateRect(string name, Transform parent, Vector2 size, Vector2 offset)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.gameObject.layer = parent.gameObject.layer;
        rect.SetParent(parent, false);
        // Center anchors and pivot make the offset relative to the parent's center.
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = offset;
        return rect;
    }

    public void Dispose()
    {
        Stop();
        // The icon, text and particle copies were all created under the row, so destroying it
        // removes them too.
        if (_row != null) UnityEngine.Object.Destroy(_row.gameObject);
    }

    [Serializable]
    public sealed class Settings
    {
        /// <summary>
        /// Durations are in seconds; the offset and sizes are UI units relative to the chance
        /// label.
        /// </summary>
        public Vector2 offset = new Vector2(0f, -78f);
        [Min(16f)] public float iconSize = 36f;
        [Min(0f)] public float baseHold = 0.55f;
        [Min(0.1f)] public float stepDuration = 0.55f;
        [Min(0f)] public float stepPause = 0.12f;
        [Min(0f)] public float finalHold = 0.65f;
        [Min(0f)] public float punch = 0.1f;
        [Min(0.01f)] public float vfxScale = 0.32f;
        public Color positiveColor = new Color(1f, 0.84f, 0.36f);
        public Color negativeColor = new Color(1f, 0.46f, 0.36f);
    }
}
