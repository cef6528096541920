/*
 * Ties a cutscene PlayableDirector to its side effects. It follows the Director's played and
 * stopped events and copies the animated strength fields into shared fullscreen materials after
 * each animation pass, restoring their captured values afterwards. It also plays one-shot sounds
 * and a blackout fade from Timeline signals. At StartCredits it unlocks the ending, holds the
 * final poses and shows the results. UseDirector swaps in a new Director and resets all of this
 * state, and the Animation Window preview drives the same material writes in edit mode.
 */
using System.Collections;
using PrimeTween;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UI;

/// <summary>Bridges a cutscene's track bindings, synchronized sound and cinematic post effects.</summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(Animator), typeof(AudioSource))]
public sealed class GameOverCutscene : MonoBehaviour, IAnimationWindowPreview {
    /// <summary>
    /// UseDirector can replace this at runtime. _subscribedDirector records the Director whose
    /// events were actually subscribed, so the handlers can be removed.
    /// </summary>
    [Header("Cutscene")]
    [SerializeField] PlayableDirector director;
    [SerializeField] AudioSource audioSource;
    /// <summary>
    /// Its _Strength is overwritten while playing or previewing. The original value is captured
    /// first and written back by RestoreMaterialValues.
    /// </summary>
    [SerializeField] Material fullscreenMaterial;

    [Header("Ending results")]
    [SerializeField] EndingResultsUI resultsUI;
    [SerializeField] EndingsManager endingsManager;
    [Header("Timeline blackout")]
    [Tooltip("A separate overlay, so a cutscene cannot cancel a menu or scene-transition fade.")]
    [SerializeField] Image cutsceneFade;
    [SerializeField, Min(0.01f)] float blackoutDuration = 0.35f;

    [Header("Fullscreen")]
    [SerializeField, Range(0f, 1f)] float strength;
    [Tooltip("Optional existing double-vision material. Animate alcoholStrength on the same root Timeline track.")]
    [SerializeField] Material alcoholMaterial;
    [SerializeField, Range(0f, 1f)] float alcoholStrength;
    static readonly int StrengthId = Shader.PropertyToID("_Strength");

    float _originalStrength;
    Material _capturedMaterial;
    Material _capturedAlcoholMaterial;
    float _originalAlcoholStrength;
    PlayableDirector _subscribedDirector;
    bool _previewing;
    /// <summary>
    /// _runtimeStopped blocks animation-pass writes after a stop until playback or ApplyFullscreen
    /// resumes them. _runtimeControlling lets writes continue even when the graph is not valid.
    /// </summary>
    bool _runtimeControlling;
    bool _runtimeStopped;
    /// <summary>
    /// Once set, this blocks blackout fades and a second StartCredits, and leaves the ending music
    /// playing when the Director stops.
    /// </summary>
    bool _resultsShown;
    Coroutine _resultsRoutine;
    Tween _blackoutTween;
    readonly EndingAnimationLoops _heldPoses = new EndingAnimationLoops();

    void Reset() {
        director = GetComponentInChildren<PlayableDirector>(true);
        audioSource = GetComponent<AudioSource>();
    }

    void OnEnable() {
        _runtimeStopped = false;
        _resultsShown = false;
        if (audioSource == null) audioSource = GetComponent<AudioSource>();
        SubscribeDirector();
        if (Application.isPlaying) ClearBlackout();
    }

    void SubscribeDirector() {
        _subscribedDirector = director;
        if (_subscribedDirector == null) return;

        _subscribedDirector.played += OnDirectorPlayed;
        _subscribedDirector.stopped += OnDirectorStopped;
        // A Director that is already playing in Play mode is handled immediately, so the material
        // capture isn't missed.
        if (Application.isPlaying && _subscribedDirector.state == PlayState.Playing) OnDirectorPlayed(_subscribedDirector);
    }

    /// <summary>Replaces the placed Director and resets all its synchronized outputs.</summary>
    public void UseDirector(PlayableDirector selected) {
        // Everything is torn down while director still points at the old Director, because
        // StopSound searches its children. Only then is the new Director assigned and subscribed.
        if (!Application.isPlaying || selected == null) return;
        if (_resultsRoutine != null) StopCoroutine(_resultsRoutine);
        _resultsRoutine = null;
        _heldPoses.Dispose();
        UnsubscribeDirector();
        RestoreFullscreen();
        StopSound();
        ClearBlackout();
        director = selected;
        strength = 0f;
        alcoholStrength = 0f;
        _resultsShown = false;
        _runtimeStopped = false;
        SubscribeDirector();
    }

    void UnsubscribeDirector() {
        if (_subscribedDirector != null) {
            _subscribedDirector.played -= OnDirectorPlayed;
            _subscribedDirector.stopped -= OnDirectorStopped;
        }
        _subscribedDirector = null;
    }

    void OnDirectorPlayed(PlayableDirector _) {
        if (!Application.isPlaying) return;
        _runtimeStopped = false;
        _runtimeControlling = true;
        if (resultsUI != null) resultsUI.StopEndingMusic();
        CaptureMaterial();
    }

    void OnDirectorStopped(PlayableDirector _) {
        if (!Application.isPlaying) return;
        if (!_resultsShown && resultsUI != null) resultsUI.StopEndingMusic();
        _heldPoses.Dispose();
        RestoreFullscreen();
        StopSound();
        ClearBlackout();
    }

    void OnDidApplyAnimationProperties() {
        // Runs after animated properties are applied. Writes happen during preview, or in Play
        // mode when not stopped and either controlling or the graph is valid.
        if (_previewing || (Application.isPlaying && !_runtimeStopped && (_runtimeControlling || director != null && director.playableGraph.IsValid()))) ApplyFullscreen();
    }

    public void ApplyFullscreen() {
        if (!isActiveAndEnabled || !Application.isPlaying && !_previewing || !CaptureMaterial()) return;

        if (Application.isPlaying) {
            _runtimeStopped = false;
            _runtimeControlling = true;
        }
        _capturedMaterial.SetFloat(StrengthId, strength);
        if (alcoholMaterial != null && alcoholMaterial.HasProperty(StrengthId)) {
            // Switching to a new alcohol material restores the previous one, then saves the new
            // one's current value.
            if (_capturedAlcoholMaterial != alcoholMaterial) {
                RestoreAlcoholMaterial();
                _capturedAlcoholMaterial = alcoholMaterial;
                _originalAlcoholStrength = alcoholMaterial.GetFloat(StrengthId);
            }
            _capturedAlcoholMaterial.SetFloat(StrengthId, alcoholStrength);
        }
    }

    bool CaptureMaterial() {
        // The capture is kept while the field references the same material. If the field changed,
        // the old material is restored first. Returns false when the material is missing or lacks
        // _Strength.
        if (_capturedMaterial != null && _capturedMaterial == fullscreenMaterial) return true;

        RestoreMaterialValues();
        if (fullscreenMaterial == null || !fullscreenMaterial.HasProperty(StrengthId)) return false;
        _originalStrength = fullscreenMaterial.GetFloat(StrengthId);
        _capturedMaterial = fullscreenMaterial;
        return true;
    }

    /// <summary>Restores the captured materials, so a Play-mode run does not permanently alter a shared material.</summary>
    public void RestoreFullscreen() {
        // Marking runtime as stopped keeps later animation passes from writing again.
        _runtimeStopped = true;
        _runtimeControlling = false;
        RestoreMaterialValues();
    }

    void RestoreMaterialValues() {
        RestoreAlcoholMaterial();
        var material = _capturedMaterial;
        _capturedMaterial = null;
        if (material == null) return;
        material.SetFloat(StrengthId, _originalStrength);
    }

    void RestoreAlcoholMaterial() {
        if (_capturedAlcoholMaterial != null) _capturedAlcoholMaterial.SetFloat(StrengthId, _originalAlcoholStrength);
        _capturedAlcoholMaterial = null;
    }

    /// <summary>Signal receiver. Missing clip/source references are deliberate no-ops.</summary>
    public void PlaySound(AudioClip clip) {
        if (!Application.isPlaying || !isActiveAndEnabled || clip == null || audioSource == null || !audioSource.isActiveAndEnabled) return;
        audioSource.PlayOneShot(clip);
    }

    /// <summary>Stops all cutscene audio, including the Director's character sounds and ambience.</summary>
    public void StopSound() {
        if (audioSource != null) audioSource.Stop();
        if (director == null) return;
        foreach (var sound in director.GetComponentsInChildren<CharacterAudio>(true)) sound.StopAllSounds();
        foreach (var ambience in director.GetComponentsInChildren<CutsceneResultsAmbience>(true)) ambience.StopPlayback();
    }

    public void FadeToBlack() {
        FadeBlackout(1f);
    }

    public void FadeFromBlack() {
        FadeBlackout(0f);
    }

    void FadeBlackout(float alpha) {
        // Ignored once results are shown. A running fade is stopped so the latest signal wins, and
        // a visible target alpha brings the overlay to the front.
        if (!Application.isPlaying || !isActiveAndEnabled || _resultsShown || cutsceneFade == null) return;
        if (_blackoutTween.isAlive) _blackoutTween.Stop();
        cutsceneFade.gameObject.SetActive(true);
        if (alpha > 0f) cutsceneFade.transform.SetAsLastSibling();
        if (Mathf.Approximately(cutsceneFade.color.a, alpha)) return;
        _blackoutTween = Tween.Alpha(cutsceneFade, alpha, blackoutDuration, Ease.InOutSine);
    }

    void ClearBlackout() {
        if (_blackoutTween.isAlive) _blackoutTween.Stop();
        if (cutsceneFade == null) return;
        // Sets the alpha to zero instantly and stops the overlay catching clicks, but leaves its
        // GameObject active.
        cutsceneFade.raycastTarget = false;
        var color = cutsceneFade.color;
        color.a = 0f;
        cutsceneFade.color = color;
    }

    /// <summary>Signal receiver. Applies only the single ending's trophy, then keeps the last pose for results.</summary>
    public void StartCredits() {
        // Runs at most once per cutscene. The ending is unlocked before branching, so it counts
        // even when the game goes straight to the main menu.
        if (!Application.isPlaying || _resultsShown || _resultsRoutine != null) return;
        var newTrophy = MorningSave.UnlockEnding("depression");

        if (resultsUI != null && resultsUI.isActiveAndEnabled) {
            _resultsRoutine = StartCoroutine(ShowResultsAfterEvaluation(newTrophy));
            return;
        }

        if (PauseController.Instance == null) {
            Debug.LogError("Cannot leave the cutscene: PauseController is missing from the scene.", this);
            return;
        }
        PauseController.Instance.GoToMainMenu();
    }

    IEnumerator ShowResultsAfterEvaluation(bool newTrophy) {
        // Bindings can change their final local pose during the end-of-frame evaluation.
        yield return null;
        // The handle is cleared first, so later stop calls skip a finished routine. The Director
        // is paused before its current poses are captured.
        _resultsRoutine = null;
        _resultsShown = true;
        if (director != null) {
            director.Pause();
            _heldPoses.HoldCurrentPoses(director);
        }
        // Keeps the last animated fullscreen values on screen while paused. The results ambience
        // then resumes from the Director's time after the other sounds stop.
        ApplyFullscreen();
        StopSound();
        if (director != null) {
            foreach (var ambience in director.GetComponentsInChildren<CutsceneResultsAmbience>(true)) ambience.ContinueFromTimeline(director);
        }
        ClearBlackout();
        resultsUI.Show("Ending: Depression", endingsManager != null ? endingsManager.CaptureStatistics() : default,
            "depression", newTrophy);
    }

    /// <summary>
    /// Capturing here saves the material's original value before preview writes change it.
    /// </summary>
    public void StartPreview() {
        if (!isActiveAndEnabled || Application.isPlaying) return;
        _previewing = true;
        CaptureMaterial();
    }

    public void StopPreview() {
        _previewing = false;
        RestoreMaterialValues();
    }

    /// <summary>
    /// The preview graph passes through unchanged. Preview effects come only from
    /// OnDidApplyAnimationProperties.
    /// </summary>
    public Playable BuildPreviewGraph(PlayableGraph graph, Playable inputPlayable) {
        return inputPlayable;
    }

    public void UpdatePreviewGraph(PlayableGraph graph) { }

    /// <summary>
    /// Material values are restored even in edit mode, so a shared material keeps its saved value.
    /// </summary>
    void OnDisable() {
        if (_resultsRoutine != null) StopCoroutine(_resultsRoutine);
        _resultsRoutine = null;
        _heldPoses.Dispose();
        UnsubscribeDirector();
        _previewing = false;
        RestoreFullscreen();
        if (Application.isPlaying) {
            if (!_resultsShown && resultsUI != null) resultsUI.StopEndingMusic();
            StopSound();
            ClearBlackout();
        }
    }
}
