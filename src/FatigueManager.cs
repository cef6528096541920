/*
 * Tracks the player's remaining wakefulness energy in minutes and, once they are past the
 * awake-hours threshold (or have early sleepiness) with no energy left, may queue a stay-awake
 * mini-game. OnTimeSpent drains energy and rolls the queue chance, while AddEnergy and a mini-game
 * win refill it. LateUpdate starts a queued mini-game when the player is free, or first pauses an
 * interruptible casino or leaf phone app and waits. A loss ends the day through GameManager; a
 * win, a cancel or disabling the component hands control back through RestorePlayer. The _pending,
 * _active, _fromCasino, _fromLeafGame and _waitingForAppRewards flags are shared by these paths
 * and cleared on each new day.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class FatigueManager : MonoBehaviour
{
    /// <summary>
    /// Upper bound for every energy gain; 180 minutes is three hours.
    /// </summary>
    public const float MaxEnergyMinutes = 180f;

    [Header("Fatigue")]
    [SerializeField][Min(0f)] private float startsAfterHours = 18f;
    /// <summary>
    /// Rolled once per qualifying OnTimeSpent call; a success queues the mini-game.
    /// </summary>
    [SerializeField][Range(0f, 1f)] private float chancePerAction = .25f;
    /// <summary>
    /// Granted once per day when the threshold is first crossed without early sleepiness.
    /// </summary>
    [SerializeField][Min(0f)] private float initialEnergyMinutes = 30f;

    [Header("Recovery")]
    [SerializeField] private Vector2 victoryEnergyMinutes = new Vector2(30f, 60f);
    /// <summary>
    /// AddEnergy scales its amount by this value raised to the number of earlier uses today; with
    /// .75 and 40 base minutes, successive uses add 40, 30 and 22.5.
    /// </summary>
    [SerializeField][Range(0f, 1f)] private float recoveryMultiplierPerUse = .75f;

    [Header("Player")]
    [SerializeField] private PlayerData playerData;
    [SerializeField] private PlayerController playerController;
    [SerializeField] private PlayerInteractActive playerInteraction;
    [SerializeField] private StayAwakeMiniGame miniGame;
    [SerializeField] private CasinoUI casino;
    [SerializeField] private LeafGameApp leafGame;

    /// <summary>
    /// Starts each day at zero, so with early sleepiness the player is eligible to fall asleep at
    /// once.
    /// </summary>
    private float _energyMinutes;
    private int _recoveryUses;
    /// <summary>
    /// Set the first time the threshold is crossed each day, so the initial grant is never
    /// repeated.
    /// </summary>
    private bool _isOvertired;
    public float EnergyMinutes => _energyMinutes;
    public bool IsOvertired => _isOvertired || HasEarlySleepiness;
    public event Action Changed;

    /// <summary>
    /// _pending means queued, _active means this manager owns the player until restore, the two
    /// _from flags record which app was interrupted, and _waitingForAppRewards means that app is
    /// paused but the mini-game has not started.
    /// </summary>
    private bool _pending, _active, _fromCasino, _fromLeafGame, _waitingForAppRewards;
    private bool HasEarlySleepiness => GameManager.Instance != null &&
                                        GameManager.Instance.StatusEffects?.State.HasEarlySleepiness == true;
    private bool IsPastNormalThreshold => TimeManager.Instance != null &&
                                          TimeManager.Instance.minutesSinceWakeUp >= startsAfterHours * 60f;
    /// <summary>
    /// WaitingForWorldAction reports a queued event that would start in the world rather than from
    /// a phone app: player standing, phone and mini-game maps off, movement and use enabled.
    /// </summary>
    public bool CanFallAsleep => isActiveAndEnabled && TimeManager.Instance != null &&
                                 (IsPastNormalThreshold || HasEarlySleepiness) && _energyMinutes <= 0;  public bool WaitingForWorldAction => _pending && !_active && CanFallAsleep &&
                                   GameManager.Instance != null && !GameManager.Instance.IsDayTransitionActive && !GameManager.Instance.IsGameOverActive &&
                                   miniGame != null && miniGame.IsReady && playerData != null &&
                                   playerData.currentPose == PlayerPose.Standing &&
                                   playerController != null && playerController.isActiveAndEnabled &&
                                   playerInteraction != null && playerInteraction.isActiveAndEnabled &&
                                   !InputManager.Controls.SmartPhone.enabled &&
                                   !InputManager.Controls.MiniGames.enabled &&
                                   InputManager.Controls.Player.Move.enabled &&
                                   InputManager.Controls.Player.Use.enabled;

    /// <summary>
    /// Paired with the unsubscribe in OnDisable.
    /// </summary>
    private void OnEnable() { GameManager.OnNewDayStarted += ResetForNewDay; }

    public void OnTimeSpent(int minutes)
    {
        // Zero or negative spends change nothing and skip the roll.
        if (minutes <= 0) { return; }
        _energyMinutes = Mathf.Max(0f, _energyMinutes - minutes);
        if (!_isOvertired && IsPastNormalThreshold)
        {
            _isOvertired = true;
            // On the crossing call, energy 0 plus 30 becomes 30 and any queue is cleared;
            // returning skips the roll. With early sleepiness there is no grant and the roll still
            // happens.
            if (!HasEarlySleepiness)
            {
                _energyMinutes = Mathf.Clamp(_energyMinutes + Mathf.Max(0f, initialEnergyMinutes), 0f, MaxEnergyMinutes);
                if (_energyMinutes > 0f) { _pending = false; }
                Changed?.Invoke();
                return;
            }
        }
        Changed?.Invoke();
        // Changed fires before the roll; the roll only happens when nothing is queued or running
        // and energy is zero.
        if (_active || _pending || !CanFallAsleep) { return; }
        if (UnityEngine.Random.value < chancePerAction) { _pending = true; }
    }

    public void AddEnergy(float baseMinutes)
    {
        if (baseMinutes <= 0f) { return; }
        // The exponent is the use count before the increment, so the first use today gets the full
        // amount.
        float multiplier = Mathf.Pow(Mathf.Clamp01(recoveryMultiplierPerUse), _recoveryUses);
        _recoveryUses++;
        _energyMinutes = Mathf.Clamp(_energyMinutes + baseMinutes * multiplier, 0f, MaxEnergyMinutes);
        // Any positive energy drops a queued event but leaves a running one alone.
        if (_energyMinutes > 0f) { _pending = false; }
        Changed?.Invoke();
    }

    private void LateUpdate()
    {
        // While an interrupted app settles: restore if the event is no longer valid, keep waiting
        // while paused or happiness rewards are pending, otherwise start.
        if (_waitingForAppRewards)
        {
            if (GameManager.Instance == null || GameManager.Instance.IsDayTransitionActive ||
                GameManager.Instance.IsGameOverActive || !_pending || !CanFallAsleep || !CanInterruptCurrentApp())
            {
                RestorePlayer();
                return;
            }
            if (Time.timeScale <= 0f || (PauseController.Instance != null && PauseController.Instance.IsPaused) ||
                GameManager.Instance.HasPendingHappinessRewards)
            {
                return;
            }
            if (miniGame == null || !miniGame.IsReady) { RestorePlayer(); return; }
            _waitingForAppRewards = false;
            StartFatigueMiniGame();
            return;
        }

        if (!_pending || _active || !CanStartMiniGame()) { return; }
        _active = true;
        // The casino is checked first, so the two flags are never both true.
        _fromCasino = casino != null && casino.CanInterruptForFatigue && InputManager.Controls.SmartPhone.enabled;
        _fromLeafGame = !_fromCasino && leafGame != null && leafGame.CanInterruptForFatigue && InputManager.Controls.SmartPhone.enabled;

        if (_fromCasino || _fromLeafGame)
        {
            // Phone input is switched off and use blocked for .2 seconds before the app prepares;
            // the mini-game then starts from the waiting branch on a later frame.
            _waitingForAppRewards = true;
            InputManager.Controls.SmartPhone.Disable();
            InputManager.BlockUseFor(.2f);
            if (_fromCasino) { casino.PrepareForFatigue(); } else { leafGame.PrepareForFatigue(); }
            return;
        }
        StartFatigueMiniGame();
    }

    private void StartFatigueMiniGame()
    {
        _pending = false;
        // Hours past the threshold; at 1200 minutes with 18 hours this is 20 - 18 = 2.
        float finalTime = Mathf.Max(0f, TimeManager.Instance.minutesSinceWakeUp / 60f - startsAfterHours);
        // Use events are suspended only for world starts; RestorePlayer resumes them under the
        // same condition.
        if (!_fromCasino && !_fromLeafGame) { playerInteraction.SetUseEventsSuspended(true); }
        InputManager.StartMiniGame();
        playerController.enabled = false;
        miniGame.Play(finalTime, OnMiniGameFinished, OnMiniGameCancelled);
    }

    private bool CanStartMiniGame()
    {
        if (Time.timeScale <= 0f || GameManager.Instance == null || GameManager.Instance.IsDayTransitionActive ||
            GameManager.Instance.IsGameOverActive || (PauseController.Instance != null && PauseController.Instance.IsPaused))
        {
            return false;
        }
        if (playerData == null || playerController == null || playerInteraction == null || miniGame == null ||
            !miniGame.IsReady || !playerController.isActiveAndEnabled || !playerInteraction.isActiveAndEnabled ||
            InputManager.Controls.MiniGames.enabled)
        {
            return false;
        }
        // With the phone open, only an interruptible app allows a start; reward and pose checks
        // are left to the waiting branch.
        if (InputManager.Controls.SmartPhone.enabled)
        {
            return casino != null && casino.CanInterruptForFatigue || leafGame != null && leafGame.CanInterruptForFatigue;
        }
        return !GameManager.Instance.HasPendingHappinessRewards && playerData.currentPose == PlayerPose.Standing &&
               !playerData.isInteracting && InputManager.Controls.Player.Move.enabled &&
               InputManager.Controls.Player.Use.enabled && !InputManager.Controls.MiniGames.Get().enabled;
    }

    private void OnMiniGameFinished(bool stayedAwake)
    {
        if (!_active) { return; }
        if (stayedAwake)
        {
            float min = Mathf.Max(0f, victoryEnergyMinutes.x);
            // Max keeps the range valid when y is below x.
            float max = Mathf.Max(min, victoryEnergyMinutes.y);
            _energyMinutes = Mathf.Clamp(_energyMinutes + UnityEngine.Random.Range(min, max), 0f, MaxEnergyMinutes);
            Changed?.Invoke();
            RestorePlayer();
            return;
        }

        // Held in locals because the callback clears the flags that identify the app to close.
        var phone = _fromCasino && casino != null ? casino.Smartphone : null;
        var computerGame = _fromLeafGame ? leafGame : null;
        GameManager.Instance.FinishDayFromExhaustion(() =>
        {
            if (phone != null) { phone.CloseForSleep(); }
            if (computerGame != null) { computerGame.CloseForSleep(); }
            if (miniGame != null) { miniGame.ResetVisuals(); }
            if (playerController != null) { playerController.enabled = true; }
            _active = _fromCasino = _fromLeafGame = _waitingForAppRewards = false;
        }, false, 0f);
    }

    private void OnMiniGameCancelled()
    {
        if (!_active) { return; }
        // Re-queues if still eligible, so LateUpdate can start the mini-game again.
        _pending = CanFallAsleep;
        RestorePlayer();
    }

    private void RestorePlayer()
    {
        // Read before the flags are cleared: reopen if the casino's phone is still shown and not
        // being put away, or if the leaf game is open.
        bool reopenPhone = _fromCasino && casino != null && casino.Smartphone != null &&
                           casino.Smartphone.isActiveAndEnabled && !casino.Smartphone.IsPuttingAway ||
                           _fromLeafGame && leafGame != null && leafGame.IsOpen;
        _active = _waitingForAppRewards = false;
        if (!_fromCasino && !_fromLeafGame && playerInteraction != null) { playerInteraction.SetUseEventsSuspended(false); }
        _fromCasino = _fromLeafGame = false;
        // During unload, a day transition or game over, it stops here and leaves the controller
        // and mini-game input untouched.
        if (!gameObject.scene.isLoaded || !InputManager.Controls.Global.enabled || GameManager.Instance == null ||
            GameManager.Instance.IsDayTransitionActive || GameManager.Instance.IsGameOverActive)
        {
            return;
        }
        if (playerController != null) { playerController.enabled = true; }
        InputManager.StopMiniGame(reopenPhone);
    }

    private bool CanInterruptCurrentApp()
    {
        return _fromCasino && casino != null && casino.CanInterruptForFatigue ||
               _fromLeafGame && leafGame != null && leafGame.CanInterruptForFatigue;
    }

    /// <summary>
    /// Clears only a queued event, never a running one.
    /// </summary>
    public void CancelPending() { _pending = false; }

    private void ResetForNewDay()
    {
        _energyMinutes = 0f;
        _recoveryUses = 0;
        _isOvertired = false;
        _pending = _active = _fromCasino = _fromLeafGame = _waitingForAppRewards = false;
        Changed?.Invoke();
    }

    private void OnDisable()
    {
        GameManager.OnNewDayStarted -= ResetForNewDay;
        if (!_active) { return; }
        // In the waiting-for-app case no mini-game is running, so there is nothing to cancel.
        if (!_waitingForAppRewards && miniGame != null) { miniGame.Cancel(); }
        // _active is read again after Cancel, so RestorePlayer does not run a second time if
        // cancelling already cleared it.
        if (_active) { RestorePlayer(); }
    }
}
