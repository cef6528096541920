/*
 * Plays a one-shot win burst on UI images: coins launched from three source points, sparkles near
 * a counter, and a shine sweeping across the winning line. Play scales everything by a strength
 * derived from the win multiplier, rolls random launch values into per-item structs, and sizes the
 * shine. Update then advances elapsed time and calls Draw, which poses every image from those
 * structs as a function of age. When the total duration passes, or the component is disabled
 * mid-play, the images are hidden and the GameObject is destroyed.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

public class CasinoWinVFX : MonoBehaviour
{
    [SerializeField] private Image[] coins = new Image[24];
    [SerializeField] private Image[] sparkles = new Image[8];
    [SerializeField] [Min(0.1f)] private float minDuration = 0.8f;
    [SerializeField] [Min(0.1f)] private float maxDuration = 1.1f;
    [SerializeField] [Min(0f)] private float gravity = 230f;
    [SerializeField] [Range(0, 24)] private int minCoins = 9;
    [SerializeField] [Range(0, 24)] private int maxCoins = 24;
    [SerializeField] [Min(1f)] private float secondWaveMultiplier = 5f;
    [SerializeField] [Range(0f, 0.25f)] private float waveDelay = 0.15f;
    [SerializeField] private Color coinTint = new Color(0.75f, 0.75f, 0.75f, 1f);
    [SerializeField] private Color sparkleTint = new Color(0.85f, 0.72f, 0.4f, 0.85f);
    [SerializeField] private Color shineTint = new Color(0.9f, 0.75f, 0.4f, 0.22f);

    private Coin[] _coinStates;
    private Sparkle[] _sparkleStates;
    private readonly System.Random _random = new System.Random();
    private RectTransform _root;
    private int _coinCount;
    private int _sparkleCount;
    private float _elapsed;
    private float _duration;
    private float _strength;
    private bool _playing;

    /// <summary>
    /// Maps a multiplier to 0..1 on a log scale: 2 or less gives 0, 10 gives ln5/ln25 = 0.5, and 50
    /// or more gives 1. NaN and infinity give 0.
    /// </summary>
    public static float GetStrength(float multiplier)
    {
        if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) return 0f;
        return Mathf.Clamp01(Mathf.Log(Mathf.Max(2f, multiplier) / 2f) / Mathf.Log(25f));
    }

    private void Awake()
    {
        // The cast requires this object to carry a RectTransform; all positions are expressed in
        // its local space.
        _root = (RectTransform)transform;
        HideImages();
    }

    public void Play(float multiplier, Transform sourceA, Transform sourceB, Transform sourceC, Transform counter, RectTransform winningLine)
    {
        // Play can run before Awake, for example on an inactive object, so the root is resolved
        // here as well.
        if (_root == null) _root = (RectTransform)transform;
        HideImages();
        _elapsed = 0f;
        _strength = GetStrength(multiplier);
        float singleWaveDuration = Mathf.Clamp(Mathf.Lerp(minDuration, maxDuration, _strength), 0.15f, 1.15f);
        // A second, delayed wave happens only at or above secondWaveMultiplier, and its delay is
        // held to 0..0.25 s.
        float waveDuration = multiplier >= secondWaveMultiplier ? Mathf.Clamp(waveDelay, 0f, 0.25f) : 0f;
        _duration = singleWaveDuration + waveDuration;
        // Strength 0 gives minCoins (9 by default) and strength 1 gives maxCoins (24). The result
        // is capped by the coins array, so missing slots never get indexed.
        _coinCount = Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(minCoins, maxCoins, _strength)), 0, Mathf.Min(24, coins != null ? coins.Length : 0));
        _sparkleCount = Mathf.Min(sparkles != null ? sparkles.Length : 0, Mathf.RoundToInt(Mathf.Lerp(3f, 8f, _strength)));
        _coinStates = new Coin[_coinCount];
        _sparkleStates = new Sparkle[_sparkleCount];
        Vector3 first = LocalPoint(sourceA);
        Vector3 second = LocalPoint(sourceB);
        Vector3 third = LocalPoint(sourceC);
        // Without a counter, sparkles cluster on the second source instead.
        Vector3 counterPos = counter != null ? LocalPoint(counter) : second;
        for (var i = 0; i < _coinCount; i++)
        {
            // With a second wave, the first wave takes half the coins, rounded up: 9 coins split
            // into 5 immediate and 4 delayed by waveDuration.
            int firstStageCount = waveDuration > 0f ? (_coinCount + 1) / 2 : _coinCount;
            bool secondStage = i >= firstStageCount;
            int stagePosition = secondStage ? i - firstStageCount : i;
            int stageCount = secondStage ? _coinCount - firstStageCount : firstStageCount;
            // Spreads a wave evenly from -1 to 1 across its coins. For 5 coins this gives -1,
            // -0.5, 0, 0.5, 1, which fans their horizontal velocity. A lone coin gets 0.
            float spread = stageCount > 1 ? stagePosition / (stageCount - 1f) * 2f - 1f : 0f;
            // Origins cycle through the three sources by index, and the spin direction alternates
            // between even and odd coins.
            _coinStates[i] = new Coin
            {
                origin = i % 3 == 0 ? first : i % 3 == 1 ? second : third,
                velocity = new Vector2(spread * Mathf.Lerp(48f, 86f, _strength) + Range(-14f, 14f), Range(75f, 105f) + _strength * 24f),
                delay = secondStage ? waveDuration : 0f,
                duration = singleWaveDuration * Range(0.84f, 1f),
                size = Range(0.85f, 1.1f) * Mathf.Lerp(1f, 1.28f, _strength),
                rotation = Range(-25f, 25f),
                spin = Range(110f, 240f) * (i % 2 == 0 ? 1f : -1f)
            };
        }
        for (var i = 0; i < _sparkleCount; i++)
        {
            // Every third sparkle starts at the second source and the rest at the counter, each
            // jittered. Even-indexed sparkles wait for the second wave.
            _sparkleStates[i] = new Sparkle
            {
                origin = (i % 3 == 0 ? second : counterPos) + new Vector3(Range(-28f, 28f), Range(-11f, 16f), 0f),
                delay = Range(0.04f, 0.25f) + (i % 2 == 0 ? waveDuration : 0f),
                duration = Range(0.3f, 0.5f),
                size = Range(0.8f, 1.25f) * Mathf.Lerp(1f, 1.25f, _strength),
                rotation = Range(-20f, 20f)
            };
        }
        ConfigureShine(winningLine);
        _playing = true;
        Draw();
    }

    /// <summary>
    /// A null source maps to the root's local origin.
    /// </summary>
    private Vector3 LocalPoint(Transform source)
    {
        return source != null ? _root.InverseTransformPoint(source.position) : Vector3.zero;
    }

    /// <summary>
    /// Measures the winning line in root-local space from its four world corners, then centres and
    /// sizes the mask to that box. The shine gets 10% of the line width (at least 8) and twice its
    /// height. Leaving _lineWidth at 0 turns the sweep off in Draw.
    /// </summary>
    private void ConfigureShine(RectTransform line)
    {
        if (shine == null || shineMask == null) return;
        _lineWidth = 0f;
        if (line == null) return;
        line.GetWorldCorners(_corners);
        Vector3 min = _root.InverseTransformPoint(_corners[0]);
        Vector3 max = min;
        for (int i = 1; i < _corners.Length; i++)
        {
            Vector3 point = _root.InverseTransformPoint(_corners[i]);
            min = Vector3.Min(min, point);
            max = Vector3.Max(max, point);
        }
        _lineWidth = Mathf.Max(1f, max.x - min.x);
        _lineHeight = Mathf.Max(1f, max.y - min.y);
        shineMask.position = _root.TransformPoint((min + max) * .5f);
        shineMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _lineWidth);
        shineMask.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _lineHeight);
        shine.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(8f, _lineWidth * .10f));
        shine.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _lineHeight * 2f);
    }

    private float _lineWidth;
    [SerializeField] private Image shine;
    [SerializeField] private RectTransform shineMask;
    private readonly Vector3[] _corners = new Vector3[4];
    private float _lineHeight;

    private void Update()
    {
        // A zero deltaTime, as when paused, freezes the effect.
        if (!_playing || Time.deltaTime <= 0f) return;
        _elapsed += Time.deltaTime;
        if (_elapsed >= _duration)
        {
            _playing = false;
            HideImages();
            Destroy(gameObject);
            return;
        }
        Draw();
    }

    /// <summary>
    /// Coins follow projectile motion, origin + v·t − ½·g·t², where t is age after the coin's
    /// delay. A negative age keeps a coin invisible at its start.
    /// </summary>
    private void Draw()
    {
        for (var i = 0; i < _coinCount; i++)
        {
            var image = coins[i];
            if (image == null) continue;
            Coin state = _coinStates[i];
            float age = _elapsed - state.delay;
            float progress = Mathf.Clamp01(age / state.duration);
            // Fades in over 0.035 s and out over the last 30% of the coin's life. At progress 0.85
            // the opacity is 0.15 / 0.3 = 0.5.
            float opacity = age < 0f ? 0f : Mathf.Clamp01(age / 0.035f) * Mathf.Clamp01((1f - progress) / 0.3f);
            Vector3 local = state.origin + new Vector3(state.velocity.x * age, state.velocity.y * age - .5f * Mathf.Max(0f, gravity) * age * age, 0f);
            image.rectTransform.position = _root.TransformPoint(local);
            // Squeezes the X scale between 0.18 and 1 to mimic a coin flipping edge-on. The index
            // offsets the phase so coins don't flip in unison.
            float flutter = .18f + .82f * Mathf.Abs(Mathf.Cos(age * 13f + i));
            image.rectTransform.localScale = new Vector3(flutter * state.size, state.size, 1f);
            image.rectTransform.localEulerAngles = new Vector3(0f, 0f, state.rotation + state.spin * age);
            Tint(image, coinTint, opacity);
        }
        for (var i = 0; i < _sparkleCount; i++)
        {
            var image = sparkles[i];
            if (image == null) continue;
            Sparkle state = _sparkleStates[i];
            float age = _elapsed - state.delay;
            // Visibility follows a half sine, rising from 0 to 1 and back to 0 over the sparkle's
            // duration. It also shrinks the sparkle to 45% at the ends, while the sparkle rises 7
            // units and turns 35° per second.
            float visibility = age < 0f || age >= state.duration ? 0f : Mathf.Sin(age / state.duration * Mathf.PI);
            image.rectTransform.position = _root.TransformPoint(state.origin + Vector3.up * Mathf.Max(0f, age) * 7f);
            image.rectTransform.localScale = Vector3.one * state.size * (.45f + .55f * visibility);
            image.rectTransform.localEulerAngles = new Vector3(0f, 0f, state.rotation + Mathf.Max(0f, age) * 35f);
            Tint(image, sparkleTint, visibility);
        }
        if (shine != null && shineMask != null && _lineWidth > 0f)
        {
            // Sweeps from −0.7 to +0.7 of the line width between 0.04 s and 0.39 s. Brightness
            // peaks mid-sweep and is scaled from 0.7 to 1 by strength.
            float sweepProgress = Mathf.Clamp01((_elapsed - .04f) / .35f);
            shine.rectTransform.localPosition = new Vector3(Mathf.Lerp(-_lineWidth * .7f, _lineWidth * .7f, sweepProgress), 0f, 0f);
            Tint(shine, shineTint, Mathf.Sin(sweepProgress * Mathf.PI) * Mathf.Lerp(.7f, 1f, _strength));
        }
    }

    /// <summary>
    /// Uniform random value between min and max.
    /// </summary>
    private float Range(float min, float max) { return Mathf.Lerp(min, max, (float)_random.NextDouble()); }

    private static void Tint(Image image, Color tint, float opacity)
    {
        // Turns raycasting off so effect images never block clicks on the UI beneath them. The
        // tint's alpha is then scaled by opacity.
        image.raycastTarget = false;
        tint.a *= Mathf.Clamp01(opacity);
        image.color = tint;
    }

    private void HideImages()
    {
        if (coins != null)
            foreach (var image in coins) if (image != null) Tint(image, coinTint, 0f);
        if (sparkles != null)
            foreach (var image in sparkles) if (image != null) Tint(image, sparkleTint, 0f);
        if (shine != null) Tint(shine, shineTint, 0f);
    }

    private void OnDisable()
    {
        // Destroys the object only if it was disabled mid-play; an idle instance is just hidden.
        bool playing = _playing;
        _playing = false;
        HideImages();
        if (playing) Destroy(gameObject);
    }

    /// <summary>
    /// Launch values rolled once in Play and read on every Draw.
    /// </summary>
    private struct Coin
    {
        public Vector3 origin;
        public Vector2 velocity;
        public float delay;
        public float duration;
        public float size;
        public float rotation;
        public float spin;
    }

    private struct Sparkle
    {
        public Vector3 origin;
        public float delay;
        public float duration;
        public float size;
        public float rotation;
    }
}
