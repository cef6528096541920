/*
 * Runs a timed tapping exercise on an animated dummy. After a UI countdown, each round has a lift
 * where taps raise progress against a steady drain, a short hold at the peak, and a lowering where
 * taps keep a falling pointer inside a target zone while progress fills. Staying outside the zone
 * too long fails the round, adds a time penalty and plays a quick drop. After the configured
 * number of rounds, the elapsed time becomes a star score and a possible personal best. Update
 * advances the phases each frame, the input handlers react to taps and closing, and LateUpdate
 * shakes a separate parent.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public class WorkoutMiniGame : MonoBehaviour, IMiniGame
{
    /// <summary>
    /// The two state hashes include the layer path, which is the form HasState and Play take for
    /// layer 0.
    /// </summary>
    private static readonly int ProgressId = Animator.StringToHash("WorkoutProgress");
    private static readonly int LiftId = Animator.StringToHash("Base Layer.Workout_Lift");
    private static readonly int LowerId = Animator.StringToHash("Base Layer.Workout_Lower");

    [Header("Required free space")]
    [SerializeField] private MiniGameSpace spaceRequirements = new MiniGameSpace(
        new Bounds(new Vector3(0f, 0.99f, 0.2f), new Vector3(1.3f, 1.8f, 1.5f)));
    public MiniGameSpace SpaceRequirements => spaceRequirements;
    private void OnDrawGizmosSelected() => spaceRequirements?.DrawGizmos(transform);

    [Header("References")]
    [SerializeField] private WorkoutMiniGameUI uiPrefab;
    [SerializeField] private Transform dummyVisual;
    [SerializeField] private Transform shakeRoot;
    [SerializeField] private ParticleSystem liftRewardPrefab;
    [SerializeField] private Transform rewardSocket;
    [SerializeField] private CharacterAudio uiAudio;
    [SerializeField] private CharacterAudio dummyAudio;
    [SerializeField] private StatusEffectDefinition tiredEffect;
    public StatusEffectDefinition TiredEffect => tiredEffect;

    [Header("Exercise")]
    [SerializeField, Min(1)] private int rounds = 3;
    [SerializeField, Min(0.01f)] private float liftPerTap = 0.13f;
    [SerializeField, Min(0f)] private float liftDrainPerSecond = 0.08f;
    [SerializeField, Min(0f)] private float peakHoldSeconds = 0.35f;
    [SerializeField, Min(0.1f)] private float loweringSeconds = 4.0f;
    [SerializeField, Min(0.01f)] private float pointerPerTap = 0.13f;
    [SerializeField, Min(0f)] private float pointerFallPerSecond = 0.25f;
    [SerializeField, Min(0.1f)] private float outsideZoneTimeout = 1.25f;
    [SerializeField, Min(0f)] private float failurePenaltySeconds = 5f;
    [SerializeField, Min(0.01f)] private float failedDropSeconds = 0.18f;
    [SerializeField, Min(0f)] private float betweenRoundsSeconds = 0.4f;
    [SerializeField, Min(0.1f)] private float countdownStepSeconds = 0.7f;

    [Header("Result")]
    [SerializeField] private string actionId = "Workout";
    [SerializeField, Min(0f)] private float threeStarTime = 25f;
    [SerializeField, Min(0f)] private float twoStarTime = 40f;

    [Header("Dummy effort (on a separate parent)")]
    [SerializeField, Min(0f)] private float shakePosition = 0.006f;
    [SerializeField, Min(0f)] private float shakeRotation = 0.65f;
    [SerializeField, Min(0f)] private float shakeFrequency = 14f;
    [SerializeField, Min(0f)] private float effortSoundInterval = 0.8f;

    /// <summary>
    /// Normal flow is Countdown, Lift, Peak, Lower, RoundEnd; a failed lowering goes Lower, Drop,
    /// RoundEnd instead. RoundEnd then leads back to Lift or on to Result, and EndGame always sets
    /// Ended.
    /// </summary>
    private enum Phase { Countdown, Lift, Peak, Lower, Drop, RoundEnd, Result, Ended }

    private WorkoutMiniGameUI _ui;
    private Animator _animator;
    private ParticleSystem _liftReward;
    private Action _onComplete;
    /// <summary>
    /// _started blocks a second start, _finished stops updates and input, _completed decides
    /// whether EndGame applies action effects, and _resultReady is set by the callback passed to
    /// the UI's ShowResult.
    /// </summary>
    private bool _started, _finished, _completed, _resultReady;
    private Phase _phase = Phase.Ended;
    private int _round, _countdownIndex;
    private float _progress, _pointer, _outsideTime, _phaseTime;
    private float _gameTime, _dropStart, _shakeTime, _impact;
    private float _nextEffortSound;
    private Vector3 _shakePositionBase;
    private Quaternion _shakeRotationBase;
    private bool _hasShakeBase;

    public void StartGame(Transform uiParent, Action onComplete)
    {
        // On any validation failure below, EndGame runs with _completed still false, so the
        // callback fires but no effects are applied.
        if (_started) return;
        _started = true;
        _onComplete = onComplete;
        _animator = dummyVisual != null ? dummyVisual.GetComponentInChildren<Animator>(true) : null;
        if (uiPrefab == null || _animator == null || shakeRoot == null || !_animator.HasState(0, LiftId) || !_animator.HasState(0, LowerId)) {
            Debug.LogError("Workout: assign UI, dummy, shake parent and the two manual animation states.", this);
            EndGame();
            return;
        }
        // The shake base is captured before LateUpdate starts moving the parent, so Cleanup can
        // restore the exact pose.
        _shakePositionBase = shakeRoot.localPosition;
        _shakeRotationBase = shakeRoot.localRotation;
        _hasShakeBase = true;
        _ui = Instantiate(uiPrefab, uiParent);
        ControllerHintImage.Attach(_ui.gameObject);
        _ui.gameObject.SetActive(true);
        if (!_ui.IsConfigured) {
            Debug.LogError("Workout: fill, pointer and target zone must be connected.", _ui);
            EndGame();
            return;
        }
        _ui.Initialize();
        if (liftRewardPrefab != null && rewardSocket != null) {
            _liftReward = Instantiate(liftRewardPrefab, rewardSocket, false);
            _liftReward.transform.localPosition = Vector3.zero;
            // The reward effect is cleared right away so it only shows when Play is called at the
            // peak.
            _liftReward.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        // Every subscription here is removed in Cleanup. Use2 closes the game just like Close.
        InputManager.Controls.MiniGames.Use1.performed += OnUse;
        InputManager.Controls.MiniGames.Close.performed += OnClose;
        InputManager.Controls.MiniGames.Use2.performed += OnClose;
        _animator.applyRootMotion = false;
        // AlwaysAnimate keeps the dummy updating even when its renderers are not visible.
        _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        SelectAnimation(LiftId);
        _ui.SetPhase(false);
        _ui.SetProgress(0f);
        _ui.UpdateTime(0f);
        _phase = Phase.Countdown;
        _phaseTime = 0f;
        // With a count of zero, the phase stays Countdown. After one step, the index becomes 1,
        // which is not below 0, so Update hides the countdown and starts the first lift.
        if (_ui.CountdownCount > 0)
            ShowCountdownStep();
    }

    private void ShowCountdownStep()
    {
        _ui.ShowCountdown(_countdownIndex);
        // The last countdown index plays the go sound, and every earlier index plays a tick.
        PlayUI(_countdownIndex == _ui.CountdownCount - 1 ? "paper_countdown_go" : "paper_countdown_tick");
    }

    private void Update()
    {
        // A zero delta, such as while time is paused, skips the frame so no phase timer advances.
        if (_finished || !_started || _ui == null || Time.deltaTime <= 0f) return;
        if (GameManager.Instance != null && GameManager.Instance.IsGameOverActive) {
            _completed = false;
            EndGame();
            return;
        }
        float delta = Time.deltaTime;
        _phaseTime += delta;
        _shakeTime += delta;
        // Impact decays at 4 per second, so a tap's 0.35 fades in about 0.09 seconds.
        _impact = Mathf.MoveTowards(_impact, 0f, delta * 4f);
        // The game timer runs only during active play, not during the countdown or the result.
        if (_phase != Phase.Countdown && _phase != Phase.Result && _phase != Phase.Ended) {
            _gameTime += delta;
            _ui.UpdateTime(_gameTime);
        }

        switch (_phase) {
            case Phase.Countdown:
                if (_phaseTime >= countdownStepSeconds) {
                    _phaseTime = 0f;
                    _countdownIndex++;
                    if (_countdownIndex < _ui.CountdownCount) {
                        ShowCountdownStep();
                    } else {
                        _ui.HideCountdown();
                        BeginLift();
                    }
                }
                break;
            case Phase.Lift:
                // With the defaults, 8 quick taps reach 1 (8 × 0.13 = 1.04). Idle progress of 0.26
                // drains to 0.18 after one second.
                _progress = Mathf.Max(0f, _progress - liftDrainPerSecond * delta);
                ApplyProgress(_progress);
                break;
            case Phase.Peak:
                if (_phaseTime >= peakHoldSeconds) BeginLower();
                break;
            case Phase.Lower:
                _pointer = Mathf.Clamp01(_pointer - pointerFallPerSecond * delta);
                _ui.SetPointer(_pointer);
                bool inside = _ui.IsPointerInZone(_pointer);
                _ui.SetZoneInside(inside);
                if (inside) {
                    _outsideTime = 0f;
                    // Progress fills only while the pointer is in the zone, so with
                    // loweringSeconds at 4 a round needs 4 seconds inside the zone. The Max keeps
                    // the divisor at 0.1 or more.
                    _progress = Mathf.Min(1f, _progress + delta / Mathf.Max(0.1f, loweringSeconds));
                    ApplyProgress(_progress);
                    if (_progress >= 1f) FinishRound(false);
                } else {
                    _outsideTime += delta;
                    // The outside time resets whenever the pointer is back inside, so only one
                    // continuous stretch outside fails the round.
                    if (_outsideTime >= outsideZoneTimeout) FailRound();
                }
                break;
            case Phase.Drop:
                // The drop eases quadratically from the progress at the moment of failure up to 1.
                // Halfway through 0.18 seconds, it has covered 25% of the distance.
                float normalized = Mathf.Clamp01(
                    _phaseTime / Mathf.Max(0.01f, failedDropSeconds));
                _progress = Mathf.Lerp(_dropStart, 1f, normalized * normalized);
                ApplyProgress(_progress);
                if (normalized >= 1f) FinishRound(true);
                break;
            case Phase.RoundEnd:
                if (_phaseTime >= betweenRoundsSeconds) {
                    // _round is incremented in FinishRound, so after the third round it equals 3
                    // and the result is shown instead of another lift.
                    if (_round >= rounds) ShowResult(); else BeginLift();
                }
                break;
        }
    }

    private void OnUse(InputAction.CallbackContext context)
    {
        if (!context.performed || InputManager.IsUseBlocked || _finished) return;
        if (_phase == Phase.Result) {
            // On the result screen, a tap closes the game only after the UI reports that it is
            // ready.
            if (_resultReady) EndGame();
            return;
        }
        // Taps are ignored during the countdown, peak, drop and round end.
        if (_phase != Phase.Lift && _phase != Phase.Lower) return;
        _ui.Tap();
        PlayUI("workout_ui_tap");
        _impact = 0.35f;

        if (_phase == Phase.Lift) {
            _progress = Mathf.Clamp01(_progress + liftPerTap);
            ApplyProgress(_progress);
            // The effort sound is throttled to at most once per effortSoundInterval, however fast
            // the taps come.
            if (Time.time >= _nextEffortSound) {
                PlayDummy("workout_effort");
                _nextEffortSound = Time.time + effortSoundInterval;
            }
            // Reaching full progress hands off to Update, which holds the peak for peakHoldSeconds
            // and then calls BeginLower.
            if (_progress >= 1f) {
                _phase = Phase.Peak;
                _phaseTime = 0f;
                _impact = 0.6f;
                if (_liftReward != null) _liftReward.Play(true);
                PlayDummy("workout_peak");
            }
        } else {
            _pointer = Mathf.Clamp01(_pointer + pointerPerTap);
            _ui.SetPointer(_pointer);
            bool inside = _ui.IsPointerInZone(_pointer);
            _ui.SetZoneInside(inside);
            // A tap resets the outside timer only when it lands the pointer inside the zone, so
            // overshooting past the zone keeps the timer running.
            if (inside) _outsideTime = 0f;
        }
    }

    private void BeginLift()
    {
        _phase = Phase.Lift;
        _phaseTime = _progress = _outsideTime = 0f;
        _ui.SetPhase(false);
        SelectAnimation(LiftId);
        ApplyProgress(0f);
    }

    private void BeginLower()
    {
        _phase = Phase.Lower;
        _phaseTime = _progress = _outsideTime = 0f;
        _ui.SetPhase(true);
        // The pointer starts at the zone center, so each lowering begins inside the zone.
        _pointer = _ui.ZoneCenter;
        _ui.SetPointer(_pointer);
        _ui.SetZoneInside(true);
        SelectAnimation(LowerId);
        ApplyProgress(0f);
    }

    private void FailRound()
    {
        _phase = Phase.Drop;
        _phaseTime = 0f;
        _dropStart = _progress;
        // The penalty goes straight into the scored time, so with the default 5 seconds a single
        // failure can push a 22-second run past the 25-second three-star limit.
        _gameTime += failurePenaltySeconds;
        _ui.UpdateTime(_gameTime);
        _ui.ShowPenalty(failurePenaltySeconds);
        _impact = 1f;
        PlayUI("workout_ui_fail");
        PlayDummy("workout_drop");
    }

    private void FinishRound(bool failed)
    {
        // The phase is still Lower or Drop here, so ApplyProgress shows an empty bar (1 - 1 = 0).
        _progress = 1f;
        ApplyProgress(1f);
        _ui.SetRoundComplete(_round, failed);
        if (!failed) PlayUI("workout_ui_round");
        _round++;
        _phase = Phase.RoundEnd;
        _phaseTime = 0f;
    }

    private void ShowResult()
    {
        _phase = Phase.Result;
        _completed = true;
        _impact = 0f;
        // With the defaults, 25 seconds or less scores 3 stars, up to 40 seconds scores 2, and
        // anything slower scores 1.
        int score = _gameTime <= threeStarTime ? 3 : _gameTime <= twoStarTime ? 2 : 1;
        var variables = SceneVariables.Instance;
        // A stored time of zero or less counts as no record, so any first finish becomes the
        // personal best.
        bool personalBest = variables != null && (variables.workoutMiniGameTime <= 0f || _gameTime < variables.workoutMiniGameTime);
        if (personalBest) variables.workoutMiniGameTime = _gameTime;
        PlayUI("workout_ui_result");
        _ui.ShowResult(_gameTime, score, personalBest, () => _resultReady = true,
            (_) => PlayUI("workout_ui_round"));
    }

    private void SelectAnimation(int state)
    {
        _animator.SetFloat(ProgressId, 0f);
        _animator.Play(state, 0, 0f);
    }

    private void ApplyProgress(float progress)
    {
        _animator.SetFloat(ProgressId, progress);
        // Lift fills the bar upward. The lowering phases show the remainder, so progress 0.25
        // during Lower shows a bar at 0.75.
        bool loweringDirection = _phase == Phase.Lower || _phase == Phase.Drop || _phase == Phase.RoundEnd;
        _ui.SetProgress(loweringDirection ? 1f - progress : progress);
    }

    private void LateUpdate()
    {
        if (!_started || _finished || !_hasShakeBase || shakeRoot == null) return;
        // Lift shakes in proportion to progress, Peak at full strength, and Lower eases from 1
        // down to 0.5; the result is scaled by 0.7 and the tap impact is added. At Lower progress
        // 0.5, power is 0.75 × 0.7 = 0.525 plus impact.
        float power = (_phase == Phase.Lift ? _progress :
                       _phase == Phase.Peak ? 1f :
                       _phase == Phase.Lower ? 1f - _progress * 0.5f : 0f) * 0.7f + _impact;
        float phase = _shakeTime * shakeFrequency;
        // The distinct frequency multipliers on each axis make the jitter look irregular instead
        // of a simple back-and-forth.
        shakeRoot.localPosition = _shakePositionBase + new Vector3(
            Mathf.Sin(phase * 5.7f), Mathf.Sin(phase * 7.1f) * 0.4f, 0f) * (shakePosition * power);
        shakeRoot.localRotation = _shakeRotationBase * Quaternion.Euler(
            Mathf.Sin(phase * 4.3f) * shakeRotation * power, 0f,
            Mathf.Sin(phase * 6.1f) * shakeRotation * power);
    }

    private void OnClose(InputAction.CallbackContext context)
    {
        if (!context.performed || InputManager.IsUseBlocked || _finished) return;
        // While the result is still animating, closing is refused so it cannot be cut short.
        if (_phase == Phase.Result && !_resultReady) return;
        EndGame();
    }

    public void EndGame()
    {
        // EndGame can be reached from input, Update, a failed start or OnDisable, and this guard
        // makes every call after the first do nothing.
        if (_finished) return;
        _finished = true;
        _phase = Phase.Ended;
        Cleanup();
        // The callback is cleared before it is invoked, so it cannot run twice even if the
        // callback re-enters EndGame.
        var callback = _onComplete;
        _onComplete = null;
        callback?.Invoke();
        // Action effects apply only to a run that reached the result, and never while a game over
        // is active.
        if (_completed && GameManager.Instance != null && !GameManager.Instance.IsGameOverActive) {
            GameManager.Instance.TryGetHappyById(actionId, 1f, 1f);
            GameManager.Instance.SpendTime(actionId, 0f, 1f);
            GameManager.Instance.ApplyStatusEffect(tiredEffect);
        }
    }

    public void CompleteWithoutPlaying(Vector3 worldPosition)
    {
    }

    private void PlayUI(string id) { if (uiAudio != null) uiAudio.PlayCharacterSound(id); }
    private void PlayDummy(string id) { if (dummyAudio != null) dummyAudio.PlayCharacterSound(id); }

    /// <summary>
    /// Cleanup can run both from EndGame and from OnDestroy. Removing a handler that is no longer
    /// subscribed does nothing, and the UI reference is cleared after destroying it.
    /// </summary>
    private void Cleanup()
    {
        InputManager.Controls.MiniGames.Use1.performed -= OnUse;
        InputManager.Controls.MiniGames.Close.performed -= OnClose;
        InputManager.Controls.MiniGames.Use2.performed -= OnClose;
        if (_ui != null) {
            Destroy(_ui.gameObject);
            _ui = null;
        }
        if (_hasShakeBase && shakeRoot != null) {
            shakeRoot.localPosition = _shakePositionBase;
            shakeRoot.localRotation = _shakeRotationBase;
        }
    }

    private void OnDestroy() => Cleanup();

    private void OnDisable() {
        // Disabling the component mid-game ends the run without applying any effects.
        if (!_started || _finished) return;
        _completed = false;
        EndGame();
    }
}
