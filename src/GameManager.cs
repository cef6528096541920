/*
 * Runs the day loop as a scene singleton: gameplay calls such as SpendTime, TryGetHappyById and
 * FinishMeal mark the action for today, feed the endings, environment and fatigue managers, and
 * spin happiness wheels whose successes raise SceneVariables.happyPoints within the effective
 * limit. Ending a day plans sleep length, wake time and wake reason at that moment, locks input,
 * fades to the daily report, and StartNewDay then applies the report's limit change, checks for
 * game over and endings, advances the clock, reapplies status effects and plays the wake-up. The
 * flags _dayTransitionActive, _newDayStarted and _gameOverActive gate most entry points so these
 * sequences do not overlap. Per-action usage counts lower wheel chances, shrink by one each
 * morning, and are saved with the last sleep data and player pose for the morning checkpoint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
/// <summary>
/// Only one instance survives in a scene: Awake destroys any later copy, and OnDestroy clears
/// Instance only when it still points at this object.
/// </summary>
public class GameManager : MonoBehaviour, IMorningSaveParticipant
{
    [SerializeField] private UIManager uIManager;
    [SerializeField] private ActionTimeDatabase actionDatabase;
    /// <summary>
    /// Keyed by action id. TryGetHappyById reads the count to reduce the wheel chance and then adds
    /// the action's UsagePerUse. RecoverActionEnjoyment subtracts one per day and drops keys that
    /// reach zero. CaptureSave and RestoreSave carry the values across the morning checkpoint.
    /// </summary>
    private Dictionary<string, int> _usageCounts = new();
    public static GameManager Instance;

    /// <summary>
    /// Raised under the black screen once the new day's time, effects, cleanliness and happiness
    /// reset are in place, but before the sleep transition or wake-up reveal plays.
    /// </summary>
    public static event Action OnNewDayStarted;
    /// <summary>
    /// Listeners tidy the room when CleanupRoom fires this, which happens only while tidying is
    /// allowed.
    /// </summary>
    public static event Action<GameManager> OnRoomCleanupRequested;

    [SerializeField] private DailyReport dailyReport;
    [SerializeField] private SleepTransitionUI sleepTransition;
    [SerializeField] private GameOverController gameOverController;
    [SerializeField] private EndingsManager endingsManager;
    [SerializeField] private EndingCutsceneController endingCutscenes;
    [Header("Wake up")]
    [SerializeField] private Transform bedPosition;
    [SerializeField] private Animator wakeUpAnimator;
    [Header("Alarm")]
    [SerializeField] private CharacterAudio alarmAudio;
    [SerializeField] private PhoneNotificationUI phoneNotifications;
    [SerializeField] private DepressionVisuals depressionVisuals;
    [SerializeField] private DepressionMusic depressionMusic;
    [Header("Fatigue")]
    [SerializeField] private FatigueManager fatigueManager;
    [SerializeField] private PlayerInteractActive playerInteraction;
    /// <summary>
    /// True from FinishDay until RevealWakeUp finishes the normal wake-up or RestoreSave clears it.
    /// Most public actions refuse to run while it is set.
    /// </summary>
    private bool _dayTransitionActive;
    /// <summary>
    /// Guards StartNewDay so that a second call from the daily report during the same transition
    /// does nothing.
    /// </summary>
    private bool _newDayStarted;
    /// <summary>
    /// Set by game over, endings and cutscene previews. Once set, actions, effects and happiness
    /// gains are ignored until RestoreSave clears it.
    /// </summary>
    private bool _gameOverActive;
    /// <summary>
    /// The _planned* fields are filled together in FinishDay from the clock at the moment the day
    /// ends. StartNewDay reads them after the report, so the time spent on the report screen does
    /// not change the sleep plan.
    /// </summary>
    private int _plannedSleepMinutes;
    private int _plannedWakeUpTime;
    private bool _plannedAlarmWakeup;
    private bool _plannedNoiseWakeup;
    private int _plannedRequiredSleepMinutes;
    /// <summary>
    /// Event id from EnvironmentEventManager.PrepareSleep that cut the sleep short, or null when
    /// nothing was planned.
    /// </summary>
    private string _plannedWakeEvent;
    public bool IsDayTransitionActive => _dayTransitionActive;
    public bool IsGameOverActive => _gameOverActive;
    public bool ShouldFallAsleepFromWiki =>
        fatigueManager != null && fatigueManager.CanFallAsleep;
    public bool WaitingForWorldFatigue =>
        fatigueManager != null && fatigueManager.WaitingForWorldAction;
    /// <summary>
    /// These four values change only when StartNewDay actually begins a day, or when RestoreSave
    /// loads a checkpoint. A day that ends in game over or an ending leaves them as they were.
    /// </summary>
    public int lastSleepMinutes { get; private set; }
    public int LastRequiredSleepMinutes { get; private set; }
    public SleepWakeReason LastWakeReason { get; private set; }
    public string LastWakeEvent { get; private set; }
    [Header("Natural sleep")]
    [SerializeField] private SleepRecoveryRules sleepRecovery = new();

    /// <summary>
    /// The short sound plays when the alarm fires while the player is awake. The wake sound plays
    /// when the alarm ends the night's sleep.
    /// </summary>
    [SerializeField] private string shortAlarmSoundId = "AlarmShort";
    [SerializeField] private string wakeAlarmSoundId = "AlarmWake";
    /// <summary>
    /// Set by TryFinishDayFromDust and applied once after sleep in StartNewDay. Game over, endings,
    /// previews and RestoreSave clear it so it cannot carry over.
    /// </summary>
    private StatusEffectDefinition _forcedWakeEffect;
    private Coroutine _dayFadeRoutine;
    /// <summary>
    /// Both coroutine handles are kept so OnDisable can stop them and so RevealNewDay and
    /// RevealGameOverMorning can refuse to start a second wake-up.
    /// </summary>
    private Coroutine _wakeUpRoutine;
    /// <summary>
    /// The controller that RevealWakeUp disabled for the bed teleport, together with its earlier
    /// enabled state, so RestoreWakeUpMovement puts back exactly what was there.
    /// </summary>
    private PlayerController _wakeUpController;
    private bool _restoreWakeUpController;

    [Header("Tutorial")]
    [SerializeField] private TutorialManager tutorialManager;

    [Header("Daily Plans")]
    [SerializeField] private DailyPlansManager dailyPlansManager;

    [Header("Cleanliness")]
    [SerializeField] private CleanlinessManager cleanlinessManager;

    [Header("Status Effects")]
    [SerializeField] private StatusEffectManager statusEffects;
    [Tooltip("The helpful phase restores movement and interaction speed as well as access to household activities.")]
    [SerializeField] private StatusEffectDefinition antiDepressEffect;
    [Tooltip("Both medication phases keep household activities available and protect against the zero-limit ending at the daily report.")]
    [SerializeField] private StatusEffectDefinition antiDepressComedownEffect;
    [Tooltip("Applied after waking for a duration based on the missing recovery time.")]
    [SerializeField] private StatusEffectDefinition sleepDeprivationEffect;
    [SerializeField] private MealManager mealManager;

    [Header("Environment Events")]
    [SerializeField] private EnvironmentEventManager environmentEvents;

    /// <summary>
    /// False while a morning save is loading, which keeps RefreshEffectiveHappyLimit from clamping
    /// or drawing happiness before the loaded values arrive. Start sets it for a fresh scene and
    /// CompleteMorningRestore sets it after a load.
    /// </summary>
    private bool _happyStateReady;

    public StatusEffectManager StatusEffects => statusEffects;
    internal MealManager Meals => mealManager;
    public DepressionVisuals DepressionVisuals => depressionVisuals;
    /// <summary>
    /// The status state works out the limit from the base maximum and the cap. Without a status
    /// manager the base maximum is used unchanged.
    /// </summary>
    public int EffectiveMaxHappyPoints => statusEffects != null
        ? statusEffects.State.GetHappyLimit(SceneVariables.Instance.maxHappyPoints,
            SceneVariables.Instance.happyPointsCap)
        : SceneVariables.Instance.maxHappyPoints;
    /// <summary>
    /// Either medication phase counts. DepressionGameplayFactor checks only the active phase.
    /// </summary>
    public bool HasAntidepressantSupport => HasStatusEffect(antiDepressEffect)
        || HasStatusEffect(antiDepressComedownEffect);

    /// <summary>
    /// Without an endings manager a fixed 15000 is returned. Otherwise the medication flag passed
    /// on is true when the limit after the report stays above zero or antidepressant support is
    /// active.
    /// </summary>
    public int EstimateReportJobOdds(int completedMonth, int happinessLimitAfterReport)
    {
        return endingsManager == null
            ? 15000
            : endingsManager.EstimateJobOdds(completedMonth, SceneVariables.Instance,
                happinessLimitAfterReport > 0 || HasAntidepressantSupport);
    }

    private bool HasStatusEffect(StatusEffectDefinition effect)
    {
        return effect != null && statusEffects != null && statusEffects.State.Contains(effect);
    }
    public float InteractionPowerMultiplier =>
        StatusMultiplier(StatusParameter.InteractionPower);
    public float SleepChanceMultiplier =>
        StatusMultiplier(StatusParameter.SleepChanceMultiplier);

    /// <summary>
    /// Missing manager yields 1. Otherwise the combined effect multiplier is clamped, so a
    /// multiplier of 0 becomes 0.05 and one of 25 becomes 10, which keeps speeds from reaching zero
    /// or growing without bound.
    /// </summary>
    private float StatusMultiplier(StatusParameter parameter)
    {
        return statusEffects == null
            ? 1f
            : Mathf.Clamp(statusEffects.State.GetMultiplier(parameter), 0.05f, 10f);
    }

    [Header("Depression Gameplay")]
    [SerializeField, Range(0.1f, 1f)] private float minimumMovementMultiplier = 0.8f;
    [SerializeField, Range(0.1f, 1f)] private float minimumInteractionSpeed = 0.85f;

    /// <summary>
    /// Returns 0 for a base limit of 5 or more and rises toward 1 as the limit falls. Examples:
    /// limit 3 gives (5-3)/4 = 0.5, and limit 1 gives 1. A limit of 0 is treated as 1 by the Max,
    /// so it also gives 1. Only the active antidepressant phase forces 0; the comedown phase does
    /// not.
    /// </summary>
    private float DepressionGameplayFactor
    {
        get
        {
            if (HasStatusEffect(antiDepressEffect))
                return 0f;

            int denominator = Mathf.Max(1, SceneVariables.Instance.maxHappyPoints);
            return Mathf.Clamp01((5f - denominator) / 4f);
        }
    }

    /// Lower happiness makes the player move less.
    public float MovementSpeedMultiplier => Mathf.Lerp(
        1f,
        minimumMovementMultiplier,
        DepressionGameplayFactor)
        * StatusMultiplier(StatusParameter.MovementSpeed);

    /// Lower happiness makes picking up and putting down objects slower.
    public float InteractionSpeedMultiplier => Mathf.Lerp(
        1f,
        minimumInteractionSpeed,
        DepressionGameplayFactor)
        * StatusMultiplier(StatusParameter.InteractionAnimationSpeed);

    /// The lowest plateau and its antidepressant comedown share the same helper paths.
    public bool AutoCompleteHouseholdMiniGames =>
        SceneVariables.Instance.maxHappyPoints <= 2 && !HasAntidepressantSupport;

    /// <summary>
    /// Tidying is blocked on the lowest plateau unless medication support is active, the same
    /// condition that auto-completes household mini-games.
    /// </summary>
    public bool CanTidyRoom =>
        SceneVariables.Instance != null
        && !AutoCompleteHouseholdMiniGames;

    /// <summary>
    /// Only the live singleton broadcasts. Physics.SyncTransforms runs right after the listeners so
    /// that colliders of objects moved back into place match their transforms before the next
    /// physics query.
    /// </summary>
    public void CleanupRoom()
    {
        if (Instance != this || !CanTidyRoom)
            return;

        OnRoomCleanupRequested?.Invoke(this);
        Physics.SyncTransforms();
    }
    /// <summary>
    /// Ensures a StatusEffectManager exists by finding one on this object or adding one. Its
    /// Changed event is hooked to RefreshEffectiveHappyLimit so that effects expiring on their own
    /// still update the clamp and the UI.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        if (statusEffects == null)
            statusEffects = GetComponent<StatusEffectManager>();
        if (statusEffects == null)
            statusEffects = gameObject.AddComponent<StatusEffectManager>();
        statusEffects.Changed += RefreshEffectiveHappyLimit;
        if (environmentEvents == null)
            environmentEvents = GetComponent<EnvironmentEventManager>();
    }

    /// <summary>
    /// Only the singleton listens for clock advances; a duplicate being destroyed in Awake never
    /// subscribes.
    /// </summary>
    void OnEnable()
    {
        if (Instance == this)
            TimeManager.MinutesAdvanced += OnMinutesAdvanced;
    }

    /// <summary>
    /// Stops pending fade and wake-up coroutines, then gives back the player controller if a
    /// wake-up was interrupted. Without this the controller could stay disabled after the object is
    /// turned off.
    /// </summary>
    void OnDisable()
    {
        TimeManager.MinutesAdvanced -= OnMinutesAdvanced;
        if (_dayFadeRoutine != null)
            StopCoroutine(_dayFadeRoutine);
        if (_wakeUpRoutine != null)
            StopCoroutine(_wakeUpRoutine);
        _dayFadeRoutine = _wakeUpRoutine = null;
        RestoreWakeUpMovement();
    }

    void OnDestroy()
    {
        if (statusEffects != null)
            statusEffects.Changed -= RefreshEffectiveHappyLimit;
        if (Instance == this)
            Instance = null;
    }

    // ── Статусы: препараты, алкоголь, отпуск, простуда ────────────────

    public void ApplyStatusEffect(StatusEffectDefinition effect)
    {
        // Adding effects is blocked after game over, but RemoveStatusEffect below still works.
        if (_gameOverActive)
            return;
        if (statusEffects != null)
            statusEffects.Apply(effect);
    }

    public void ApplyStatusEffect(StatusEffectDefinition effect, int durationMinutes)
    {
        if (_gameOverActive)
            return;
        if (statusEffects != null)
            statusEffects.ApplyTimed(effect, durationMinutes);
    }

    public void RemoveStatusEffect(StatusEffectDefinition effect)
    {
        if (statusEffects != null)
            statusEffects.Remove(effect);
    }

    /// Refresh both happiness bounds when a timed status effect expires.
    private void RefreshEffectiveHappyLimit()
    {
        // Current points are clamped to [0, cap], not to the effective limit, and the UI limit
        // shows the base maximum. The method returns early until _happyStateReady is set.
        if (!_happyStateReady || SceneVariables.Instance == null || uIManager == null)
            return;

        SceneVariables vars = SceneVariables.Instance;
        vars.happyPoints = Mathf.Clamp(vars.happyPoints,
            0, Mathf.Max(0, vars.happyPointsCap));
        uIManager.HappyPointsLimitUpdate(vars.maxHappyPoints);
        uIManager.HappyPointsUpdate(vars.happyPoints);
    }

    /// <summary>
    /// Clamps the base limit into [0, cap] before anything reads it. During a morning load,
    /// _happyStateReady stays false and the happiness refresh waits for CompleteMorningRestore.
    /// Environment events begin a day only on a fresh, non-preview start, because a loaded
    /// checkpoint restores that state itself.
    /// </summary>
    void Start()
    {
        SceneVariables vars = SceneVariables.Instance;
        vars.maxHappyPoints = Mathf.Clamp(vars.maxHappyPoints,
            0, Mathf.Max(0, vars.happyPointsCap));
        _happyStateReady = !MorningSave.IsLoading;
        RefreshEffectiveHappyLimit();
        depressionVisuals.ApplyState(vars.maxHappyPoints, vars.happyPointsCap);
        if (depressionMusic != null)
            depressionMusic.ApplyState(vars.maxHappyPoints, vars.happyPointsCap, true);
        if (dailyPlansManager != null)
        {
            dailyPlansManager.Initialize(vars);
            uIManager.BindDailyPlans(dailyPlansManager);
        }
        if (environmentEvents != null && !MorningSave.IsLoading
            && !SteamReviewMode.IsPreview)
            environmentEvents.BeginDay();
    }

    /// <summary>
    /// The action is marked for today before the database lookup, so even an unknown id counts as
    /// done. Chance = baseChance × multiplier − usage × decayPerUse, with a floor of 0.05. Example:
    /// base 0.6, multiplier 1, usage 2, decay 0.1 gives 0.4. A negative multiplier acts as 0 and
    /// lands on the floor.
    /// </summary>
    public void TryGetHappyById(string actionId, float chanceMultiplier = 1f,
        float rewardFraction = 1f)
    {
        if (_gameOverActive)
            return;

        if (!float.IsFinite(rewardFraction) || rewardFraction <= 0f)
            return;

        // Mark regardless of probability or progress toward the next happiness point.
        SceneVariables.Instance.MarkTodayAction(actionId);

        ActionTimeData data = actionDatabase.GetData(actionId);
        if (data == null) { Debug.LogWarning("Нет данных для действия с id: " + actionId); return; }

        int usageCount = GetUsageCount(actionId);

        if (!float.IsFinite(chanceMultiplier))
            chanceMultiplier = 1f;
        float adjustedChance = Mathf.Max(0.05f,
            data.baseChance * Mathf.Max(0f, chanceMultiplier) - usageCount * data.decayPerUse);
        Debug.Log(actionId + " used by " + usageCount);

        // Usage is added only after the wheel is built, so the first use of an action rolls with a
        // count of 0.
        TryGetHappy(adjustedChance, 1, true, rewardFraction);
        IncrementUsage(actionId, data.UsagePerUse);
    }

    /// <summary>
    /// The fraction defaults to 1 and is clamped to [0, 1]; zero, negative or non-finite fractions
    /// do nothing. Example: timeCost 40 with fraction 0.3 spends RoundToInt(12) = 12 minutes. The
    /// environment is notified in both branches, but fatigue and the time popup only when the
    /// action has a time cost.
    /// </summary>
    public void SpendTime(string actionId, float popupDelay = 0, float actionFraction = 01)
    {
        if (_gameOverActive)
            return;

        if (!float.IsFinite(actionFraction) || actionFraction <= 0f)
            return;

        actionFraction = Mathf.Clamp01(actionFraction);

        SceneVariables.Instance.MarkTodayAction(actionId);

        ActionTimeData data = actionDatabase.GetData(actionId);
        if (data == null) { Debug.LogWarning("Нет данных для действия с id: " + actionId); return; }

        if (endingsManager != null)
            endingsManager.RecordAction(actionId, actionFraction);

        if (data.timeCost > 0)
        {
            int appliedCost = Mathf.RoundToInt(data.timeCost * actionFraction);
            TimeManager.Instance.SpendTime(appliedCost);
            uIManager.ShowTimeSpentPopup(appliedCost, popupDelay);
            if (environmentEvents != null)
                environmentEvents.NotifyPlayerAction(actionId);

            if (fatigueManager != null)
                fatigueManager.OnTimeSpent(appliedCost);
        }
        else if (environmentEvents != null)
        {
            environmentEvents.NotifyPlayerAction(actionId);
        }
    }

    /// <summary>
    /// Records a full completion and tells the environment, but spends no time and rolls no
    /// happiness.
    /// </summary>
    public void RecordActionWithoutTime(string actionId)
    {
        if (_gameOverActive || string.IsNullOrWhiteSpace(actionId))
            return;

        SceneVariables.Instance.MarkTodayAction(actionId);
        if (endingsManager != null)
            endingsManager.RecordAction(actionId, 1f);

        if (environmentEvents != null)
            environmentEvents.NotifyPlayerAction(actionId);
    }

    /// Record that the player deliberately sent a complete job application.
    public void RecordApplicationSent()
    {
        if (!_gameOverActive && endingsManager != null)
            endingsManager.RecordApplicationSent();
    }
    /// <summary>
    /// Counts as a full completion of the fixed action id shown.
    /// </summary>
    public void RecordLeafFieldCleared()
    {
        if (!_gameOverActive && endingsManager != null)
            endingsManager.RecordAction("PC_GameFieldCleared", 1f);
    }

    /// Record a dish produced by the monitor's deliberate cooking route.
    public void RecordPreparedMeal(GameObject spawnedResult)
    {
        if (!_gameOverActive && endingsManager != null)
            endingsManager.RecordPreparedMeal(spawnedResult);
    }

    /// <summary>
    /// The meal log uses the variety id when one is given and the food action otherwise, while the
    /// happiness roll always uses the food action. When a separate time action is given, SpendTime
    /// records and notifies only that id, so the food action is recorded and notified here first.
    /// Otherwise SpendTime on the food action covers both.
    /// </summary>
    public void FinishMeal(string foodActionId, string foodVarietyId = null,
        string timeActionId = null, float chanceMultiplier = 1f)
    {
        if (_gameOverActive || _dayTransitionActive)
            return;

        if (mealManager != null)
            mealManager.RecordMeal(string.IsNullOrWhiteSpace(foodVarietyId)
                ? foodActionId : foodVarietyId);
        TryGetHappyById(foodActionId, chanceMultiplier);
        if (!string.IsNullOrEmpty(timeActionId) && timeActionId != foodActionId)
        {
            if (endingsManager != null)
                endingsManager.RecordAction(foodActionId, 1f);
            if (environmentEvents != null)
                environmentEvents.NotifyPlayerAction(foodActionId);
            SpendTime(timeActionId);
        }
        else
        {
            SpendTime(foodActionId);
        }
    }

    /// Test the depression failure cutscene while awake in the bedroom.
    public void PreviewGameOverCutscene(PlayableDirector director)
    {
        // Previews run only in play mode and never on top of another game over, day transition or
        // running controller.
        if (!Application.isPlaying || _gameOverActive || _dayTransitionActive
            || gameOverController == null || gameOverController.IsActive)
            return;
        if (director == null || director.playableAsset == null
            || !director.isActiveAndEnabled)
            return;
        // Requires player controls enabled, no pause and no mini-game, so the preview starts from
        // ordinary gameplay.
        if (!InputManager.Controls.Player.enabled
            || (PauseController.Instance != null && PauseController.Instance.IsPaused)
            || (MiniGameManager.Instance != null && MiniGameManager.Instance.IsPlaying))
        {
            Debug.LogWarning(
                "Test the cutscene after the intro, with gameplay active and menus closed.", this);
            return;
        }

        // Setting the game-over flag stops other actions and any pending day fade while the
        // preview plays.
        _forcedWakeEffect = null;
        _gameOverActive = true;
        gameOverController.TestCutscene(director);
    }

    /// Test an ending presentation while awake in the bedroom.
    public void PreviewEndingCutscene(string endingId, string title)
    {
        if (_gameOverActive || _dayTransitionActive
            || endingCutscenes == null || !endingCutscenes.CanPlay(endingId))
            return;
        if (!InputManager.Controls.Player.enabled
            || (PauseController.Instance != null && PauseController.Instance.IsPaused)
            || (MiniGameManager.Instance != null && MiniGameManager.Instance.IsPlaying))
        {
            Debug.LogWarning("Test the ending after the intro, with gameplay active and menus closed.", this);
            return;
        }
        PresentEnding(endingId, title);
    }

    public void PreviewFallbackEnding()
    {
        // Available only in the review preview mode. The title comes from the endings definition
        // when there is one, otherwise from the fixed text.
        if (!SteamReviewMode.IsPreview || _gameOverActive || _dayTransitionActive
            || !InputManager.Controls.Player.enabled)
            return;
        PresentEnding("fallback", endingsManager != null && endingsManager.Definition != null
            ? endingsManager.Definition.fallbackTitle : "Ending: Agoraphobia");
    }

    /// <summary>
    /// Cancels any prepared sleep event and sets game over before capturing statistics. The endings
    /// cutscene is used when it agrees to play; otherwise the UI shows a plain ending screen.
    /// </summary>
    private void PresentEnding(string endingId, string title)
    {
        if (environmentEvents != null)
            environmentEvents.CancelPreparedSleep();
        _forcedWakeEffect = null;
        _gameOverActive = true;
        EndingStatistics stats = endingsManager != null
            ? endingsManager.CaptureStatistics() : new EndingStatistics();
        if (endingCutscenes != null && endingCutscenes.Play(endingId, title, stats))
            return;
        uIManager.ShowEnding(title, endingId);
    }

    public void AddAwakeEnergy(float minutes)
    {
        if (fatigueManager != null)
            fatigueManager.AddEnergy(minutes);
    }

    /// <summary>
    /// Unlike AddAwakeEnergy, this adds energy only while the player is overtired and no game over
    /// or day transition is running.
    /// </summary>
    public void AddAwakeEnergyIfTired(float minutes)
    {
        if (!_gameOverActive && !_dayTransitionActive && fatigueManager != null
            && fatigueManager.IsOvertired)
            fatigueManager.AddEnergy(minutes);
    }

    /// <summary>
    /// Without an endings manager the base duration is used, but never less than 1 minute.
    /// </summary>
    public int GetAlcoholDuration(string actionId, int baseMinutes)
    {
        return endingsManager == null
            ? Mathf.Max(1, baseMinutes)
            : endingsManager.GetAlcoholDuration(actionId, baseMinutes);
    }

    public bool HasPendingHappinessRewards =>
        uIManager != null && uIManager.HasPendingHappinessRewards;

    /// <summary>
    /// Returns false with no side effects when a transition or game over is running or any needed
    /// system is missing. Otherwise it stores the wake effect for the morning, records the action,
    /// adds the points (negative values become 0) before the day ends, and ends the day ignoring
    /// the alarm after a 1 second delay.
    /// </summary>
    public bool TryFinishDayFromDust(int happyPoints, StatusEffectDefinition wakeEffect)
    {
        if (_dayTransitionActive || _gameOverActive || wakeEffect == null
            || statusEffects == null
            || SceneVariables.Instance == null || TimeManager.Instance == null
            || uIManager == null || dailyReport == null)
            return false;

        _forcedWakeEffect = wakeEffect;
        SceneVariables.Instance.MarkTodayAction("EatDrugs");
        if (endingsManager != null)
            endingsManager.RecordAction("EatDrugs", 1f);
        AddHappyPoints(Mathf.Max(0, happyPoints));
        FinishDayFromExhaustion(null, true, 1f);
        return true;
    }

    /// <summary>
    /// Item use is suspended at once so nothing can be used during the fade. Under black, the
    /// caller's reset runs first, then the held item is dropped and use events resume. A call made
    /// while a transition is already running leaves everything untouched.
    /// </summary>
    public void FinishDayFromExhaustion(Action resetUnderBlack = null, bool ignoreAlarm = false,
        float delayBeforeFade = 0f)
    {
        if (_dayTransitionActive)
            return;

        if (playerInteraction == null && SceneVariables.Instance.player != null)
            playerInteraction = SceneVariables.Instance.player.GetComponent<PlayerInteractActive>();
        if (playerInteraction != null)
            playerInteraction.SetUseEventsSuspended(true);

        FinishDay(() =>
        {
            resetUnderBlack?.Invoke();
            if (playerInteraction != null)
            {
                playerInteraction.DropHeldItemInstant();
                playerInteraction.SetUseEventsSuspended(false);
            }
        }, ignoreAlarm, delayBeforeFade);
    }

    // ── Колесо счастья ────────────────────────────────────────────────

    /// <summary>
    /// Данные о перечне возможных очков счастья, шансах на получение и прочем.
    /// Данные считываются через UIManager для отображения на экране
    /// </summary>
    public void TryGetHappy(float chance, int numbers, bool visible,
        float rewardFraction = 1f)
    {
        // One plan is shared by every wheel. Without a status manager a single wheel spins.
        // Results arrive later through the UI callback, and each success adds numbers points, or
        // twice that on a bonus (1 becomes 2).
        if (_gameOverActive)
            return;

        if (!float.IsFinite(rewardFraction) || rewardFraction <= 0f)
            return;

        HappinessWheelPlan plan = new HappinessWheelPlan(chance,
            statusEffects != null ? statusEffects.State : null, rewardFraction);
        int wheelCount = statusEffects != null ? statusEffects.WheelCount : 1;
        for (int i = 0; i < wheelCount; i++)
            uIManager.WheelOfHappy(plan, (success, isBonus) =>
            {
                if (!success)
                    return;

                int gainedPoints = isBonus ? numbers * 2 : numbers;
                AddHappyPoints(gainedPoints);
            });
    }

    private int GetUsageCount(string id)
    {
        return _usageCounts.TryGetValue(id, out int count) ? count : 0;
    }

    /// <summary>
    /// Adds at least 1 even when UsagePerUse is zero or negative. Summing in long and taking Min
    /// keeps the count from wrapping past int.MaxValue.
    /// </summary>
    private void IncrementUsage(string id, int amount)
    {
        int current = GetUsageCount(id);
        _usageCounts[id] = (int)Math.Min(int.MaxValue,
            (long)current + Mathf.Max(1, amount));
    }

    /// <summary>
    /// Current points are first pulled into [0, cap]. The upper bound is the larger of the current
    /// value and the effective limit. Example: 3 points, limit 4, +2 gives 4. If the limit has
    /// dropped to 2 while 3 points are held, a gain leaves 3 and does not reduce it.
    /// </summary>
    private void AddHappyPoints(int points)
    {
        if (_gameOverActive)
            return;

        SceneVariables vars = SceneVariables.Instance;
        int current = Mathf.Clamp(vars.happyPoints, 0, Mathf.Max(0, vars.happyPointsCap));
        vars.happyPoints = Mathf.Clamp(current + points, 0, Mathf.Max(current, EffectiveMaxHappyPoints));
        RefreshEffectiveHappyLimit();
    }

    // ── Новый день ────────────────────────────────────────────────────

    /// Enable the smartphone through the gameplay guard without pausing the game.
    public void EnableSmartphone()
    {
        // InputManager.CanOpenSmartphone is checked as well, so the phone cannot open over a
        // locked state.
        if (_gameOverActive || _dayTransitionActive || !InputManager.CanOpenSmartphone)
            return;

        uIManager.ActivateSmarthphone();
        ReportTutorial(TutorialSignal.PhoneOpened);
    }

    /// <summary>
    /// Ends the day with no bed reset and with the alarm respected.
    /// </summary>
    public void ShowDailyReport()
    {
        FinishDay(null);
    }

    /// <summary>
    /// The whole night is planned here. Example: ending at 23:00 (1380) with the alarm at 7 gives
    /// 480 minutes until the alarm. A natural 540 becomes 480, the wake time is (1380+480)%1440 =
    /// 420 (07:00), and the wake counts as an alarm wake. A natural 450 wakes at 06:30 as a natural
    /// wake instead.
    /// </summary>
    public void FinishDay(Action resetBed, bool ignoreAlarm = false,
        float delayBeforeFade = 0f)
    {
        if (_dayTransitionActive)
            return;

        // Pending fatigue actions are cancelled before the flags change, so none of them starts a
        // second sleep during this transition.
        if (fatigueManager != null)
            fatigueManager.CancelPending();

        _dayTransitionActive = true;
        _newDayStarted = false;
        // Only explicit wake-up rules are allowed to clear a persistent condition.
        if (statusEffects != null)
            statusEffects.BeforeSleep();
        TimeManager time = TimeManager.Instance;
        int currentMinuteOfDay = time.currentHour * 60 + time.currentMinute;
        if (sleepRecovery == null)
            sleepRecovery = new SleepRecoveryRules();
        // Required sleep depends on how long the player has been awake. Tomorrow's deprivation is
        // measured against this value.
        _plannedRequiredSleepMinutes = sleepRecovery.RequiredSleepMinutes(
            time.minutesSinceWakeUp);
        int naturalSleepMinutes = CalculateNaturalSleepMinutes();
        int desiredSleepMinutes = ignoreAlarm
            ? naturalSleepMinutes : CalculateSleepMinutes(naturalSleepMinutes);
        _plannedSleepMinutes = desiredSleepMinutes;
        _plannedWakeEvent = null;
        // Environment events may shorten the sleep and report which event woke the player. Active
        // effects that prevent noise wakes are passed in, along with the natural length for
        // reference.
        if (environmentEvents != null)
            _plannedSleepMinutes = environmentEvents.PrepareSleep(currentMinuteOfDay,
                _plannedSleepMinutes, time.currentMonth + 1,
                statusEffects != null && statusEffects.State.PreventsNoiseWake,
                out _plannedWakeEvent, naturalSleepMinutes);
        // A noise wake is detected only when the environment cut the planned sleep short.
        _plannedNoiseWakeup = _plannedSleepMinutes < desiredSleepMinutes;
        _plannedWakeUpTime = (currentMinuteOfDay + _plannedSleepMinutes) % 1440;
        // An alarm wake needs the alarm enabled, the alarm not ignored, and a sleep length exactly
        // equal to the minutes until the alarm. A natural wake before the alarm stays a natural
        // wake.
        _plannedAlarmWakeup = !ignoreAlarm && SceneVariables.Instance.alarmEnabled
            && _plannedSleepMinutes == MinutesUntilAlarm(
                currentMinuteOfDay, SceneVariables.Instance.alarmHours);

        // All three input maps stay off through the fade, the report and the new-day setup; later
        // gameplay code turns them back on.
        InputManager.Controls.Player.Disable();
        InputManager.Controls.SmartPhone.Disable();
        InputManager.Controls.MiniGames.Disable();

        // The delay routine is stored so OnDisable can cancel it.
        if (delayBeforeFade > 0f)
            _dayFadeRoutine = StartCoroutine(
                DelayDailyReport(resetBed, delayBeforeFade));
        else
            FadeToDailyReport(resetBed);
    }

    /// <summary>
    /// After the wait the state is checked again, because the object may have been disabled or an
    /// ending or game over may have started in the meantime.
    /// </summary>
    private System.Collections.IEnumerator DelayDailyReport(Action resetBed, float delay)
    {
        yield return new WaitForSeconds(delay);
        _dayFadeRoutine = null;
        if (!isActiveAndEnabled || !_dayTransitionActive || _gameOverActive)
            yield break;
        FadeToDailyReport(resetBed);
    }

    /// <summary>
    /// Under the black screen: the caller's reset runs, any held item is dropped (which also keeps
    /// hands free for the next morning checkpoint), cleanliness is checked, and the report opens
    /// with StartNewDay as its continuation.
    /// </summary>
    private void FadeToDailyReport(Action resetBed)
    {
        uIManager.FadeScreen(true, () =>
        {
            resetBed?.Invoke();

            if (playerInteraction == null && SceneVariables.Instance.player != null)
                playerInteraction = SceneVariables.Instance.player.GetComponent<PlayerInteractActive>();

            if (playerInteraction != null)
                playerInteraction.DropHeldItemInstant();

            if (cleanlinessManager != null)
                cleanlinessManager.CheckBeforeReport();
            dailyReport.ShowReport(StartNewDay);
        });
    }

    /// <summary>
    /// Runs only once per transition. Under black it applies the report result, then stops on game
    /// over or a chosen ending before changing any day state. Otherwise it advances the clock and
    /// rebuilds the morning, in the order below.
    /// </summary>
    public void StartNewDay()
    {
        if (!_dayTransitionActive || _newDayStarted)
            return;
        _newDayStarted = true;
        InputManager.Controls.Player.Disable();
        InputManager.Controls.SmartPhone.Disable();
        InputManager.Controls.MiniGames.Disable();

        uIManager.FadeScreen(true, () =>
        {
            SceneVariables vars = SceneVariables.Instance;
            TimeManager time = TimeManager.Instance;
            if (environmentEvents != null)
                environmentEvents.EndDay();

            // Example: base limit 3 with a report change of −1 gives 2. A change of −5 clamps to
            // 0, which leads to the game-over branch unless medication support is active.
            vars.maxHappyPoints = Mathf.Clamp(vars.maxHappyPoints + dailyReport.HappyLimitChange,
                0, Mathf.Max(0, vars.happyPointsCap));
            vars.happyPoints = Mathf.Clamp(vars.happyPoints, 0, Mathf.Max(0, vars.happyPointsCap));
            if (depressionMusic != null)
                depressionMusic.ApplyState(
                    vars.maxHappyPoints, vars.happyPointsCap, false);
            // Either medication phase prevents this game over even when the limit is zero.
            if (vars.maxHappyPoints <= 0 && !HasAntidepressantSupport)
            {
                if (environmentEvents != null)
                    environmentEvents.CancelPreparedSleep();
                _forcedWakeEffect = null;
                _gameOverActive = true;
                if (gameOverController != null)
                    gameOverController.Begin();
                else
                {
                    Debug.LogWarning("GameManager: assign the GameOverController.", this);
                    uIManager.ShowEnding("Ending: Depression", "depression");
                }
                return;
            }

            if (endingsManager != null && endingsManager.TrySelectEnding(
                time.currentMonth, vars, out string endingTitle))
            {
                PresentEnding(endingsManager.SelectedEndingId, endingTitle);
                return;
            }

            if (dailyPlansManager != null)
                dailyPlansManager.FinishDay();
            // The date is captured before the clock advances so that the sleep transition can
            // animate from the old date to the new one.
            SleepTransitionUI.DateState from = SleepTransitionUI.Capture(time);
            lastSleepMinutes = _plannedSleepMinutes;
            LastRequiredSleepMinutes = _plannedRequiredSleepMinutes;
            LastWakeEvent = _plannedWakeEvent;
            // Noise takes priority over the alarm. A plan marked as both is reported as a noise
            // wake.
            LastWakeReason = _plannedNoiseWakeup
                ? SleepWakeReason.Noise
                : _plannedAlarmWakeup
                    ? SleepWakeReason.Alarm
                    : SleepWakeReason.Natural;
            // Maintenance decides whether any ongoing ordinary condition survives.
            if (statusEffects != null)
                statusEffects.BeginDay();
            time.StartNewDayAt(_plannedWakeUpTime, _plannedSleepMinutes);
            if (statusEffects != null)
                statusEffects.AfterSleep();
            StatusEffectDefinition selectedWakeEffect = _forcedWakeEffect;
            _forcedWakeEffect = null;
            if (statusEffects != null && selectedWakeEffect != null)
                statusEffects.Apply(selectedWakeEffect);
            // Any earlier deprivation effect is always removed, and a new one is applied only for
            // a positive shortfall, lasting that many minutes.
            int sleepDeprivation = sleepRecovery.DeprivationMinutes(
                _plannedRequiredSleepMinutes, lastSleepMinutes);
            if (statusEffects != null && sleepDeprivationEffect != null)
            {
                statusEffects.Remove(sleepDeprivationEffect);
                if (sleepDeprivation > 0)
                    statusEffects.ApplyTimed(sleepDeprivationEffect, sleepDeprivation);
            }
            vars.currentMoney -= vars.moneyDecay;

            // Today's actions are cleared before SleepDeprived is marked, so the mark belongs to
            // the new day.
            vars.ClearTodayActions();
            if (sleepDeprivation > 0)
                vars.MarkTodayAction("SleepDeprived");
            if (cleanlinessManager != null)
            {
                if (playerInteraction == null && vars.player != null)
                {
                    playerInteraction =
                        vars.player.GetComponent<PlayerInteractActive>();
                }
                cleanlinessManager.BeginDay(playerInteraction);
            }
            // Room cleanup runs after cleanliness has begun the day and only when tidying is
            // allowed. Usage counts then drop by one.
            CleanupRoom();
            RecoverActionEnjoyment();

            // Happiness always starts each morning at zero; only the limit carries over.
            vars.happyPoints = 0;

            uIManager.HappyPointsUpdate(0);
            uIManager.HappyPointsLimitUpdate(vars.maxHappyPoints);
            depressionVisuals.ApplyState(vars.maxHappyPoints, vars.happyPointsCap);

            OnNewDayStarted?.Invoke();
            if (dailyPlansManager != null)
                dailyPlansManager.BeginDay();

            // The transition calls RevealNewDay when it ends and gets WakeToAlarm only for an
            // alarm wake. Without the transition UI, WakeToAlarm checks the plan itself before the
            // reveal.
            if (sleepTransition != null)
                sleepTransition.Play(from, SleepTransitionUI.Capture(time),
                    _plannedSleepMinutes, RevealNewDay,
                    _plannedAlarmWakeup ? WakeToAlarm : null);
            else
            {
                WakeToAlarm();
                RevealNewDay();
            }
        });
    }

    /// <summary>
    /// The this == null test catches a destroyed component when a UI callback arrives late. The
    /// call is ignored once the transition is over or while a reveal is already running.
    /// </summary>
    private void RevealNewDay()
    {
        if (this == null || !_dayTransitionActive || _wakeUpRoutine != null)
            return;

        _wakeUpRoutine = StartCoroutine(RevealWakeUp());
    }

    /// Wake and restore a character who fainted instead of going to sleep.
    internal void RevealGameOverMorning(Action onAwake)
    {
        // Ignored while another wake-up is running, so the fainting reveal never overlaps a normal
        // one.
        if (_wakeUpRoutine != null)
            return;
        _wakeUpRoutine = StartCoroutine(RevealWakeUp(onAwake));
    }

    /// <summary>
    /// Moves the player to the bed with the controller disabled, resets pose and interaction data,
    /// suspends item use, fades in, and waits for both the fade and the wake-up animation. The
    /// game-over path hands off to its callback and leaves the transition flag and the checkpoint
    /// alone.
    /// </summary>
    private System.Collections.IEnumerator RevealWakeUp(Action gameOverAwake = null)
    {
        GameObject player = SceneVariables.Instance.player;
        bool playWakeUp = bedPosition != null && player != null;
        if (playWakeUp)
        {
            _wakeUpController = player.GetComponent<PlayerController>();
            if (_wakeUpController != null)
            {
                _restoreWakeUpController = _wakeUpController.enabled;
                _wakeUpController.enabled = false;
                _wakeUpController.Teleport(bedPosition.position, bedPosition.rotation);
            }
            else
            {
                playWakeUp = false;
                Debug.LogWarning(
                    "GameManager: the player needs a PlayerController to wake up at BedPosition.", this);
            }

            PlayerData data = player.GetComponent<PlayerData>();
            if (data != null)
            {
                data.currentPose = PlayerPose.Standing;
                data.isInteracting = false;
                data.interactTarget = null;
            }
        }

        if (playerInteraction != null)
            playerInteraction.SetUseEventsSuspended(true);

        // The animation is used only when the animator exists and is active; otherwise the routine
        // waits for the fade alone.
        playWakeUp &= wakeUpAnimator != null && wakeUpAnimator.isActiveAndEnabled;
        if (playWakeUp)
        {
            // Reset an unconsumed trigger so every post-sleep wake-up replays it.
            wakeUpAnimator.ResetTrigger("trWakeup");
            wakeUpAnimator.SetTrigger("trWakeup");
            // Advancing the animator by zero time processes the trigger now, so the polling loop
            // below sees the wake-up state and does not end early.
            wakeUpAnimator.Update(0f);
        }

        bool revealed = false;
        uIManager.FadeScreen(false, () => revealed = true);

        // One frame passes before polling starts.
        yield return null;
        while (!revealed || (playWakeUp && IsWakeUpPlaying()))
            yield return null;

        RestoreWakeUpMovement();
        _wakeUpRoutine = null;

        if (gameOverAwake != null)
        {
            gameOverAwake();
            yield break;
        }

        if (playerInteraction != null)
            playerInteraction.SetUseEventsSuspended(false);

        _dayTransitionActive = false;
        // The checkpoint is taken only after the transition flag clears and the player is free
        // again, which matches the free-hands rule in CaptureSave.
        MorningSave.CaptureMorning();
        InputManager.StopMiniGame(false);

        if (LastWakeReason == SleepWakeReason.Noise)
            ShowNotification(GameLocalization.Text("gameplay.thought.woken_by_noise"));
    }

    /// <summary>
    /// True while the base layer is in the WakeUp state or moving into it.
    /// </summary>
    private bool IsWakeUpPlaying()
    {
        if (wakeUpAnimator == null || !wakeUpAnimator.isActiveAndEnabled)
            return false;
        if (wakeUpAnimator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer.WakeUp"))
            return true;
        return wakeUpAnimator.IsInTransition(0)
            && wakeUpAnimator.GetNextAnimatorStateInfo(0).IsName("Base Layer.WakeUp");
    }

    /// <summary>
    /// Puts back the controller's earlier enabled state instead of forcing it on, and forgets it so
    /// a second call does nothing.
    /// </summary>
    private void RestoreWakeUpMovement()
    {
        if (_wakeUpController == null)
            return;
        _wakeUpController.enabled = _restoreWakeUpController;
        _wakeUpController = null;
    }

    public void ShowNotification(string message)
    {
        // Blank messages are dropped, including a missing localization result that comes back
        // empty.
        if (string.IsNullOrWhiteSpace(message))
            return;

        uIManager.ShowNotification(message);
    }

    /// Show or hide persistent gameplay UI without toggling every subsystem.
    /// The smartphone keeps its own layout owned by SmarthphoneUI.
    public void SetInGameUIVisible(bool visible, float duration = 0.15f)
    {
        uIManager.InGameUIVisible(visible, 0f, duration);
    }

    // ── Будильник ────────────────────────────────────────────────────

    /// Store the next wake-up time selected from the phone's native time picker.
    public void SetAlarm(int hour)
    {
        // Only whole hours are stored, clamped to 0–23, and setting an hour always turns the alarm
        // on.
        SceneVariables vars = SceneVariables.Instance;
        if (vars == null)
            return;

        vars.alarmHours = Mathf.Clamp(hour, 0, 23);
        vars.alarmEnabled = true;
    }

    public void DisableAlarm()
    {
        if (SceneVariables.Instance != null)
        {
            SceneVariables.Instance.alarmEnabled = false;
        }
    }

    /// <summary>
    /// Works out the minute before this advance and fires when the skipped span reaches the alarm.
    /// Example: 07:10 after 30 minutes starts at 06:40, the alarm at 7 is 20 minutes away, so it
    /// fires. Across midnight, 00:10 after 30 starts at 23:40. Advances during a day transition are
    /// ignored; the sleep alarm goes through WakeToAlarm instead.
    /// </summary>
    private void OnMinutesAdvanced(int minutes)
    {
        if (Instance != this || _dayTransitionActive || minutes <= 0)
            return;

        SceneVariables vars = SceneVariables.Instance;
        TimeManager time = TimeManager.Instance;
        if (vars == null || time == null || !vars.alarmEnabled)
        {
            return;
        }

        int currentMinute = time.currentHour * 60 + time.currentMinute;
        // Taking minutes modulo 1440 keeps the start inside one day; any advance of 1440 or more
        // always fires, since the distance is at most 1440.
        int startMinute = (currentMinute - minutes % 1440 + 1440) % 1440;
        if (minutes >= MinutesUntilAlarm(startMinute, vars.alarmHours))
            TriggerAlarm(false);
    }

    private void WakeToAlarm()
    {
        if (this != null && _plannedAlarmWakeup)
            TriggerAlarm(true);
    }

    /// <summary>
    /// The alarm fires once: the plan and the enabled flag are cleared, and SetAlarm must be called
    /// again to re-arm it.
    /// </summary>
    private void TriggerAlarm(bool wakingFromSleep)
    {
        _plannedAlarmWakeup = false;
        DisableAlarm();
        alarmAudio?.PlayCharacterSound(wakingFromSleep
            ? wakeAlarmSoundId : shortAlarmSoundId);
        if (phoneNotifications != null)
            phoneNotifications.ShowAlarm();
    }

    /// <summary>
    /// Returns 1–1440. Being exactly on the alarm hour gives 1440, a full day, not 0. Example:
    /// 07:00 with the alarm at 7 gives 1440, and 06:30 gives 30.
    /// </summary>
    private static int MinutesUntilAlarm(int minuteOfDay, int hour)
    {
        int minutes = (Mathf.Clamp(hour, 0, 23) * 60 - minuteOfDay + 1440) % 1440;
        return minutes == 0 ? 1440 : minutes;
    }

    /// <summary>
    /// With the alarm on, the sleep ends at whichever comes first, the natural wake or the alarm.
    /// </summary>
    private int CalculateSleepMinutes(int naturalSleepMinutes)
    {
        SceneVariables vars = SceneVariables.Instance;
        if (!vars.alarmEnabled)
        {
            return naturalSleepMinutes;
        }

        TimeManager time = TimeManager.Instance;
        int currentMinute = time.currentHour * 60 + time.currentMinute;
        int minutesUntilAlarm = MinutesUntilAlarm(currentMinute, vars.alarmHours);
        return Mathf.Min(naturalSleepMinutes, minutesUntilAlarm);
    }

    /// <summary>
    /// Random.Range with ints excludes its upper bound, hence the +1. Example: required 480 with a
    /// variation of 60 gives 480–540. The variation is clamped to 0–180.
    /// </summary>
    private int CalculateNaturalSleepMinutes()
    {
        if (sleepRecovery == null)
            sleepRecovery = new SleepRecoveryRules();
        int required = sleepRecovery.RequiredSleepMinutes(TimeManager.Instance.minutesSinceWakeUp);
        int variation = Mathf.Clamp(sleepRecovery.naturalVariationMinutes, 0, 180);
        return required + UnityEngine.Random.Range(0, variation + 1);
    }

    /// <summary>
    /// The keys are copied first because changing the dictionary while iterating its own keys would
    /// throw. Example: 3 becomes 2, and 1 is removed.
    /// </summary>
    private void RecoverActionEnjoyment()
    {
        foreach (string key in new List<string>(_usageCounts.Keys))
        {
            int current = _usageCounts[key] - 1;
            if (current <= 0)
                _usageCounts.Remove(key);
            else
                _usageCounts[key] = current;
        }
    }

    /// <summary>
    /// Tutorial calls are dropped silently when no tutorial manager is assigned.
    /// </summary>
    public void ReportTutorial(TutorialSignal signal)
    {
        if (tutorialManager != null)
            tutorialManager.Report(signal);
    }

    public void SetTutorialContext(TutorialContext context)
    {
        if (tutorialManager != null)
            tutorialManager.SetContext(context);
    }

    public void ShowTutorialHints(IReadOnlyList<TutorialHint> hints)
    {
        uIManager.ShowTutorialHints(hints);
    }

    /// <summary>
    /// JsonUtility cannot serialize a Dictionary, so the usage counts are saved as a list of id and
    /// count pairs.
    /// </summary>
    [System.Serializable]
    private sealed class Usage { public string id; public int count; }

    /// <summary>
    /// A usageVersion below 1, including JSON that lacks the field and so loads as 0, marks counts
    /// that still need scaling by UsagePerUse on restore. CaptureSave always writes 1.
    /// </summary>
    [System.Serializable]
    private sealed class SavedGame
    {
        public int usageVersion;
        public int lastSleep;
        public int requiredSleep;
        public SleepWakeReason wakeReason;
        public string wakeEvent;
        public Vector3 position;
        public Quaternion rotation;
        public MealManager.SaveData meals;
        public List<Usage> usage = new();
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => -600;

    /// <summary>
    /// Throws when the player holds an item, so a checkpoint is never saved with something in hand.
    /// It stores the player pose, last sleep results, meal state and every usage count.
    /// </summary>
    public string CaptureSave()
    {
        Transform player = SceneVariables.Instance.player.transform;
        PlayerInteractActive interaction = player.GetComponent<PlayerInteractActive>();
        if (interaction != null && interaction.IsHoldingItem)
            throw new InvalidOperationException(
                "A morning checkpoint requires free hands.");
        SavedGame saved = new()
        {
            usageVersion = 1,
            lastSleep = lastSleepMinutes,
            position = player.position,
            rotation = player.rotation,
            requiredSleep = LastRequiredSleepMinutes,
            wakeReason = LastWakeReason,
            wakeEvent = LastWakeEvent,
            meals = mealManager != null ? mealManager.CaptureMealState() : null
        };
        foreach (var pair in _usageCounts)
            saved.usage.Add(new Usage { id = pair.Key, count = pair.Value });
        return JsonUtility.ToJson(saved);
    }

    /// <summary>
    /// Invalid JSON or a missing usage list throws before any state changes. Blank ids are skipped
    /// and negative counts become 0. Example: at version 0, count 2 with UsagePerUse 3 restores as
    /// 6. An unknown wake reason falls back to Natural, and all transition flags and pending sleep
    /// plans are cleared.
    /// </summary>
    public void RestoreSave(string json)
    {
        SavedGame saved = JsonUtility.FromJson<SavedGame>(json);
        if (saved == null || saved.usage == null)
            throw new InvalidOperationException("Invalid morning game state.");
        if (mealManager != null)
            mealManager.RestoreMealState(saved.meals);
        _usageCounts.Clear();
        foreach (Usage usage in saved.usage)
        {
            if (usage == null || string.IsNullOrEmpty(usage.id))
                continue;
            int count = Mathf.Max(0, usage.count);
            if (saved.usageVersion < 1)
            {
                int weight = actionDatabase != null
                    && actionDatabase.GetData(usage.id) is ActionTimeData actionData
                    ? actionData.UsagePerUse : 1;
                count = (int)Math.Min(int.MaxValue, (long)count * weight);
            }
            _usageCounts[usage.id] = count;
        }
        lastSleepMinutes = Mathf.Max(0, saved.lastSleep);
        LastRequiredSleepMinutes = Mathf.Max(0, saved.requiredSleep);
        LastWakeReason = Enum.IsDefined(typeof(SleepWakeReason), saved.wakeReason)
            ? saved.wakeReason : SleepWakeReason.Natural;
        LastWakeEvent = saved.wakeEvent;
        _plannedWakeEvent = null;
        _plannedNoiseWakeup = false;
        if (environmentEvents != null)
            environmentEvents.CancelPreparedSleep();
        _dayTransitionActive = _newDayStarted = _gameOverActive = false;
        _forcedWakeEffect = null;
        GameObject player = SceneVariables.Instance.player;
        // Teleporting through the controller is preferred when one exists; otherwise the transform
        // is set directly.
        PlayerController controller = player.GetComponent<PlayerController>();
        if (controller != null)
            controller.Teleport(saved.position, saved.rotation);
        else
            player.transform.SetPositionAndRotation(saved.position, saved.rotation);
        PlayerData data = player.GetComponent<PlayerData>();
        if (data != null)
        {
            data.currentPose = PlayerPose.Standing;
            data.currentInteractionType = InteractionType.Default;
            data.isInteracting = false;
            data.interactTarget = null;
        }
    }

    /// <summary>
    /// Runs after all restores finish. It enables the happiness refresh that Start skipped during
    /// loading, redraws mood visuals and music, makes the player visible and controllable again,
    /// fades in, and resets the time scale, audio pause and physics transforms.
    /// </summary>
    public void CompleteMorningRestore()
    {
        SceneVariables vars = SceneVariables.Instance;
        _happyStateReady = true;
        RefreshEffectiveHappyLimit();
        if (depressionVisuals != null)
            depressionVisuals.ApplyState(vars.maxHappyPoints, vars.happyPointsCap);
        if (depressionMusic != null)
            depressionMusic.ApplyState(vars.maxHappyPoints, vars.happyPointsCap, true);
        PlayerVisual visual = vars.player.GetComponent<PlayerVisual>();
        if (visual != null) visual.SetMeshVisibility(true);
        PlayerController controller = vars.player.GetComponent<PlayerController>();
        if (controller != null) controller.enabled = true;
        if (playerInteraction != null) playerInteraction.SetUseEventsSuspended(false);
        if (uIManager != null)
        {
            uIManager.InGameUIVisible(true, 0.2f, 0f);
            uIManager.FadeScreen(false, null);
        }
        Time.timeScale = 1f;
        AudioListener.pause = false;
        Physics.SyncTransforms();
    }
}
