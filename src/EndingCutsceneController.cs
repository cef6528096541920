/*
 * Runs an ending in stages chained by callbacks: Play records the chosen scene and blocks input,
 * the opaque fade calls BeginCovered to shut gameplay down, and the calendar transition calls
 * BeginCutscene, or BeginCovered calls it directly when no sleep UI is assigned. Timeline signals
 * later call FadeEndingLighting, ShakeCamera and ShowResults. The fields _active, _playing and
 * _resultsShown record how far the sequence has got. BeginCutscene and ShowResults ignore repeated
 * calls, and the signal handlers ignore calls made before the cutscene plays or after the results
 * appear. FinishAfterEvaluation either freezes the Timeline or keeps wrapping a chosen range
 * behind the results. OnDisable halts that routine and pauses the director.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

// Plays the authored ending performance in place of the black ending screen,
// reusing the gameplay manager's ending lifecycle and the sleep fade: gameplay
// is stopped under cover, the clock is shown advanced 9-10 months by the
// calendar transition, and the fade then reveals the cutscene. A Timeline
// signal calls ShowResults to display the regular results.

[DisallowMultipleComponent]
public sealed class EndingCutsceneController : MonoBehaviour
{
    /// <summary>
    /// One prepared ending, matched against the id passed to Play; the director, visual and
    /// lighting settings used by every later stage are read from the matched entry.
    /// </summary>
    [Serializable]
    private sealed class EndingScene
    {
        /// <summary>
        /// Compared with ordinary string equality, so case matters; when two entries share an id,
        /// Find returns the earlier one.
        /// </summary>
        public string endingId;
        /// <summary>
        /// CanPlay requires it to be active and enabled with a playable asset; its transform also
        /// supplies the pose the player is moved to under the cover.
        /// </summary>
        public PlayableDirector director;
        public GameObject visual;
        [Tooltip("Optional Timeline range in seconds to repeat behind the results, including its audio. Leave at zero to pause the Timeline.")]
        public Vector2 resultsLoop;
        [Tooltip("Start with the original scene lighting (blend 0), then wait for a FadeEndingLighting Timeline signal.")]
        public bool lightingFromSignal;
        [Tooltip("Continue the actors' looping animations while the results are shown. Disable when the actors have left the shot.")]
        public bool continueActorAnimations = true;
        [Min(-1), Tooltip("Index in EnvironmentLightingManager presets. -1 keeps the current lighting.")]
        public int lightingPreset = -1;
        [Min(0), Tooltip("Duration of the lighting transition triggered by the Timeline signal.")]
        public float lightingTransitionDuration = 6f;
    }

    [Header("Prepared scenes")]
    [SerializeField] private EndingScene[] endings;
    [SerializeField] private EndingResultsUI resultsUI;
    [SerializeField] private UIManager uiManager;
    [SerializeField] private EnvironmentLightingManager environmentLighting;

    [Header("Timeline camera shake")]
    [SerializeField, Min(0f)] private float cameraShakeStrength = 0.01f;

    [Header("Time before the ending (existing sleep UI)")]
    [SerializeField] private SleepTransitionUI sleepTransition;
    [SerializeField, Range(0, 120)] private int monthsAheadMin = 9;
    [SerializeField, Range(0, 120)] private int monthsAheadMax = 10;
    [SerializeField, Min(0f)] private float calendarRollDuration = 6f;

    [Header("Gameplay to stop")]
    [SerializeField] private FatigueManager fatigueManager;
    [SerializeField] private EnvironmentEventManager environmentEvents;
    [SerializeField] private CleanlinessManager cleanlinessManager;
    [SerializeField] private DepressionVisuals depressionVisuals;
    [SerializeField] private DepressionMusic depressionMusic;
    [SerializeField] private AlcoholScreenEffect alcoholScreenEffect;
    [Tooltip("Gameplay HUD, minigame roots, room audio and gameplay cameras. Keep CameraBrain and Canvas_Clear active.")]
    [SerializeField] private GameObject[] hiddenObjects;

    /// <summary>
    /// Set by Play; no method of this class resets it, so once an ending starts IsActive stays true
    /// and CanPlay refuses any further ending.
    /// </summary>
    private EndingScene _active;
    private EndingStatistics _statistics;
    private string _title;
    /// <summary>
    /// Non-null while the results routine runs; it blocks further ShowResults calls and lets
    /// OnDisable stop the routine.
    /// </summary>
    private Coroutine _finishRoutine;
    private readonly EndingAnimationLoops _animationLoops = new EndingAnimationLoops();
    /// <summary>
    /// Set when BeginCutscene starts the Timeline; the signal handlers and ShowResults do nothing
    /// before this.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// Set once the results UI is shown; after that the lighting and shake signals are ignored.
    /// </summary>
    private bool _resultsShown;

    public bool IsActive => _active != null;

    // Ids of the prepared endings.
    public IEnumerable<string> PreparedEndingIds()
    {
        if (endings == null)
            yield break;
        foreach (var candidate in endings)
            if (candidate != null && !string.IsNullOrEmpty(candidate.endingId))
                yield return candidate.endingId;
    }

    private void Awake()
    {
        if (endings == null)
            return;
        foreach (var scene in endings)
            if (scene != null && scene.visual != null)
                scene.visual.SetActive(false);
    }

    private EndingScene Find(string endingId)
    {
        // A null or empty id finds nothing, which makes CanPlay fail for it.
        if (endings == null || string.IsNullOrEmpty(endingId))
            return null;
        foreach (var scene in endings)
            if (scene != null && scene.endingId == endingId)
                return scene;
        return null;
    }

    public bool CanPlay(string endingId)
    {
        var scene = Find(endingId);
        // Covers everything Play and the later stages dereference without their own null checks:
        // the results UI, the UI manager, and the scene's visual and director with its asset.
        return isActiveAndEnabled && !IsActive && resultsUI != null && resultsUI.isActiveAndEnabled
            && uiManager != null && scene != null && scene.visual != null
            && scene.director != null && scene.director.isActiveAndEnabled
            && scene.director.playableAsset != null;
    }

    public bool Play(string endingId, string title, EndingStatistics statistics)
    {
        // CanPlay is checked here as well, so Play returns false without side effects outside Play
        // Mode or when any requirement fails.
        if (!Application.isPlaying || !CanPlay(endingId))
            return false;
        _active = Find(endingId);
        _title = title;
        _statistics = statistics;

        // Input enters game-over mode and the Global and UI maps are disabled before the fade
        // starts, so no input acts while the screen darkens.
        InputManager.EnterGameOverMode();
        InputManager.Controls.Global.Disable();
        InputManager.Controls.UI.Disable();
        // Cover the screen, then continue once the fade is opaque.
        uiManager.FadeScreen(true, BeginCovered);
        return true;
    }

    private void BeginCovered()
    {
        // Returns when the component was disabled or no scene was chosen while the fade ran,
        // leaving gameplay untouched.
        if (!isActiveAndEnabled || _active == null)
            return;
        // Each gameplay system is optional and simply skipped when unassigned.
        if (fatigueManager != null)
        {
            fatigueManager.CancelPending();
            fatigueManager.enabled = false;
        }
        if (environmentEvents != null)
        {
            environmentEvents.EndDay();
            environmentEvents.enabled = false;
        }
        if (cleanlinessManager != null)
            cleanlinessManager.enabled = false;
        uiManager.EnterGameOver();

        if (hiddenObjects != null)
            foreach (var item in hiddenObjects)
                if (item != null)
                    item.SetActive(false);

        // The player is reached through the scene singleton; with no instance or no player the
        // whole player shutdown and the move are skipped.
        var player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        if (player != null)
        {
            if (player.TryGetComponent<PlayerInteractActive>(out var interactor))
            {
                interactor.SetUseEventsSuspended(true);
                interactor.DropHeldItemInstant();
                interactor.enabled = false;
            }
            // The true argument includes inactive children, so the object is found even when it is
            // already hidden.
            var gameplayInteraction = player.GetComponentInChildren<PlayerInteract>(true);
            if (gameplayInteraction != null)
                gameplayInteraction.gameObject.SetActive(false);
            if (player.TryGetComponent<PlayerController>(out var controller))
                controller.enabled = false;
            if (player.TryGetComponent<PlayerVisual>(out var visual))
            {
                visual.SetMeshVisibility(false);
                visual.enabled = false;
            }
            // Disabled before the move below; an enabled CharacterController can override a direct
            // change to the transform.
            if (player.TryGetComponent<CharacterController>(out var collider))
                collider.enabled = false;
            if (player.TryGetComponent<Animator>(out var animator))
                animator.enabled = false;
            if (player.TryGetComponent<CharacterAudio>(out var playerAudio))
                playerAudio.StopAllSounds();
            // Move the player to the director's pose while the screen is covered.
            player.transform.SetPositionAndRotation(_active.director.transform.position, _active.director.transform.rotation);
        }
        var cameras = CameraManager.Instance;
        if (cameras != null)
        {
            cameras.enabled = false;
            if (cameras.currentCamera != null)
                cameras.currentCamera.SetActive(false);
        }
        if (depressionVisuals != null) depressionVisuals.EnterGameOver();
        if (depressionMusic != null) depressionMusic.EnterGameOver();
        if (alcoholScreenEffect != null)
            alcoholScreenEffect.enabled = false;

        var inputControls = InputManager.Controls;
        // Enter the game-over input mode again after the gameplay player and
        // cameras have been disabled.
        InputManager.EnterGameOverMode();
        inputControls.Global.Disable();
        inputControls.UI.Disable();
        // A preset of -1 skips both branches and keeps the current lighting; FadeEndingLighting
        // checks the same value and does nothing then.
        if (environmentLighting != null && _active.lightingPreset >= 0)
        {
            if (_active.lightingFromSignal)
            {
                // Start from the original scene lighting; a Timeline signal
                // fades to the preset later.
                environmentLighting.RestoreDefault();
                environmentLighting.SelectPreset(_active.lightingPreset);
            }
            else
            {
                // Called without a duration, unlike the signal-driven fade, which passes
                // lightingTransitionDuration.
                environmentLighting.FadeToPreset(_active.lightingPreset);
            }
        }

        if (sleepTransition != null)
        {
            // Both bounds are clamped to 0-120 and the maximum is raised to the minimum: min 9 and
            // max 10 draw 9 or 10, while min 12 and max 5 make the maximum 12, so the draw is
            // always 12.
            int beforeMonth = Mathf.Clamp(monthsAheadMin, 0, 120);
            int afterMonth = Mathf.Clamp(monthsAheadMax, beforeMonth, 120);
            int monthsAhead = UnityEngine.Random.Range(beforeMonth, afterMonth + 1); // inclusive
            // BeginCutscene is the completion callback, so the cutscene starts only after the
            // calendar roll; the current time is captured first and then shown advanced.
            sleepTransition.PlayMonthsLater(SleepTransitionUI.Capture(TimeManager.Instance), monthsAhead,
                calendarRollDuration, BeginCutscene);
        }
        else
        {
            // Without the sleep UI the cutscene starts at once, still under the cover fade.
            BeginCutscene();
        }
    }

    private void BeginCutscene()
    {
        // _playing turns a second callback into a no-op, so the Timeline is not rewound and
        // restarted.
        if (!Application.isPlaying || !isActiveAndEnabled || _active == null || _playing)
            return;
        _active.visual.SetActive(true);
        // With wrap mode None the director plays the Timeline a single time; FinishAfterEvaluation
        // switches it to Hold when a results loop is used.
        _active.director.extrapolationMode = DirectorWrapMode.None;
        _active.director.time = 0d;
        _playing = true;

        // Start the ending music together with the Timeline, which plays once.
        resultsUI.PlayEndingMusic(_active.endingId);
        _active.director.Play();
        // Force the first pose now.
        _active.director.Evaluate();

        // The cover is faded away only after the first pose has been evaluated; no completion
        // callback is needed.
        uiManager.FadeScreen(false, null);
    }

    // Called from the Timeline: shows the results one frame later.
    public void ShowResults()
    {
        // Repeated signals start at most one routine, because a running routine or shown results
        // make later calls return.
        if (!Application.isPlaying || !_playing || _resultsShown || _finishRoutine != null)
            return;
        _finishRoutine = StartCoroutine(FinishAfterEvaluation());
    }

    public void FadeEndingLighting()
    {
        // It does not test lightingFromSignal itself; it only requires a preset of 0 or more, a
        // lighting manager and a playing cutscene whose results are not yet shown.
        if (!Application.isPlaying || !isActiveAndEnabled || !_playing || _resultsShown || _active == null
            || _active.lightingPreset < 0 || environmentLighting == null)
            return;
        environmentLighting.FadeToPreset(_active.lightingPreset, _active.lightingTransitionDuration);
    }

    // Called from a Timeline signal.
    public void ShakeCamera()
    {
        // A strength of zero turns shaking off; each accepted call passes a fixed 0.3 as the
        // second argument.
        if (!Application.isPlaying || !isActiveAndEnabled || !_playing || _resultsShown || cameraShakeStrength <= 0f)
            return;
        if (CameraManager.Instance != null)
            CameraManager.Instance.ShakeCamera(cameraShakeStrength, 0.3f);
    }

    private IEnumerator FinishAfterEvaluation()
    {
        yield return null; // wait one frame, then show the result UI

        // Returns if no scene is active or the results were shown during the waited frame.
        if (_active == null || _resultsShown)
            yield break;
        _resultsShown = true;
        // Its bool result goes straight to resultsUI.Show as the final argument.
        bool newUnlock = MorningSave.UnlockEnding(_active.endingId);
        var director = _active.director;
        var loop = _active.resultsLoop;
        // A default (0, 0) range fails y > x, so the Timeline is paused instead of looped.
        bool loopResults = director != null && loop.x >= 0f && loop.y > loop.x && loop.y <= director.duration;
        // Without a loop the Timeline stays paused where the signal fired, and the animation loops
        // can keep actors moving on that pose.
        if (director != null && !loopResults)
        {
            director.Pause();
            if (_active.continueActorAnimations)
                _animationLoops.Start(director);
        }
        resultsUI.Show(_title, _statistics, _active.endingId, newUnlock);

        if (loopResults)
        {
            double duration = loop.y - loop.x;
            // Hold keeps the director on its last frame, so a loop ending at the duration still
            // wraps.
            director.extrapolationMode = DirectorWrapMode.Hold;
            // Runs every frame for as long as the director exists; otherwise only StopCoroutine in
            // OnDisable ends it.
            while (director != null)
            {
                if (director.time >= loop.y)
                {
                    // Keeps the overshoot when wrapping: with the range (4, 10) and time 10.3 it
                    // jumps to 4.3, and with time 23 it becomes 4 + 13 % 6 = 5.
                    director.time = loop.x + (director.time - loop.y) % duration;
                    director.Evaluate(); // re-pose on the wrap frame
                }
                yield return null;
            }
        }
        // Reached after a non-looping result or once the director is destroyed.
        _finishRoutine = null;
    }

    /// <summary>
    /// The test entries below send a preview through GameManager with a hard-coded ending id and
    /// title; each does nothing outside Play Mode or without a GameManager instance.
    /// </summary>
    [ContextMenu("Test alcohol ending (Play Mode)")]
    private void TestAlcoholEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("alcohol", "Ending: Alcoholism");
    }

    [ContextMenu("Test casino ending (Play Mode)")]
    private void TestCasinoEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("gambling", "Ending: Gambling Addiction");
    }

    [ContextMenu("Test drug ending (Play Mode)")]
    private void TestDrugEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("drugs", "Ending: Drug Addiction");
    }

    [ContextMenu("Test shut-in ending (Play Mode)")]
    private void TestShutInEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("cathub", "Ending: Shut-In");
    }

    [ContextMenu("Test poor work ending (Play Mode)")]
    private void TestPoorWorkEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("work", "Ending: A Dead-End Job");
    }

    [ContextMenu("Test medium work ending (Play Mode)")]
    private void TestMediumWorkEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("work_medium", "Ending: A Steady Job");
    }

    [ContextMenu("Test rich work ending (Play Mode)")]
    private void TestRichWorkEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("work_good", "Ending: A Dream Job");
    }

    [ContextMenu("Test medication ending (Play Mode)")]
    private void TestMedicationEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("medication", "Ending: Medication Dependence");
    }

    [ContextMenu("Test overeating ending (Play Mode)")]
    private void TestOvereatingEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        GameManager.Instance.PreviewEndingCutscene("overeating", "Ending: Overeating");
    }

    [ContextMenu("Test agoraphobia ending (Play Mode)")]
    private void TestAgoraphobiaEnding()
    {
        if (!Application.isPlaying || GameManager.Instance == null)
            return;
        // The agoraphobia preview uses the id "fallback", the same id EndingRunReport gives its
        // own statistic rows.
        GameManager.Instance.PreviewEndingCutscene("fallback", "Ending: Agoraphobia");
    }

    private void OnDisable()
    {
        // Stop the music and the results routine, and leave the Timeline paused.
        if (_playing && !_resultsShown && resultsUI != null)
            resultsUI.StopEndingMusic();
        // Stopping the routine also ends any results loop and leaves the director at its current
        // time.
        if (_finishRoutine != null)
            StopCoroutine(_finishRoutine);
        _finishRoutine = null;
        // Disposed whether or not the loops were started.
        _animationLoops.Dispose();
        // Pause keeps the director's graph and current time, unlike Stop.
        if (_playing && _active != null && _active.director != null)
            _active.director.Pause();
    }
}
