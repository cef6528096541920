/*
 * Draws pooled UI feedback for the leaf game: particle bursts, localized XP popups,
 * chain-lightning lines, scale punches on the level and progress targets, a field shake, and
 * sounds. Initialize builds fixed pools of Images and text labels under fxRoot once, and every
 * Show method first passes through CanShow, which retries that setup. Show methods claim pool
 * slots round-robin and set their start state. Update then ages each active slot and hides it when
 * its time runs out. Punch and shake tweens are kept in fields, so a new call stops the running
 * one and restores the captured baseline first.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class LeafGameFeedback : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private RectTransform fxRoot;
    [SerializeField] private TMP_Text popupTemplate;
    [SerializeField] private RectTransform levelTarget;
    [SerializeField] private RectTransform progressTarget;
    /// <summary>
    /// Fallback sound source: PlaySound uses it only when audioOverride is missing or not active
    /// and enabled.
    /// </summary>
    [SerializeField] private PC_Main pc;
    [Tooltip("Optional sound bank for cutscenes, where the gameplay computer is inactive.")]
    [SerializeField] private CharacterAudio audioOverride;

    [Header("Feedback")]
    [SerializeField] private Sprite burstSprite;
    [SerializeField] private Color dustColor = new(0.65f, 0.43f, 0.19f, 0.8f);
    [SerializeField] private Color rewardColor = new(0.8f, 0.66f, 0.25f, 0.9f);
    /// <summary>
    /// Zero disables the harvest dust while keeping the popup, punch and sound.
    /// </summary>
    [SerializeField, Range(0, 12)] private int harvestParticles = 5;
    [SerializeField, Min(0.1f)] private float popupDuration = 0.65f;
    [SerializeField, Min(0)] private float popupRise = 12f;
    [SerializeField, Min(0)] private float progressPunch = 0.05f;
    [SerializeField, Min(0)] private float levelPunch = 0.18f;

    [Header("Chain lightning")]
    [SerializeField, Min(0.05f)] private float lightningDuration = 0.18f;
    [SerializeField, Min(0.25f)] private float lightningWidth = 1f;
    [SerializeField] private Color lightningColor = new(0.58f, 0.8f, 0.86f, 0.9f);

    [Header("Field transition")]
    [SerializeField] private RectTransform fieldShakeTarget;
    [SerializeField, Min(0.01f)] private float fieldShakeDuration = 0.18f;
    [SerializeField, Min(0f)] private float fieldShakeStrength = 1.5f;

    [Header("Computer sounds")]
    [SerializeField] private string harvestSoundId = "LeafClear";
    [SerializeField] private string levelSoundId = "LeafLevelUp";
    [SerializeField] private string fieldSoundId = "LeafFieldClear";

    /// <summary>
    /// Bursts overwrite the oldest slots once more than this many particles are live; a field clear
    /// alone claims 24 and a level-up 16.
    /// </summary>
    private const int ParticleCapacity = 48;
    private const int PopupCapacity = 8;
    private const int LightningNodes = 8;
    private const int SegmentsPerJump = 4;
    /// <summary>
    /// Equals (LightningNodes - 1) * SegmentsPerJump = 7 * 4, so the longest chain fills the pool
    /// exactly.
    /// </summary>
    private const int LightningCapacity = 28;
    /// <summary>
    /// Feeds only cosmetic values through Range.
    /// </summary>
    private readonly System.Random _visualRandom = new();
    private Particle[] _particles;
    private Popup[] _popups;
    private LightningSegment[] _lightning;
    private int _lightningCount;
    private float _lightningAge;
    private Color _popupColor;
    /// <summary>
    /// Baselines captured in Initialize; punches, shakes and ResetFeedback all return the targets
    /// to these values rather than to whatever they show now.
    /// </summary>
    private Vector3 _popupScale;
    private Vector3 _levelScale;
    private Vector3 _progressScale;
    private Vector3 _fieldBasePosition;
    private Vector2 _popupSize;
    /// <summary>
    /// Cursors only grow; the modulo in Burst and ShowPopup turns them into slot indices.
    /// </summary>
    private int _particleCursor;
    private int _popupCursor;
    private bool _initialized;
    private Tween _levelTween;
    private Tween _progressTween;
    private Tween _fieldShake;

    private void Awake() { Initialize(); }
    /// <summary>
    /// Paired with the unsubscribe in OnDisable so popups only follow language changes while
    /// enabled.
    /// </summary>
    private void OnEnable()
    {
        GameLocalization.Changed += RefreshPopupText;
    }

    public void Initialize()
    {
        // Without fxRoot or popupTemplate the component stays uninitialized, CanShow returns false
        // and every effect is skipped; the next Show call tries again.
        if (_initialized || fxRoot == null || popupTemplate == null) return;
        _initialized = true;
        _popupColor = popupTemplate.color;
        _popupScale = popupTemplate.transform.localScale;
        _popupSize = popupTemplate.rectTransform.sizeDelta;
        _levelScale = levelTarget != null ? levelTarget.localScale : Vector3.one;
        _progressScale = progressTarget != null ? progressTarget.localScale : Vector3.one;
        if (fieldShakeTarget != null) _fieldBasePosition = fieldShakeTarget.localPosition;
        // Only the clones are ever shown; the template stays hidden as the source of font, color,
        // scale and size.
        popupTemplate.gameObject.SetActive(false);
        _particles = new Particle[ParticleCapacity];
        for (int i = 0; i < _particles.Length; i++)
        {
            var go = new GameObject("Leaf particle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = fxRoot.gameObject.layer };
            go.transform.SetParent(fxRoot, false);
            var image = go.GetComponent<Image>();
            image.raycastTarget = false;
            image.sprite = burstSprite;
            // Equal anchors make sizeDelta the drawn size, which Burst and PositionLightningImage
            // rely on.
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(.5f, .5f);
            _particles[i].image = image;
            go.SetActive(false);
        }
        _lightning = new LightningSegment[LightningCapacity];
        for (int i = 0; i < _lightning.Length; i++)
        {
            _lightning[i].halo = CreateLightningImage("Lightning halo");
            _lightning[i].core = CreateLightningImage("Lightning line");
        }
        _popups = new Popup[PopupCapacity];
        for (int i = 0; i < _popups.Length; i++)
        {
            var label = Instantiate(popupTemplate, fxRoot);
            label.name = "Leaf XP popup";
            label.raycastTarget = false;
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(.5f, .5f);
            label.rectTransform.pivot = new Vector2(.5f, .5f);
            label.gameObject.SetActive(false);
            _popups[i].label = label;
        }
    }

    /// <summary>
    /// localPosition is in fxRoot's local space; an xp of zero or less still bursts, punches and
    /// plays the sound but shows no popup.
    /// </summary>
    public void ShowHarvest(Vector2 localPosition, int xp)
    {
        if (!CanShow()) return;
        Burst(localPosition, harvestParticles, dustColor, false);
        if (xp > 0) ShowPopup(localPosition, "pc.leaf.xp_gain", xp, false);
        Punch(progressTarget, _progressScale, progressPunch, ref _progressTween);
        PlaySound(harvestSoundId);
    }

    public void ShowLevelUp(int level)
    {
        if (!CanShow()) return;
        // Converts the level target's world position into fxRoot space so the burst starts on it;
        // without a target it falls back to (0, 30).
        var origin = levelTarget != null ? (Vector2)fxRoot.InverseTransformPoint(levelTarget.position) : new Vector2(0, 30);
        Burst(origin, 16, rewardColor, true);
        ShowPopup(new Vector2(0, 20), "pc.leaf.level_up", level, true);
        Punch(levelTarget, _levelScale, levelPunch, ref _levelTween);
        PlaySound(levelSoundId);
    }

    public void ShowFieldClear(int bonusXp)
    {
        if (!CanShow()) return;
        Burst(new Vector2(-30f, -8f), 12, rewardColor, true);
        Burst(new Vector2(30f, -8f), 12, rewardColor, true);
        // The banner shows even for a zero bonus, since negatives are clamped to 0 rather than
        // skipped.
        ShowPopup(new Vector2(0, -8), "pc.leaf.field_clear", Mathf.Max(0, bonusXp), true);
        Punch(progressTarget, _progressScale, progressPunch * 2f, ref _progressTween);
        PlaySound(fieldSoundId);
    }

    public void ShowFieldTransition()
    {
        if (!CanShow() || fieldShakeTarget == null || !fieldShakeTarget.gameObject.activeInHierarchy) return;
        if (_fieldShake.isAlive) _fieldShake.Stop();
        // Snapping back to the captured base before a new shake keeps repeated shakes from
        // drifting the field.
        fieldShakeTarget.localPosition = _fieldBasePosition;
        // A zero strength still ends any running shake and re-centres the field.
        if (fieldShakeStrength <= 0f) return;
        _fieldShake = Tween.ShakeLocalPosition(fieldShakeTarget,
            new Vector3(fieldShakeStrength, fieldShakeStrength * 0.55f, 0f),
            Mathf.Max(0.01f, fieldShakeDuration), 24f);
    }

    public void ShowChainLightning(IReadOnlyList<Vector2> localPoints)
    {
        // Needs at least two points; any chain already on screen is hidden and the fade timer
        // restarts.
        if (!CanShow() || localPoints == null || localPoints.Count < 2) return;
        HideLightning();
        _lightningAge = 0f;
        // At most 8 nodes are drawn however many points are given.
        int nodeCount = Mathf.Min(LightningNodes, localPoints.Count);
        Vector2 previous = localPoints[0];
        Burst(previous, 2, lightningColor, false);
        for (int node = 1; node < nodeCount; node++)
        {
            // Samples points evenly while always keeping the first and last; with 20 points and 8
            // nodes, node k maps to k*19/7, so nodes 1, 2 and 7 use points 2, 5 and 19.
            Vector2 to = localPoints[node * (localPoints.Count - 1) / (nodeCount - 1)];
            Vector2 delta = to - previous;
            Vector2 side = new Vector2(-delta.y, delta.x).normalized;
            // Sideways jitter is 12% of the jump length, capped at 4: a 20-unit jump wanders up to
            // 2.4 units. A zero-length jump gives a zero side vector and no wander.
            float wander = Mathf.Min(4f, delta.magnitude * 0.12f);
            var linePrevious = previous;
            for (int segment = 1; segment <= SegmentsPerJump; segment++)
            {
                // The last sub-segment lands exactly on the node so consecutive jumps join without
                // gaps.
                Vector2 point = segment == SegmentsPerJump
                    ? to : Vector2.Lerp(previous, to, segment / (float)SegmentsPerJump) + side * Range(-wander, wander);
                ref var item = ref _lightning[_lightningCount++];
                // The halo is drawn three times wider than the core, and both widths are kept at
                // 0.25 or more.
                PositionLightningImage(item.halo, linePrevious, point, Mathf.Max(.25f, lightningWidth) * 3f);
                PositionLightningImage(item.core, linePrevious, point, Mathf.Max(.25f, lightningWidth));
                linePrevious = point;
            }
            Burst(to, 2, lightningColor, false);
            previous = to;
        }
        RefreshLightning(1f);
    }

    /// <summary>
    /// Lightning images have no sprite, so they render as plain tinted rectangles sized and rotated
    /// per segment.
    /// </summary>
    private Image CreateLightningImage(string objectName)
    {
        var go = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
        { layer = fxRoot.gameObject.layer };
        go.transform.SetParent(fxRoot, false);
        var image = go.GetComponent<Image>();
        image.raycastTarget = false;
        image.maskable = true;
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(.5f, .5f);
        image.rectTransform.pivot = new Vector2(.5f, .5f);
        go.SetActive(false);
        return image;
    }

    private static void PositionLightningImage(Image image, Vector2 from, Vector2 to, float width)
    {
        var delta = to - from;
        var rect = image.rectTransform;
        rect.localPosition = (from + to) * .5f;
        rect.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        // Each segment is lengthened by a quarter of its width so neighbouring segments overlap at
        // the bends.
        rect.sizeDelta = new Vector2(delta.magnitude + width * .25f, width);
        image.gameObject.SetActive(true);
    }

    private void RefreshLightning(float opacity)
    {
        var top = lightningColor;
        top.a *= opacity;
        var halo = top;
        // The halo keeps 18% of the core's alpha at every fade level.
        halo.a *= .18f;
        for (int i = 0; i < _lightningCount; i++)
        {
            _lightning[i].core.color = top;
            _lightning[i].halo.color = halo;
        }
    }

    private void HideLightning()
    {
        for (int i = 0; i < _lightningCount; i++)
        {
            if (_lightning[i].core != null) _lightning[i].core.gameObject.SetActive(false);
            if (_lightning[i].halo != null) _lightning[i].halo.gameObject.SetActive(false);
        }
        _lightningCount = 0;
    }

    private bool CanShow()
    {
        Initialize();
        // Effects are skipped while this component or fxRoot is inactive, so nothing is queued for
        // later.
        return _initialized && isActiveAndEnabled && fxRoot.gameObject.activeInHierarchy;
    }

    private void Burst(Vector2 position, int count, Color tint, bool reward)
    {
        for (int i = 0; i < count; i++)
        {
            // Round-robin reuse: a live particle in this slot is restarted from the new burst.
            int index = _particleCursor++ % _particles.Length;
            ref var p = ref _particles[index];
            p.origin = position;
            // Reward bursts fly higher (up to 48 versus 28) and last longer (up to 0.6 s versus
            // 0.4 s).
            p.velocity = new Vector2(Range(-32f, 32f), Range(10f, reward ? 48f : 28f));
            p.tint = tint;
            p.age = 0f;
            p.duration = Range(.22f, reward ? .6f : .4f);
            p.rotation = Range(0f, 180f);
            p.spin = Range(-160f, 160f);
            p.active = true;
            var rect = p.image.rectTransform;
            rect.localPosition = position;
            rect.localRotation = Quaternion.Euler(0f, 0f, p.rotation);
            rect.localScale = Vector3.one;
            // Every third reward particle is a 4x1 streak instead of a square of size 1 to 2.4.
            rect.sizeDelta = reward && i % 3 == 0 ? new Vector2(4f, 1f) : Vector2.one * Range(1f, 2.4f);
            p.image.color = tint;
            p.image.gameObject.SetActive(true);
        }
    }

    private void ShowPopup(Vector2 position, string key, int value, bool banner)
    {
        // With 8 slots, a ninth popup restarts the oldest one in place.
        int index = _popupCursor++ % _popups.Length;
        ref var popup = ref _popups[index];
        // Banners use a fixed width of 160 and a height of at least 16; other popups keep the
        // template size.
        var size = banner ? new Vector2(160f, Mathf.Max(16f, _popupSize.y)) : _popupSize;
        var bounds = fxRoot.rect;
        position.x = Mathf.Clamp(position.x, bounds.xMin + size.x * .5f, bounds.xMax - size.x * .5f);
        // The top bound is lowered by popupRise so the label still lies inside fxRoot after
        // rising.
        position.y = Mathf.Clamp(position.y, bounds.yMin + size.y * .5f, bounds.yMax - size.y * .5f - popupRise);
        popup.origin = position; popup.tint = _popupColor;
        popup.age = 0f; popup.active = true;
        popup.localizationKey = key; popup.value = value;
        popup.label.text = GameLocalization.Text(key, value);
        popup.label.color = popup.tint;
        popup.label.rectTransform.localPosition = position;
        popup.label.rectTransform.localRotation = Quaternion.identity;
        // Starts at 112% scale; Update eases it back to 100% during the first quarter of its life.
        popup.label.rectTransform.localScale = _popupScale * 1.12f;
        popup.label.rectTransform.sizeDelta = size;
        popup.label.gameObject.SetActive(true);
        // Moves the label to the end of fxRoot's children so it draws over the particles and
        // lightning.
        popup.label.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Rebuilds live popup text from the stored key and value, so a language switch mid-animation
    /// shows the new language.
    /// </summary>
    private void RefreshPopupText()
    {
        if (!_initialized || _popups == null) return;
        foreach (var popup in _popups)
            if (popup.active && popup.label != null && !string.IsNullOrEmpty(popup.localizationKey))
                popup.label.text = GameLocalization.Text(popup.localizationKey, popup.value);
    }

    private void Update()
    {
        // A zero deltaTime, as while paused, freezes every effect where it stands.
        if (!_initialized || Time.deltaTime <= 0f) return;
        float dt = Time.deltaTime;
        if (_lightningCount > 0)
        {
            _lightningAge += dt;
            // Lightning stays fully opaque for the first 35% of its life, then fades in a straight
            // line: with 0.18 s, at 0.135 s progress is 0.75 and opacity (1 - 0.75) / 0.65 ≈ 0.38.
            float progress = _lightningAge / Mathf.Max(.05f, lightningDuration);
            if (progress >= 1f) HideLightning();
            else RefreshLightning(Mathf.Clamp01((1f - progress) / .65f));
        }
        for (int i = 0; i < _particles.Length; i++)
        {
            ref var p = ref _particles[i];
            if (!p.active) continue;
            p.age += dt;
            if (p.age >= p.duration) { p.active = false; p.image.gameObject.SetActive(false); continue; }
            float t = p.age / p.duration;
            // Ballistic path: launch velocity plus a downward term 35·age², a constant pull of 70
            // units/s².
            p.image.rectTransform.localPosition = p.origin + p.velocity * p.age + Vector2.down * (35f * p.age * p.age);
            p.image.rectTransform.localRotation = Quaternion.Euler(0f, 0f, p.rotation + p.spin * p.age);
            // Shrinks to half size over its life and fades out only during the last 40%.
            p.image.rectTransform.localScale = Vector3.one * (1f - t * .5f);
            var c = p.tint; c.a *= Mathf.Clamp01((1f - t) / .4f); p.image.color = c;
        }
        for (int i = 0; i < _popups.Length; i++)
        {
            ref var s = ref _popups[i];
            if (!s.active) continue;
            s.age += dt;
            float t = s.age / Mathf.Max(.1f, popupDuration);
            if (t >= 1f) { s.active = false; s.label.gameObject.SetActive(false); continue; }
            // Rises popupRise units in a straight line over popupDuration and fades during the
            // last 35%.
            s.label.rectTransform.localPosition = s.origin + Vector2.up * (popupRise * t);
            s.label.rectTransform.localScale = _popupScale * Mathf.Lerp(1.12f, 1f, Mathf.Clamp01(t * 4f));
            var c = s.tint; c.a *= Mathf.Clamp01((1f - t) / .35f); s.label.color = c;
        }
    }

    /// <summary>
    /// Stops any running punch and restores the baseline before starting, so rapid calls never
    /// compound the scale; the punch strength is a fraction of the baseline.
    /// </summary>
    private static void Punch(RectTransform target, Vector3 baseline, float amount, ref Tween tween)
    {
        if (tween.isAlive) tween.Stop();
        if (target == null) return;
        target.localScale = baseline;
        if (target.gameObject.activeInHierarchy && amount > 0f)
            tween = Tween.PunchScale(target, baseline * amount, .22f, 2f);
    }

    /// <summary>
    /// Returns every target to its captured baseline and hides all pooled objects; OnDisable calls
    /// it so nothing lingers half-animated.
    /// </summary>
    public void ResetFeedback()
    {
        if (!_initialized) return;
        HideLightning();
        if (_levelTween.isAlive) _levelTween.Stop();
        if (_progressTween.isAlive) _progressTween.Stop();
        if (_fieldShake.isAlive) _fieldShake.Stop();
        if (levelTarget != null) levelTarget.localScale = _levelScale;
        if (progressTarget != null) progressTarget.localScale = _progressScale;
        if (fieldShakeTarget != null) fieldShakeTarget.localPosition = _fieldBasePosition;
        for (int i = 0; i < _particles.Length; i++) { _particles[i].active = false; if (_particles[i].image != null) _particles[i].image.gameObject.SetActive(false); }
        for (int i = 0; i < _popups.Length; i++) { _popups[i].active = false; if (_popups[i].label != null) _popups[i].label.gameObject.SetActive(false); }
    }

    /// <summary>
    /// NextDouble lies in [0, 1), so results run from min up to, but not including, max.
    /// </summary>
    private float Range(float min, float max) { return Mathf.Lerp(min, max, (float)_visualRandom.NextDouble()); }
    private void PlaySound(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // An active override bank wins, and the computer is not also played.
        if (audioOverride != null && audioOverride.isActiveAndEnabled) { audioOverride.PlayCharacterSound(id); return; }
        if (pc != null) pc.PlayPCSound(id);
    }
    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshPopupText;
        ResetFeedback();
    }

    private struct LightningSegment
    {
        public Image core;
        public Image halo;
    }

    /// <summary>
    /// Pool entries are mutable structs reached through ref, so changes land in the array rather
    /// than in a copy.
    /// </summary>
    private struct Particle
    {
        public Image image; public Vector2 origin; public Vector2 velocity;
        public Color tint; public float age, duration, rotation, spin;
        public bool active;
    }
    private struct Popup
    {
        public TMP_Text label;
        public string localizationKey;
        public int value;
        public Vector2 origin; public Color tint; public float age;
        public bool active;
    }
}
