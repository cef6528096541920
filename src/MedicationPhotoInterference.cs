/*
 * Once a timeline passes a start time, drives a fullscreen material's strength and a looping
 * ambience volume from envelopes. The envelopes rise while a photo renderer is visible and fall
 * while it is hidden. Step moves a 0..1 envelope at the attack or release rate, and StepAudio adds
 * a hold so the sound lingers briefly after the photo disappears. OnEnable captures the material
 * and sets up the audio source, and LateUpdate applies both envelopes each frame. Before the start
 * time, and on disable, the original strength is restored and the audio stops.
 */
using UnityEngine;
using UnityEngine.Playables;
[DisallowMultipleComponent]
public sealed class MedicationPhotoInterference : MonoBehaviour
{
    private static readonly int StrengthId = Shader.PropertyToID("_Strength");
    [SerializeField, Min(0f)] private float startTime = 20f;
    [SerializeField] private PlayableDirector director;
    [SerializeField] private Renderer photoRenderer;
    [SerializeField] private Material fullscreenMaterial;
    [SerializeField, Range(0f, 1f)] private float maxStrength = 0.45f;
    [SerializeField, Min(0f)] private float attackDuration = 0.025f;
    [SerializeField, Min(0f)] private float releaseDuration = 0.1f;
    [Header("Dedicated ambience source"), SerializeField] private AudioSource ambienceSource;
    [SerializeField] private AudioClip ambienceLoop;
    [SerializeField, Range(0f, 1f)] private float ambienceVolume = 0.06f;
    [SerializeField, Min(0f)] private float audioHoldDuration = 0.15f;
    [SerializeField, Min(0f)] private float audioReleaseDuration = 0.15f;
    private Material _capturedMaterial;
    private AudioSource _playingSource;
    private float _originalStrength;
    private float _envelope;
    private float _audioEnvelope;
    private float _audioHoldRemaining;
    private bool _audioStarted;
    private bool _runtimeActive;

    private void OnEnable()
    {
        // Setup runs only in play mode. _runtimeActive records that it ran, so LateUpdate and
        // OnDisable do nothing otherwise.
        if (!Application.isPlaying) { return; }
        _runtimeActive = true;
        _envelope = 0f;
        _audioEnvelope = 0f;
        _audioHoldRemaining = 0f;
        _audioStarted = false;
        if (fullscreenMaterial != null && fullscreenMaterial.HasProperty(StrengthId))
        {
            // The material is captured only when it has a _Strength property, and its original
            // value is kept so it can be written back.
            _capturedMaterial = fullscreenMaterial;
            _originalStrength = fullscreenMaterial.GetFloat(StrengthId);
        }
        // Without a usable source and clip, the visual effect still runs and the audio is skipped.
        if (ambienceSource == null || ambienceLoop == null || !ambienceSource.isActiveAndEnabled) { return; }
        _playingSource = ambienceSource;
        _playingSource.Stop();
        _playingSource.playOnAwake = false;
        _playingSource.loop = true;
        _playingSource.spatialBlend = 0f;
        _playingSource.dopplerLevel = 0f;
        _playingSource.volume = 0f;
        // The source is set up as a silent, non-positional loop; LateUpdate starts it and raises
        // its volume.
        _playingSource.clip = ambienceLoop;
    }

    private void LateUpdate()
    {
        if (!_runtimeActive || !Application.isPlaying)
        {
            return;
        }
        // With no director, or while the timeline is before startTime, everything is held at rest.
        // If the timeline moves back past startTime, the audio is stopped and will start again
        // later.
        if (director == null || director.time < startTime)
        {
            ResetPlayback();
            return;
        }
        if (_playingSource != null && !_audioStarted)
        {
            _playingSource.Play();
            _audioStarted = true;
        }
        bool visible = photoRenderer != null && photoRenderer.enabled && photoRenderer.gameObject.activeInHierarchy;
        // Unscaled time keeps the envelopes moving while the time scale is slowed or zero.
        _envelope = Step(_envelope, visible, Time.unscaledDeltaTime, attackDuration, releaseDuration);
        _audioEnvelope = StepAudio(_audioEnvelope, visible, Time.unscaledDeltaTime, attackDuration, audioReleaseDuration, audioHoldDuration, ref _audioHoldRemaining);
        if (_capturedMaterial != null)
        {
            // Interpolates from the original strength toward maxStrength, never below the
            // original. With an original of 0.2, a max of 0.45 and an envelope of 0.5, the result
            // is 0.325.
            _capturedMaterial.SetFloat(StrengthId, Mathf.Lerp(_originalStrength, Mathf.Max(_originalStrength, maxStrength), _envelope));
        }
        if (_playingSource != null)
        {
            _playingSource.volume = ambienceVolume * _audioEnvelope;
        }
    }

    /// <summary>
    /// The envelope covers the full 0..1 range in one duration, so with an attack of 0.025 a 0.01 s
    /// frame raises it by 0.4. A zero duration jumps straight to the target.
    /// </summary>
    public static float Step(float current, bool visible, float deltaTime, float attack, float release)
    {
        float duration = visible ? attack : release;
        if (duration <= 0f) { return visible ? 1f : 0f; }
        return Mathf.MoveTowards(Mathf.Clamp01(current), visible ? 1f : 0f, Mathf.Max(0f, deltaTime) / duration);
    }
    /// <summary>
    /// While visible, the hold is refilled and the envelope rises. When hidden, the part of the
    /// frame covered by the remaining hold still rises, and only the rest falls. With a hold of
    /// 0.15 and a 0.2 s frame, 0.05 s of release is applied.
    /// </summary>
    public static float StepAudio(float current, bool visible, float deltaTime, float attack, float release, float holdDuration, ref float holdRemaining)
    {
        deltaTime = Mathf.Max(0f, deltaTime);
        if (visible)
        {
            holdRemaining = Mathf.Max(0f, holdDuration);
            return Step(current, true, deltaTime, attack, release);
        }
        float holdTime = Mathf.Min(deltaTime, Mathf.Max(0f, holdRemaining));
        holdRemaining = Mathf.Max(0f, holdRemaining - deltaTime);
        if (holdTime > 0f) { current = Step(current, true, holdTime, attack, release); }
        float releaseTime = deltaTime - holdTime;
        return releaseTime > 0f ? Step(current, false, releaseTime, attack, release) : current;
    }
    private void ResetPlayback()
    {
        _envelope = 0f;
        _audioEnvelope = 0f;
        _audioHoldRemaining = 0f;
        if (_capturedMaterial != null) { _capturedMaterial.SetFloat(StrengthId, _originalStrength); }
        if (_playingSource != null)
        {
            _playingSource.volume = 0f;
            // Stop is called only after Play, so a source at rest is not stopped again every
            // frame.
            if (_audioStarted) { _playingSource.Stop(); }
        }
        _audioStarted = false;
    }
    private void OnDisable()
    {
        if (!_runtimeActive)
        {
            return;
        }
        _runtimeActive = false;
        ResetPlayback();
        // Dropping the references makes a later OnEnable capture the material's current strength
        // again.
        _capturedMaterial = null;
        _playingSource = null;
    }
}
