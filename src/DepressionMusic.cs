/*
 * Scales background music by happiness: the strongest happiness category maps to a multiplier on
 * the volume the AudioSource had when first found, and the anti-depression status effect lifts it
 * back to full. ApplyState sets the multiplier and target, while Update polls the effect and
 * advances smoothstep fades over fadeDuration. EnterGameOver mutes the source and makes both
 * ignore further changes.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DepressionMusic : MonoBehaviour
{
    [SerializeField] private AudioSource musicSource;
    [SerializeField] private StatusEffectDefinition antiDepressEffect;
    [SerializeField, Min(0f)] private float fadeDuration = 2f;
    [SerializeField, Min(0)] private int silentAtMaxHappyPoints = 2;

    /// <summary>
    /// Volume multiplier from happiness, 0 silent to 1 full; ignored while the anti-depression
    /// effect is active.
    /// </summary>
    private float _depressionMultiplier = 1f;

    /// <summary>
    /// AudioSource volume captured at first initialization; every target is a fraction of it.
    /// </summary>
    private float _baseVolume;
    private float _startVolume;
    private float _targetVolume;
    private float _fadeElapsed;
    private bool _initialized;
    private bool _hasState;
    private bool _fading;
    private bool _antiDepressActive;
    /// <summary>
    /// Once set, ApplyState and Update do nothing and the volume stays at zero.
    /// </summary>
    private bool _gameOver;

    public void EnterGameOver()
    {
        _gameOver = true;
        _fading = false;
        if (Initialize())
            musicSource.volume = 0f;
    }

    private void Awake()
    {
        Initialize();
    }

    private void Reset()
    {
        musicSource = GetComponent<AudioSource>();
    }

    /// <summary>
    /// Finds the AudioSource once and caches its volume; later calls only report whether the source
    /// still exists.
    /// </summary>
    private bool Initialize()
    {
        if (_initialized)
            return musicSource != null;

        if (musicSource == null)
            musicSource = GetComponent<AudioSource>();

        if (musicSource == null)
            return false;

        _baseVolume = musicSource.volume;
        _initialized = true;
        return true;
    }

    /// <param name="maxHappyPoints">
    /// The strongest stored happiness category, not the current sum.
    /// </param>
    public void ApplyState(int maxHappyPoints, int happyPointsCap, bool immediate = false)
    {
        if (_gameOver) return;
        var cap = Mathf.Max(0, happyPointsCap);
        var strongestCategory = Mathf.Clamp(maxHappyPoints, 0, cap);
        // Silent up to silentAtMaxHappyPoints, then linear up to the cap. With cap 10 and silent
        // point 2, a strongest category of 6 gives (6-2)/(10-2) = 0.5; a cap at or below the
        // silent point always gives 0.
        _depressionMultiplier = cap <= silentAtMaxHappyPoints
            ? 0f
            : Mathf.Clamp01((float)(strongestCategory - silentAtMaxHappyPoints) / (cap - silentAtMaxHappyPoints));

        if (!Initialize())
            return;

        _antiDepressActive = IsAntiDepressActive();
        RefreshTarget(immediate);
    }

    private bool IsAntiDepressActive()
    {
        var gameManager = GameManager.Instance;
        return antiDepressEffect != null && gameManager != null &&
               gameManager.StatusEffects != null && gameManager.StatusEffects.State.Contains(antiDepressEffect);
    }

    private void RefreshTarget(bool immediate = false)
    {
        var target = _baseVolume * (_antiDepressActive ? 1f : _depressionMultiplier);
        // Skips restarting a fade already heading to the same volume; the first call and immediate
        // calls always apply.
        if (_hasState && !immediate && Mathf.Approximately(_targetVolume, target))
            return;

        _startVolume = musicSource.volume;
        _targetVolume = target;
        _fadeElapsed = 0f;
        // The first state and immediate requests jump straight to the target instead of fading.
        _fading = _hasState && !immediate && fadeDuration > 0f;
        _hasState = true;

        if (!_fading)
            musicSource.volume = _targetVolume;
    }

    private void Update()
    {
        if (_gameOver) return;
        if (!_hasState || musicSource == null)
            return;

        // Polled each frame so the effect can start or end without a new ApplyState call.
        var antiDepressActive = IsAntiDepressActive();
        if (_antiDepressActive != antiDepressActive)
        {
            _antiDepressActive = antiDepressActive;
            RefreshTarget();
        }

        if (!_fading)
            return;

        _fadeElapsed += Time.deltaTime;
        var progress = fadeDuration > 0f ? Mathf.Clamp01(_fadeElapsed / fadeDuration) : 1f;
        // SmoothStep eases the fade in and out between the start and target volumes.
        musicSource.volume = Mathf.Lerp(_startVolume, _targetVolume, Mathf.SmoothStep(0f, 1f, progress));

        if (progress >= 1f)
        {
            musicSource.volume = _targetVolume;
            _fading = false;
        }
    }
}
