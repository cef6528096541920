/*
 * Runs a sleep mini-game at a bed. Interacting first checks how long the player has been awake. If
 * that passes, it swaps the player mesh for a posed dummy, turns on a bed camera and subscribes to
 * mini-game input. Each press fills a bar, narrows the eyes and plays shake tweens. A full bar
 * hides the UI, tweens the eyes partly shut and then rolls a sleep chance. Success closes the eyes
 * and ends the day with ResetAfterSleep as the callback; failure moves the dummy to its next pose,
 * reopens the eyes, spends time and restarts the bar. GoToSleep adds the input handlers on every
 * entry, so both exits, cancelling and finishing, remove them again.
 */
using PrimeTween;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class Bed : MonoBehaviour
{
    /// <summary>
    /// Awake takes the InteractPoint from this object and binds it to GoToSleep, so the object must
    /// carry that component.
    /// </summary>
    [SerializeField] private GameObject _sleepInteract;
    [SerializeField] private PlayerVisual playerVisual;
    [SerializeField] private GameObject sleepDummy;
    /// <summary>
    /// The children are the dummy poses, cycled in order. Child 0 is the starting pose, so at least
    /// one child is needed.
    /// </summary>
    [SerializeField] private Transform dummyPositions;
    [SerializeField] private GameObject bedCamera;

    [Header("Mini Game")]
    [SerializeField] private Image sleepFill;
    [SerializeField] private CanvasGroup sleepUI;
    [SerializeField] private SleepInfoUI sleepInfoUI;
    [Tooltip("Полоска или её контейнер. Если не назначен, встряхивается весь Sleep UI.")]
    [SerializeField] private Transform sleepPunchTarget;
    [SerializeField] private SleepEyes sleepEyes;

    [Header("Sleep")]
    [SerializeField, Range(0.01f, 0.99f)]
    private float earlySleepMultiplier = 0.8f;

    [Header("Sleep Limits")]
    [SerializeField, Min(0f)]
    private float minAwakeHours = 6f;
    [SerializeField, Min(0f)]
    private float maxAwakeHours = 16f;

    [SerializeField]
    private string notSleepyMessage = "I'm not sleepy yet";
    /// <summary>
    /// Each press adds this amount, and the total is clamped to 1. At 0.1 it takes about ten
    /// presses to fill the bar.
    /// </summary>
    [SerializeField] private float fillPerPress = 0.1f;
    [Header("Sleep Animations")]
    [SerializeField] private float attemptCloseDuration = 1.0f;
    [SerializeField] private float finalCloseDuration = 0.4f;
    [SerializeField] private float reopenDuration = 0.4f;
    [SerializeField] private float dummyMoveDuration = 0.5f;
    [SerializeField] private float dummySquash = 1.15f;
    /// <summary>
    /// This scales the bar's punch, shake and rotation amplitudes; at 0 the bar does not move.
    /// </summary>
    [SerializeField] private float power;

    private InteractPoint _sleepPoint;
    private float _currentFill;
    private float _currentEyeOpenness = 1f;
    private int _currentPosition;
    /// <summary>
    /// This is set when the bar fills. A failed attempt clears it once the eyes reopen; after
    /// success it stays set until ResetAfterSleep. OnUse and OnCancelSleep ignore input while it is
    /// set.
    /// </summary>
    private bool _isResolving;
    private bool _sleepInfoVisible;

    /// <summary>
    /// This is the bar's rest pose, captured on entry. ResetUIPunch restores it so that overlapping
    /// punches cannot leave it offset.
    /// </summary>
    private Vector3 _uiBasePosition;
    private Quaternion _uiBaseRotation;
    private Vector3 _uiBaseScale;
    private Sequence _punchSequence;
    private Sequence _dummyShakeSequence;
    /// <summary>
    /// Captured in Awake, this scale is the base that the squash tween and ResetAfterSleep return
    /// to.
    /// </summary>
    private Vector3 _dummyBaseScale;

    private int MinAwakeMinutes
    {
        // Hours are rounded to whole minutes and never go negative: 6 hours becomes 360.
        get { return Mathf.Max(0, Mathf.RoundToInt(minAwakeHours * 60f)); }
    }

    private Transform SleepPunchTarget
    {
        // Falls back to the whole Sleep UI when no target is assigned.
        get { return sleepPunchTarget != null ? sleepPunchTarget : sleepUI.transform; }
    }

    private void Awake()
    {
        _sleepPoint = _sleepInteract.GetComponent<InteractPoint>();
        _sleepPoint.Setup(GoToSleep);
        _dummyBaseScale = sleepDummy.transform.localScale;
    }

    private void LateUpdate()
    {
        // Refreshes every frame while the mini-game UI is shown, so the displayed time and chance
        // track the clock.
        if (_sleepInfoVisible)
        {
            RefreshSleepInfo();
        }
    }

    private InteractionResult GoToSleep()
    {
        // Going to sleep is refused until the minimum awake time has passed. A guaranteed-sleep
        // status skips this check. The `!= true` test treats missing status effects as no
        // guarantee.
        if (TimeManager.Instance.minutesSinceWakeUp < MinAwakeMinutes
            && GameManager.Instance.StatusEffects?.State.HasGuaranteedSleep != true)
        {
            GameManager.Instance.ShowNotification(notSleepyMessage == "I'm not sleepy yet"
                ? GameLocalization.Text("gameplay.thought.not_sleepy")
                : notSleepyMessage);
            return default;
        }
        // Snapshots the bar's pose before any punch can move it.
        _uiBasePosition = SleepPunchTarget.localPosition;
        _uiBaseRotation = SleepPunchTarget.localRotation;
        _uiBaseScale = SleepPunchTarget.localScale;
        _currentFill = 0f;
        _currentEyeOpenness = 1f;
        _currentPosition = 0;
        _isResolving = false;
        bedCamera.SetActive(true);
        sleepFill.fillAmount = 0f;

        sleepEyes.SetEyesPosition(_currentEyeOpenness);
        sleepEyes.EyesVisible(true);


        _sleepPoint.FadeInteract(true);
        playerVisual.SetMeshVisibility(false);
        sleepDummy.SetActive(true);
        SetDummyPosition(0);
        SetMiniGameVisible(true);
        InputManager.StartMiniGame();

        // These handlers are removed again in FinishSleep or OnCancelSleep. Both Close and Use2
        // cancel.
        InputManager.Controls.MiniGames.Use1.performed += OnUse;
        InputManager.Controls.MiniGames.Close.performed += OnCancelSleep;
        InputManager.Controls.MiniGames.Use2.performed += OnCancelSleep;
        return default;
    }

    private void OnUse(InputAction.CallbackContext context)
    {
        if (_isResolving) return;

        _currentFill = Mathf.Clamp01(_currentFill + fillPerPress);
        sleepFill.fillAmount = _currentFill;
        UIPunchAnimation();
        PlayDummyShake();

        CameraManager.Instance.ShakeCamera(0.01f, 0.2f);


        // The eyes narrow linearly from fully open to half open as the bar fills: a fill of 0.4
        // gives 0.8.
        _currentEyeOpenness = Mathf.Lerp(1f, 0.5f, _currentFill);
        sleepEyes.SetEyesPosition(_currentEyeOpenness);

        if (_currentFill >= 1f)
        {
            // Set before the tweens start, so presses and cancels made during the resolution are
            // ignored.
            _isResolving = true;
            ResolveSleepAttempt();
        }
    }

    private void ResolveSleepAttempt()
    {
        SetMiniGameVisible(false);
        // The attempt closes the eyes to a random openness between 0.1 and 0.4; for example, 0.7
        // gives 0.3.
        float attemptCloseOpenness = UnityEngine.Random.Range(0.6f, 0.9f);
        float attemptClosedOpenness = 1f - attemptCloseOpenness;

        Tween closeEyesTween = Tween.Custom(_currentEyeOpenness, attemptClosedOpenness, attemptCloseDuration, value =>
        {
            _currentEyeOpenness = value;
            sleepEyes.SetEyesPosition(value);
        }, Ease.InOutSine);
        // The chance is only rolled after the close animation finishes.
        closeEyesTween.OnComplete(TryToSleep);
    }

    private void SetDummyPosition(int index)
    {
        Transform targetPosition = dummyPositions.GetChild(index);
        sleepDummy.transform.position = targetPosition.position;
        sleepDummy.transform.rotation = targetPosition.rotation;
    }
    private void TryToSleep()
    {
        float sleepChance = GetSleepChance();
        // A chance of 1 or more always succeeds and a chance of 0 or less always fails. Anything
        // between is compared with Random.value.
        if (sleepChance >= 1f || (sleepChance > 0f && UnityEngine.Random.value < sleepChance))
        {
            FinishSleep();
            return;
        }

        FailSleep();
    }

    private float GetSleepChance()
    {
        // Combines the time-based chance with the status-effect state, passing null when there is
        // no GameManager.
        return SleepChancePlan.Calculate(GetBaseSleepChance(), GameManager.Instance != null ? GameManager.Instance.StatusEffects?.State : null);
    }

    private float GetBaseSleepChance()
    {
        TimeManager time = TimeManager.Instance;
        int minAwakeMinutes = MinAwakeMinutes;
        int maxAwakeMinutes = Mathf.Max(minAwakeMinutes, Mathf.RoundToInt(maxAwakeHours * 60f));
        int minutesAwake = time.minutesSinceWakeUp;
        if (minutesAwake < minAwakeMinutes)
        {
            return 0f;
        }

        // This is the habitual awake span: minutes from the wake-up time to the habitual sleep
        // hour, wrapped across midnight, then clamped to the min/max limits. With a 1440-minute
        // day, waking at 22:00 (1320) with habit hour 2 gives (120 - 1320 + 1440) % 1440 = 240.
        int habitualMinutesAwake = Mathf.Clamp((SceneVariables.Instance.GetHabitualSleepHour() * 60 - time.wakeUpMinuteOfDay + SimulationClock.MinutesPerDay) % SimulationClock.MinutesPerDay, minAwakeMinutes, maxAwakeMinutes);
        // This gives the hours still left before the habitual bedtime, as a fraction. Being 12 h
        // awake against a 16 h habit gives 4, so the chance is 0.8^4 ≈ 0.41. Once past the habit
        // this is 0, and the chance is 1.
        float earlyHours = Mathf.Max(0f, (habitualMinutesAwake - minutesAwake) / 60f);
        return Mathf.Pow(Mathf.Clamp(earlySleepMultiplier, 0.01f, 0.99f), earlyHours);
    }

    private void FailSleep()
    {
        // The dummy changes pose while the eyes reopen.
        ChangeDummyPosition();

        Tween earlyOpen = Tween.Custom(_currentEyeOpenness, 1f, reopenDuration,
        value =>
        {
            _currentEyeOpenness = value;
            sleepEyes.SetEyesPosition(value);
        },
        Ease.OutSine);
        earlyOpen.OnComplete(() =>
        {
            // Charges time for the failed attempt before the bar restarts.
            GameManager.Instance.SpendTime("TryingSleep", 0f, 1f);

            _currentFill = 0f;
            sleepFill.fillAmount = 0f;
            SetMiniGameVisible(true);
            // Cleared last, so input resumes only once the bar is empty and visible again.
            _isResolving = false;
        });

    }

    private void FinishSleep()
    {
        SceneVariables.Instance.AddSleepTime(TimeManager.Instance.currentHour);
        InputManager.Controls.MiniGames.Use1.performed -= OnUse;
        InputManager.Controls.MiniGames.Close.performed -= OnCancelSleep;
        InputManager.Controls.MiniGames.Use2.performed -= OnCancelSleep;
        // Disables the mini-game action map so that no input reaches it during the final close and
        // day transition.
        InputManager.Controls.MiniGames.Disable();

        Tween closeEyesTween = Tween.Custom(startValue: _currentEyeOpenness, endValue: 0f, duration: finalCloseDuration,
            onValueChange: value =>
            {
                _currentEyeOpenness = value;
                sleepEyes.SetEyesPosition(value);
            },
            Ease.InSine);

        // FinishDay is given ResetAfterSleep as its callback to restore the scene.
        closeEyesTween.OnComplete(() => GameManager.Instance.FinishDay(ResetAfterSleep));

    }

    private void ChangeDummyPosition()
    {
        _currentPosition++;
        // Wraps back to the first pose after the last child.
        if (_currentPosition >= dummyPositions.childCount)
        {
            _currentPosition = 0;
        }

        Transform targetPosition = dummyPositions.GetChild(_currentPosition);

        Tween.Position(sleepDummy.transform,
            targetPosition.position,
            dummyMoveDuration,
            Ease.InOutSine);

        if (sleepDummy.transform.rotation != targetPosition.rotation)
        {
            Tween.Rotation(sleepDummy.transform,
                targetPosition.rotation,
                dummyMoveDuration,
                Ease.InOutSine);
        }

        // The dummy squashes upward and then returns to its base height. Each half takes half the
        // move duration.
        Sequence.Create()
            .Chain(Tween.ScaleY(sleepDummy.transform,
                _dummyBaseScale.y * dummySquash,
                dummyMoveDuration * 0.5f,
                Ease.OutSine))
            .Chain(Tween.ScaleY(sleepDummy.transform,
                _dummyBaseScale.y,
                dummyMoveDuration * 0.5f,
                Ease.InSine));
    }

    private void SetMiniGameVisible(bool visible)
    {
        _sleepInfoVisible = visible;

        if (visible)
        {
            // Refreshes before fading in, so the info is current from the first visible frame.
            RefreshSleepInfo();
        }

        if (sleepInfoUI != null)
        {
            sleepInfoUI.SetPresentationVisible(visible);
        }

        float targetAlpha = visible ? 1f : 0f;
        // The whole Sleep UI is hidden by alpha only.
        Tween.Alpha(sleepUI, targetAlpha, duration: 0.5f, ease: Ease.InOutSine);
    }

    private void RefreshSleepInfo()
    {
        if (sleepInfoUI == null)
        {
            return;
        }

        TimeManager time = TimeManager.Instance;
        // Passes the minute of the day, the habitual bedtime in minutes, the base chance before
        // status effects, and the status state.
        sleepInfoUI.Refresh(
            time.currentHour * 60 + time.currentMinute,
            SceneVariables.Instance.GetHabitualSleepHour() * 60,
            GetBaseSleepChance(),
            GameManager.Instance != null ? GameManager.Instance.StatusEffects?.State : null);
    }

    private void ResetUIPunch()
    {
        // Stops any running punch first, so the pose reset below is not overwritten by it.
        if (_punchSequence.isAlive)
        {
            _punchSequence.Stop();
        }

        Transform punchTarget = SleepPunchTarget;
        punchTarget.localScale = _uiBaseScale;
        punchTarget.localPosition = _uiBasePosition;
        punchTarget.localRotation = _uiBaseRotation;
    }

    private void UIPunchAnimation()
    {
        // Resetting first makes each press restart the punch from the rest pose instead of
        // stacking offsets.
        ResetUIPunch();
        Transform punchTarget = SleepPunchTarget;

        _punchSequence = Sequence.Create()
            .Group(Tween.PunchScale(punchTarget, Vector3.one * (0.8f * power), duration: 0.15f, frequency: 3, cycles: 2))
            .Group(Tween.ShakeLocalPosition(punchTarget, new Vector3(6f * power, 6f * power, 0f), duration: 0.30f, frequency: 25))
            .Group(Tween.PunchLocalRotation(punchTarget, new Vector3(0f, 0f, 10f * power), duration: 0.30f, frequency: 2));
    }

    private void PlayDummyShake()
    {
        // Restarts the dummy shake on every press, cutting off the previous one.
        if (_dummyShakeSequence.isAlive)
        {
            _dummyShakeSequence.Stop();
        }

        _dummyShakeSequence = Sequence.Create()
            .Group(Tween.ShakeLocalPosition(
                sleepDummy.transform,
                Vector3.one * 0.03f,
                duration: 0.2f,
                frequency: 20))
            .Group(Tween.PunchScale(
                sleepDummy.transform,
                Vector3.one * 0.05f,
                duration: 0.2f,
                frequency: 2));
    }

    private void OnCancelSleep(InputAction.CallbackContext context)
    {
        // Cancelling is ignored while an attempt is being resolved.
        if (_isResolving) return;

        InputManager.Controls.MiniGames.Use1.performed -= OnUse;
        InputManager.Controls.MiniGames.Close.performed -= OnCancelSleep;
        InputManager.Controls.MiniGames.Use2.performed -= OnCancelSleep;
        InputManager.StopMiniGame(false);
        sleepEyes.EyesVisible(false);
        ResetUIPunch();
        SetMiniGameVisible(false);
        sleepDummy.SetActive(false);
        playerVisual.SetMeshVisibility(true);
        bedCamera.SetActive(false);

        // Undoes the FadeInteract(true) from GoToSleep.
        _sleepPoint.FadeInteract(false);
    }

    private void ResetAfterSleep()
    {
        // Returns everything to its pre-sleep state and stops tweens that may still be running on
        // the bar, the dummy or the UI.
        ResetUIPunch();

        if (_dummyShakeSequence.isAlive)
        {
            _dummyShakeSequence.Stop();
        }

        Tween.StopAll(sleepDummy.transform);
        Tween.StopAll(sleepUI);

        _currentFill = 0f;
        _currentEyeOpenness = 1f;
        _currentPosition = 0;
        _isResolving = false;

        sleepFill.fillAmount = 0f;
        // Set directly, because the alpha tween was stopped above.
        sleepUI.alpha = 0f;

        sleepEyes.ResetEyes();

        // Restores the dummy's scale in case a squash or punch was cut off partway.
        sleepDummy.transform.localScale = _dummyBaseScale;

        SetDummyPosition(0);
        sleepDummy.SetActive(false);
        playerVisual.SetMeshVisibility(true);

        bedCamera.SetActive(false);
        _sleepPoint.FadeInteract(false);
    }


}
