/*
 * Runs the day's environment events at scene sockets. A schedule is built for each game day
 * (TimeManager.currentMonth) and evaluated against the current game minute, and its start and stop
 * callbacks place event prefabs under socket transforms, hold their status effects and tear them
 * down when they finish. LateUpdate drives reconciliation, cleans up events whose instance or
 * socket vanished, and starts queued entries once their socket is free. Two reactive features add
 * immediate door entries on top: a neighbor who comes after warned night noise, and a strange
 * visitor attempted until it is witnessed. PrepareSleep can build the next day's schedule in
 * advance for BeginDay to reuse, and the morning save captures and restores the schedule, socket
 * paths and visitor state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Most state here belongs to the open day and is dropped by EndDay; the save participant members
/// near the end persist the rest.
/// </summary>
[DisallowMultipleComponent]
public class EnvironmentEventManager : MonoBehaviour, IMorningSaveParticipant
{
    [Header("Night noise")]
    [SerializeField] NightNoiseSettings nightNoise = new();
    /// <summary>
    /// Holds the night counters (visits, warned flag, cooldown minute) and is cleared by
    /// ResetNightNoise on every EndDay.
    /// </summary>
    readonly NightNoiseState _nightNoise = new();
    /// <summary>
    /// Non-null while a night knocking visit is out. It blocks new noise observations and visits,
    /// and OnNightVisitorDeparted clears it when DestroyEvent removes that entry.
    /// </summary>
    EnvironmentEventSchedule.Entry _nightVisitor;
    /// <summary>
    /// Non-null while warning taps play; UpdateNightNoise waits for it to clear before spawning a
    /// visit.
    /// </summary>
    Coroutine _warningRoutine;
    /// <summary>
    /// Set by a Visit reaction and consumed once in UpdateNightNoise, whether or not a visit
    /// actually starts.
    /// </summary>
    bool _nightVisitRequested;

    [Serializable]
    sealed class NightNoiseSettings
    {
        public CharacterAudio warningAudio;
        public bool enabled = true;
        [Range(0, 23)] public int startHour = 22;
        /// <summary>
        /// The default 22 to 8 window wraps past midnight; both hours go to NightNoiseState
        /// unchanged.
        /// </summary>
        [Range(0, 23)] public int endHour = 8;
        /// <summary>
        /// Zero means no visit can start, because the check is Visits &gt;= maximumVisits.
        /// </summary>
        [Min(0)] public int maximumVisits = 2;
        [Tooltip("Pause after the neighbor has left, in GAME minutes.")]
        public Vector2Int visitCooldownMinutes = new(180, 240);
        /// <summary>
        /// Compared with Array.IndexOf, so an action id must equal an entry exactly, including
        /// case.
        /// </summary>
        public string[] noisyActions = { "GuitarPlay", "Workout" };
        public string warningSoundId = "RadiatorKnock";
        [Min(0f)] public float warningDelay = 0.35f;
        /// <summary>
        /// The code also enforces the 0.05 floor, so a lower value set in a script still waits 0.05
        /// between taps.
        /// </summary>
        [Min(0.05f)] public float warningTapInterval = 0.25f;
    }

    public string NightNoiseDebugInfo =>
        $"Night noise: {_nightNoise.Visits}/{nightNoise.maximumVisits} visits, " +
        $"warned: {_nightNoise.Warned}, visitor: {_nightVisitor != null}";

    /// <summary>
    /// Counts minutes from midnight of the wake-up day and can pass 1440. For example, a wake-up at
    /// 480 plus 1000 minutes gives 1480, which is 00:40 on the next calendar day. Negative elapsed
    /// time counts as 0. TimeManager.Instance is dereferenced here, so callers check it first.
    /// </summary>
    long NightNoiseMinute => TimeManager.Instance.wakeUpMinuteOfDay +
                             Mathf.Max(0, TimeManager.Instance.minutesSinceWakeUp);

    /// <summary>
    /// The month test means night noise is counted only for the day BeginDay prepared, and nothing
    /// is counted during a reconcile, a load, a pause or a transition.
    /// </summary>
    bool CanProcessNightNoise => nightNoise.enabled && Application.isPlaying && isActiveAndEnabled &&
                                 _dayOpen && !_reconciling && !MorningSave.IsLoading &&
                                 Time.timeScale > 0f && TimeManager.Instance != null &&
                                 TimeManager.Instance.currentMonth == _preparedMonth &&
                                 GameManager.Instance != null &&
                                 !GameManager.Instance.IsDayTransitionActive &&
                                 !GameManager.Instance.IsGameOverActive;

    /// <summary>
    /// A null or unlisted action id is not found and is ignored; so is any action while a visitor
    /// is out.
    /// </summary>
    public void NotifyPlayerAction(string actionId)
    {
        if (!CanProcessNightNoise || _nightVisitor != null ||
            nightNoise.noisyActions == null || Array.IndexOf(nightNoise.noisyActions, actionId) < 0)
            return;

        ObserveNightNoise();
    }

    void ObserveNightNoise()
    {
        // The reaction comes from NightNoiseState for the current minute, window and cap.
        // Reactions other than Warning and Visit do nothing.
        NightNoiseState.Reaction reaction = _nightNoise.Observe(
            NightNoiseMinute, nightNoise.startHour, nightNoise.endHour, nightNoise.maximumVisits);
        switch (reaction)
        {
            case NightNoiseState.Reaction.Warning:
                _warningRoutine = StartCoroutine(PlayNightWarning());
                break;
            case NightNoiseState.Reaction.Visit:
                // No visit is spawned here; LateUpdate's UpdateNightNoise does it once any warning
                // has finished and a door is free.
                _nightVisitRequested = true;
                break;
        }
    }

    /// <summary>
    /// Waits warningDelay, then plays three knocks with the interval after each. With the defaults
    /// that is 0.35 + 3 × 0.25 = 1.1 scaled seconds before _warningRoutine clears. The waits still
    /// run when warningAudio is missing.
    /// </summary>
    IEnumerator PlayNightWarning()
    {
        yield return new WaitForSeconds(Mathf.Max(0f, nightNoise.warningDelay));
        for (int i = 0; i < 3; i++)
        {
            if (nightNoise.warningAudio != null)
                nightNoise.warningAudio.PlayCharacterSound(nightNoise.warningSoundId);
            yield return new WaitForSeconds(Mathf.Max(0.05f, nightNoise.warningTapInterval));
        }
        _warningRoutine = null;
    }

    void UpdateNightNoise()
    {
        // Turning the feature off mid-play stops any warning and drops a pending request.
        if (!nightNoise.enabled)
        {
            CancelNightWarning();
            return;
        }
        if (!CanProcessNightNoise)
            return;

        // When Synchronize reports false for the current minute and window, any warning in
        // progress and any pending request are dropped.
        if (!_nightNoise.Synchronize(NightNoiseMinute, nightNoise.startHour, nightNoise.endHour))
        {
            CancelNightWarning();
            return;
        }
        // The request stays pending until the warning finishes and no visitor is present.
        if (!_nightVisitRequested || _warningRoutine != null || _nightVisitor != null)
            return;

        // The request is consumed before the remaining checks, so a request refused by cooldown,
        // cap or a missing door is lost, not retried.
        _nightVisitRequested = false;
        // A visit needs a prior warning, visits still below the cap, and the cooldown minute
        // reached.
        if (!_nightNoise.Warned || _nightNoise.Visits >= nightNoise.maximumVisits ||
            NightNoiseMinute < _nightNoise.NextAllowedMinute)
            return;

        EnvironmentEventSettings settings = FindKnockingSettings();
        if (settings == null || !TryGetFreeDoor(out int door))
            return;

        // Random.Range with ints excludes its upper bound, hence the +1. For example, (20, 40)
        // gives 20..40 minutes, and (50, 30) always gives 50.
        int minimumMinutes = Mathf.Clamp(settings.durationMinutes.x, 1, 10080);
        int maximumMinutes = Mathf.Clamp(settings.durationMinutes.y, minimumMinutes, 10080);
        EnvironmentEventSchedule.Entry visit = Schedule.AddImmediate(settings, door, NightNoiseMinute,
            UnityEngine.Random.Range(minimumMinutes, maximumMinutes + 1));
        // Assigned before StartEvent so OnNightVisitorDeparted can match the entry even if it is
        // torn down during StartEvent.
        _nightVisitor = visit;
        StartEvent(visit);
        // StartEvent can complete or queue the entry instead of creating an instance; only an
        // entry present in _running counts as a visit.
        if (_running.ContainsKey(visit))
            _nightNoise.VisitStarted();
        else
            _nightVisitor = null;
    }

    /// <summary>
    /// Returns the first matching entry in definition order, so a second knocking Door entry is
    /// never used here.
    /// </summary>
    EnvironmentEventSettings FindKnockingSettings()
    {
        if (definition != null && definition.events != null)
        {
            foreach (EnvironmentEventSettings entry in definition.events)
            {
                if (entry != null && entry.prefab is KnockingNeighborEvent &&
                    entry.socketType == EnvironmentSocketType.Door)
                    return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns an index into _daySockets, the index space of Entry.SocketIndex, not into sockets. A
    /// door qualifies only if it is active, hosts no instance, is in today's list, and has no
    /// Running schedule entry. Queued entries in _waiting stay Running, so a queued door also
    /// counts as busy.
    /// </summary>
    bool TryGetFreeDoor(out int index)
    {
        index = -1;
        if (sockets == null)
            return false;

        for (int i = 0; i < sockets.Length; i++)
        {
            EnvironmentEventSocket declared = sockets[i];
            if (declared == null || declared.type != EnvironmentSocketType.Door ||
                declared.socket == null || !declared.socket.gameObject.activeInHierarchy ||
                SocketOccupied(declared.socket))
                continue;

            // A socket activated after the day's list was built is absent here and skipped.
            int daySocket = _daySockets.IndexOf(declared.socket);
            if (daySocket < 0)
                continue;

            bool busy = false;
            foreach (EnvironmentEventSchedule.Entry entry in Schedule.Entries)
            {
                if (entry.SocketIndex == daySocket && entry.State == EnvironmentEventRunState.Running)
                {
                    busy = true;
                    break;
                }
            }
            if (!busy)
            {
                index = daySocket;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Matches by prefab reference against any definition entry. StartEvent uses it to complete
    /// scheduled entries for reactive-only prefabs, so those prefabs run only through immediate
    /// entries.
    /// </summary>
    bool IsReactiveEvent(EnvironmentEvent prefab)
    {
        if (definition != null && definition.events != null)
        {
            foreach (EnvironmentEventSettings entry in definition.events)
            {
                if (entry != null && entry.prefab == prefab && entry.reactiveOnly)
                    return true;
            }
        }
        return false;
    }

    void OnNightVisitorDeparted(EnvironmentEventSchedule.Entry entry)
    {
        // DestroyEvent calls this for every entry; only the current night visitor matters.
        if (_nightVisitor != entry)
            return;
        _nightVisitor = null;
        // EndDay clears _dayOpen first, so a visitor torn down at day's end records no cooldown.
        if (!_dayOpen || TimeManager.Instance == null)
            return;
        int minimum = Mathf.Clamp(nightNoise.visitCooldownMinutes.x, 0, 10080);
        int maximum = Mathf.Clamp(nightNoise.visitCooldownMinutes.y, minimum, 10080);
        // The cooldown is measured from the departure minute; with the defaults (180, 240) it
        // falls between 180 and 240 game minutes.
        _nightNoise.VisitEnded(NightNoiseMinute, UnityEngine.Random.Range(minimum, maximum + 1));
    }

    /// <summary>
    /// StopAllSounds stops every sound on warningAudio, not just the knocks started here.
    /// </summary>
    void CancelNightWarning()
    {
        if (_warningRoutine != null)
            StopCoroutine(_warningRoutine);
        _warningRoutine = null;
        _nightVisitRequested = false;
        if (nightNoise.warningAudio != null)
            nightNoise.warningAudio.StopAllSounds();
    }

    /// <summary>
    /// Dropping _nightVisitor here does not stop its event. EndDay's StopEvent calls do that
    /// afterwards, and OnNightVisitorDeparted then ignores the entry.
    /// </summary>
    void ResetNightNoise()
    {
        CancelNightWarning();
        _nightVisitor = null;
        _nightNoise.Reset();
    }

    [ContextMenu("Test Night Noise (Current Game Time)")]
    public void TestNightNoise()
    {
        if (!CanProcessNightNoise || _nightVisitor != null)
        {
            Debug.LogWarning("Night noise test needs active gameplay without a current night visitor.", this);
            return;
        }
        ObserveNightNoise();
        Debug.Log($"{NightNoiseDebugInfo}. Night: {nightNoise.startHour:00}:00–{nightNoise.endHour:00}:00. " +
                  "The test respects the current clock and cooldown; it doesn't spend game time.", this);
    }

    /// <summary>
    /// BeginDay may replace this with the prepared sleep schedule; entry SocketIndex values always
    /// refer to _daySockets.
    /// </summary>
    public EnvironmentEventSchedule Schedule { get; private set; } = new();
    [SerializeField] EnvironmentEventsDefinition definition;
    /// <summary>
    /// The same transform listed twice is collected only once by CollectSockets.
    /// </summary>
    [SerializeField] EnvironmentEventSocket[] sockets = Array.Empty<EnvironmentEventSocket>();

    [Header("Noise during sleep")]
    [Tooltip("Continuous GAME minutes of a wake-capable event overlapping sleep before the player wakes.")]
    [SerializeField][Min(1)] int noiseWakeDelayMinutes = 60;

    readonly List<Transform> _daySockets = new();
    /// <summary>
    /// Holds one RunningEvent per instantiated entry. SocketOccupied scans it, which keeps a socket
    /// to a single instance.
    /// </summary>
    readonly Dictionary<EnvironmentEventSchedule.Entry, RunningEvent> _running = new();
    /// <summary>
    /// Scratch list, so _running is never modified while it is being enumerated.
    /// </summary>
    readonly List<EnvironmentEventSchedule.Entry> _missing = new();
    /// <summary>
    /// Entries the schedule started while their socket was occupied; LateUpdate retries them.
    /// </summary>
    readonly List<EnvironmentEventSchedule.Entry> _waiting = new();
    readonly List<Transform> _sleepSockets = new();
    /// <summary>
    /// -1 means no day is prepared. BeginDay builds only when currentMonth differs from this value.
    /// </summary>
    int _preparedMonth = -1;
    int _sleepMonth = -1;

    [Header("Strange visitor — once witnessed per run")]
    [SerializeField] SullivanSettings sullivan = new();
    /// <summary>
    /// Not readonly because RestoreSullivan replaces it; CaptureSave serializes it as it stands.
    /// </summary>
    SullivanEncounterState _sullivan = new();
    GameObject _sullivanPawMarks;

    [Serializable]
    sealed class SullivanSettings
    {
        public bool enabled = true;
        /// <summary>
        /// Each bound is clamped to 1..12 in PrepareSullivanDay.
        /// </summary>
        [Tooltip("Playable day, i.e. month in the game's calendar. An unseen visit can retry on a later day.")]
        public Vector2Int firstDayRange = new(3, 4);
        [Range(0, 23)] public int earliestHour = 17;
        /// <summary>
        /// earliestHour is inclusive and latestHour exclusive. The default 17 to 23 allows hours 17
        /// through 22, and 22 to 2 allows 22, 23, 0 and 1. Equal hours allow none.
        /// </summary>
        [Range(0, 23)] public int latestHour = 23;
    }

    public string SullivanDebugInfo =>
        $"Strange visitor: first day {_sullivan.firstDay}, last attempt {_sullivan.lastAttemptDay}, seen: {_sullivan.seen}";

    /// <summary>
    /// Picks the first day once and keeps it while firstDay &gt; 0. For example, (3, 4) gives 3 or
    /// 4, and (5, 2) gives 5.
    /// </summary>
    void PrepareSullivanDay()
    {
        if (_sullivan.firstDay > 0)
            return;
        int minimum = Mathf.Clamp(sullivan.firstDayRange.x, 1, 12);
        int maximum = Mathf.Clamp(sullivan.firstDayRange.y, minimum, 12);
        _sullivan.firstDay = UnityEngine.Random.Range(minimum, maximum + 1);
    }

    void UpdateSullivanEncounter()
    {
        // CanAttempt decides from the stored state whether today may try; the timing and player
        // checks follow.
        if (!sullivan.enabled || !_sullivan.CanAttempt(_preparedMonth) || !CanStartSullivan())
            return;
        int hour = TimeManager.Instance.currentHour;
        bool inWindow = sullivan.earliestHour <= sullivan.latestHour
            ? hour >= sullivan.earliestHour && hour < sullivan.latestHour
            : hour >= sullivan.earliestHour || hour < sullivan.latestHour;
        if (!inWindow || !TryGetFreeDoor(out int door))
            return;
        EnvironmentEventSettings settings = FindSullivanSettings();
        if (settings == null)
            return;
        // The duration is the settings' upper bound, at least 1, not a random pick.
        EnvironmentEventSchedule.Entry visit = Schedule.AddImmediate(
            settings, door, NightNoiseMinute, Mathf.Max(1, settings.durationMinutes.y));
        // The attempt is recorded in BindSullivan only when an instance is created, not when the
        // entry is completed or queued.
        StartEvent(visit);
    }

    /// <summary>
    /// Stricter than CanProcessNightNoise. It also requires no phone activity and no mini game, and
    /// the player must be standing, not interacting and not using an item. Move and Use input must
    /// be enabled, and the phone and mini-game maps disabled.
    /// </summary>
    bool CanStartSullivan()
    {
        GameManager game = GameManager.Instance;
        TimeManager time = TimeManager.Instance;
        if (!Application.isPlaying || !isActiveAndEnabled || !_dayOpen || _reconciling ||
            MorningSave.IsLoading || Time.timeScale <= 0f ||
            time == null || time.currentMonth != _preparedMonth ||
            game == null || game.IsDayTransitionActive || game.IsGameOverActive ||
            PhoneCallManager.HasActivity || (MiniGameManager.Instance != null && MiniGameManager.Instance.IsPlaying))
            return false;

        GameObject player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        if (player == null)
            return false;
        var data = player.GetComponent<PlayerData>();
        var interact = player.GetComponent<PlayerInteractActive>();
        return data != null && data.currentPose == PlayerPose.Standing && !data.isInteracting &&
               interact != null && interact.isActiveAndEnabled && !interact.IsUsingItem &&
               InputManager.Controls.Player.Move.enabled &&
               InputManager.Controls.Player.Use.enabled &&
               !InputManager.Controls.SmartPhone.Get().enabled &&
               !InputManager.Controls.MiniGames.Get().enabled;
    }

    /// <summary>
    /// Returns the first Door entry whose prefab is a SullivanNeighborEvent, in definition order.
    /// </summary>
    EnvironmentEventSettings FindSullivanSettings()
    {
        if (definition != null && definition.events != null)
        {
            foreach (EnvironmentEventSettings entry in definition.events)
            {
                if (entry?.prefab is SullivanNeighborEvent && entry.socketType == EnvironmentSocketType.Door)
                    return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs for every started instance, but only the strange visitor records today's attempt and
    /// subscribes to Witnessed; OnSullivanDeparted unsubscribes it.
    /// </summary>
    void BindSullivan(EnvironmentEvent instance)
    {
        if (instance is not SullivanNeighborEvent sullivanEvent)
            return;
        _sullivan.Attempt(_preparedMonth);
        sullivanEvent.Witnessed += OnSullivanWitnessed;
    }

    void OnSullivanWitnessed()
    {
        _sullivan.Witness();
        RefreshSullivanPawMarks();
    }

    void OnSullivanDeparted(EnvironmentEvent instance)
    {
        if (instance is SullivanNeighborEvent sullivanEvent)
            sullivanEvent.Witnessed -= OnSullivanWitnessed;
    }

    /// <summary>
    /// At most one set of marks exists. It goes under the first Door entry that has a transform,
    /// even an inactive one. With worldPositionStays false, the prefab's local pose becomes
    /// relative to that socket.
    /// </summary>
    void RefreshSullivanPawMarks()
    {
        if (!_sullivan.seen || _sullivanPawMarks != null)
            return;
        GameObject prefab = (FindSullivanSettings()?.prefab as SullivanNeighborEvent)?.PawMarksPrefab;
        if (prefab == null || sockets == null)
            return;
        foreach (EnvironmentEventSocket declared in sockets)
        {
            if (declared == null || declared.type != EnvironmentSocketType.Door || declared.socket == null)
                continue;
            _sullivanPawMarks = Instantiate(prefab, declared.socket, false);
            _sullivanPawMarks.SetActive(true);
            return;
        }
    }

    void RestoreSullivan(SullivanEncounterState state)
    {
        // Existing marks are removed first, so restoring an unseen state leaves none behind.
        if (_sullivanPawMarks != null)
        {
            _sullivanPawMarks.SetActive(false);
            Destroy(_sullivanPawMarks);
            _sullivanPawMarks = null;
        }
        // A missing saved state starts fresh and then gets a new first day.
        _sullivan = state ?? new SullivanEncounterState();
        PrepareSullivanDay();
        RefreshSullivanPawMarks();
    }

    [ContextMenu("Test Strange Visitor (Play Mode)")]
    public void TestSullivanEncounter()
    {
        if (_sullivan.seen)
        {
            Debug.LogWarning("This visitor has already been witnessed in this run. Restart an earlier day or start a new run to test again.", this);
            return;
        }
        TestDoorEvent(typeof(SullivanNeighborEvent), "Strange Visitor");
    }

    /// <summary>
    /// Start prepares the day present at scene start; later days arrive through OnNewDayStarted.
    /// </summary>
    void OnEnable()
    {
        TimeManager.MinutesAdvanced += OnMinutesAdvanced;
        GameManager.OnNewDayStarted += BeginDay;
    }

    void Start() => BeginDay();

    public void BeginDay()
    {
        // During a load RestoreSave rebuilds the state instead, so building here is skipped.
        if (MorningSave.IsLoading)
            return;

        TimeManager time = TimeManager.Instance;
        if (!isActiveAndEnabled || time == null || time.currentMonth == _preparedMonth)
            return;

        // Tears down the previous day before the month and open flag are set.
        EndDay();
        _preparedMonth = time.currentMonth;
        _dayOpen = true;
        PrepareSullivanDay();

        // The prepared schedule is reused only when it was built for this month, so events
        // projected during sleep carry over instead of being rebuilt at random.
        if (_sleepSchedule != null && _sleepMonth == time.currentMonth)
        {
            Schedule = _sleepSchedule;
            // Rebase gets the offset stored by PrepareSleep together with today's wake-up minute.
            Schedule.Rebase(_sleepScheduleMinuteOffset, time.wakeUpMinuteOfDay);
            _daySockets.Clear();
            _daySockets.AddRange(_sleepSockets);
        }
        else
        {
            // The returned types run parallel to _daySockets, so position i describes socket index
            // i.
            List<EnvironmentSocketType> socketTypes = CollectSockets(_daySockets);
            Schedule.Build(definition, socketTypes, time.wakeUpMinuteOfDay,
                () => UnityEngine.Random.value, UnityEngine.Random.Range);
        }
        // Runs after the sleep schedule and sockets were taken over; it only drops the stored
        // references.
        CancelPreparedSleep();

        _needsEvaluation = true;
        // Passing true lets the first evaluation run even while paused or during the day
        // transition.
        Reconcile(true);
    }

    /// <summary>
    /// If Reconcile is blocked, _needsEvaluation stays set and LateUpdate retries.
    /// </summary>
    void OnMinutesAdvanced(int minutes)
    {
        _needsEvaluation = true;
        Reconcile();
    }

    void LateUpdate()
    {
        if (_needsEvaluation)
            Reconcile();
        if (!_dayOpen)
            return;
        UpdateNightNoise();
        UpdateSullivanEncounter();

        // Events whose instance was destroyed or deactivated, or whose socket vanished, are
        // completed in the schedule and stopped immediately.
        _missing.Clear();
        foreach (var pair in _running)
        {
            if (pair.Value.Instance == null || !pair.Value.Instance.gameObject.activeInHierarchy ||
                pair.Value.Socket == null)
                _missing.Add(pair.Key);
        }
        foreach (EnvironmentEventSchedule.Entry entry in _missing)
        {
            Schedule.Complete(entry);
            StopEvent(entry, true);
        }

        // Queued entries wait while paused or during a day transition.
        if (!_dayOpen || Time.timeScale <= 0f || GameManager.Instance != null && GameManager.Instance.IsDayTransitionActive)
            return;
        // Walks backwards so RemoveAt does not skip items. The bound check covers the list
        // shrinking through nested StopEvent calls.
        for (int i = _waiting.Count - 1; i >= 0 && _dayOpen; i--)
        {
            if (i >= _waiting.Count)
                continue;

            EnvironmentEventSchedule.Entry entry = _waiting[i];
            // Entries no longer Running were stopped or completed elsewhere and are simply
            // dropped.
            if (entry.State != EnvironmentEventRunState.Running)
            {
                _waiting.RemoveAt(i);
                continue;
            }
            Transform socket = entry.SocketIndex < _daySockets.Count ? _daySockets[entry.SocketIndex] : null;
            if (SocketOccupied(socket))
                continue;
            _waiting.RemoveAt(i);
            StartEvent(entry);
        }
    }

    /// <summary>
    /// Blocks reentry while Schedule.Evaluate calls StartEvent or StopEvent, and pauses night noise
    /// and visitor checks meanwhile.
    /// </summary>
    bool _reconciling;
    bool _dayOpen;
    bool _needsEvaluation;

    void Reconcile(bool allowDuringTransition = false)
    {
        TimeManager time = TimeManager.Instance;
        if (_reconciling || !_dayOpen || time == null || time.currentMonth != _preparedMonth ||
            (!allowDuringTransition && (Time.timeScale <= 0f ||
                                        GameManager.Instance != null && GameManager.Instance.IsDayTransitionActive)))
            return;
        _reconciling = true;
        // Cleared only after the guard passes, so a blocked call leaves the flag for LateUpdate.
        _needsEvaluation = false;
        try
        {
            long currentMinute = (long)time.wakeUpMinuteOfDay + Mathf.Max(0, time.minutesSinceWakeUp);
            Schedule.Evaluate(currentMinute, StartEvent, entry => StopEvent(entry));
        }
        finally
        {
            // Reset even if a callback throws; otherwise every later Reconcile would return at
            // once.
            _reconciling = false;
        }
    }

    void StartEvent(EnvironmentEventSchedule.Entry entry)
    {
        // After the visitor is witnessed, any further entries for it are completed without an
        // instance.
        if (entry.Prefab is SullivanNeighborEvent && _sullivan.seen)
        {
            Schedule.Complete(entry);
            return;
        }
        // Only immediate entries may run reactive-only prefabs.
        if (!entry.IsImmediate && IsReactiveEvent(entry.Prefab))
        {
            Schedule.Complete(entry);
            return;
        }
        // An index beyond today's list counts as no socket, and the entry is completed.
        Transform socket = entry.SocketIndex < _daySockets.Count ? _daySockets[entry.SocketIndex] : null;
        if (!_dayOpen || socket == null || !socket.gameObject.activeInHierarchy || entry.Prefab == null)
        {
            Schedule.Complete(entry);
            return;
        }
        // An occupied socket queues the entry while its schedule state stays Running.
        if (SocketOccupied(socket))
        {
            if (!_waiting.Contains(entry))
                _waiting.Add(entry);
            return;
        }

        EnvironmentEvent instance = Instantiate(entry.Prefab, socket.position, socket.rotation, socket);
        var running = new RunningEvent { Instance = instance, Socket = socket,
            StatusOwner = GameManager.Instance != null ? GameManager.Instance.StatusEffects : null };
        // Added before BindSullivan and Begin, so a completion fired synchronously from Begin
        // finds the run. Dictionary.Add throws if the entry is already present.
        _running.Add(entry, running);
        BindSullivan(instance);
        // The effect is held per entry and released once in StopEvent.
        if (entry.StatusEffect != null && running.StatusOwner != null)
            running.StatusOwner.Hold(entry.StatusEffect, entry);
        instance.gameObject.SetActive(true);
        instance.Begin(() => CompleteEvent(entry));
    }

    /// <summary>
    /// Only a completion the schedule accepts stops the event, so a repeated callback does nothing.
    /// </summary>
    void CompleteEvent(EnvironmentEventSchedule.Entry entry)
    {
        if (Schedule.Complete(entry))
            StopEvent(entry);
    }

    bool SocketOccupied(Transform socket)
    {
        foreach (RunningEvent current in _running.Values)
        {
            if (current.Socket == socket)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Safe to call for queued, running or unknown entries. A queued entry is just dropped from
    /// _waiting.
    /// </summary>
    void StopEvent(EnvironmentEventSchedule.Entry entry, bool immediate = false)
    {
        _waiting.Remove(entry);
        if (!_running.TryGetValue(entry, out RunningEvent run))
            return;

        // Ending makes sure the status effect is released once, even when StopEvent runs again,
        // for example from EndDay after the schedule already stopped the entry.
        if (!run.Ending)
        {
            run.Ending = true;
            if (run.StatusOwner != null && entry.StatusEffect != null)
                run.StatusOwner.Release(entry.StatusEffect, entry);
        }
        if (run.Instance == null)
        {
            DestroyEvent(entry, run);
            return;
        }
        // An immediate end is forced when the day is closed, the instance is disabled or the
        // socket is gone.
        immediate |= !_dayOpen || !run.Instance.isActiveAndEnabled || run.Socket == null;
        run.Instance.End(immediate, () => DestroyEvent(entry, run));
    }

    void DestroyEvent(EnvironmentEventSchedule.Entry entry, RunningEvent run)
    {
        // Compares with the captured run, so a late callback from an earlier run of the same entry
        // cannot remove a newer one.
        if (!_running.TryGetValue(entry, out RunningEvent current) || current != run)
            return;
        _running.Remove(entry);
        // Both departure hooks run for every destroyed entry and ignore those that aren't theirs.
        OnNightVisitorDeparted(entry);
        OnSullivanDeparted(run.Instance);
        if (run.Instance != null)
        {
            run.Instance.gameObject.SetActive(false);
            Destroy(run.Instance.gameObject);
        }
    }

    /// <summary>
    /// Finds only an instance that is running, active and parented at exactly this socket.
    /// </summary>
    public bool TryGetEvent(Transform socket, out EnvironmentEvent instance)
    {
        instance = null;
        if (!_dayOpen || !isActiveAndEnabled || socket == null)
            return false;
        foreach (RunningEvent run in _running.Values)
        {
            if (run.Socket == socket && run.Instance != null && run.Instance.IsRunning &&
                run.Instance.gameObject.activeInHierarchy)
            {
                instance = run.Instance;
                return true;
            }
        }
        return false;
    }

    public bool CanInteract(Transform socket)
    {
        if (Time.timeScale <= 0f || GameManager.Instance != null && GameManager.Instance.IsDayTransitionActive)
            return false;
        // The interaction component must sit on the event instance's own GameObject.
        return TryGetEvent(socket, out EnvironmentEvent instance) &&
               instance.GetComponent<IEnvironmentEventInteraction>() is { } action && action.CanInteract;
    }

    public bool TryInteract(Transform socket)
    {
        if (!CanInteract(socket) || !TryGetEvent(socket, out EnvironmentEvent instance))
            return false;
        IEnvironmentEventInteraction action = instance.GetComponent<IEnvironmentEventInteraction>();
        // Progress interactions are refused here and need their own UI.
        if (action is IEnvironmentEventProgressInteraction)
        {
            Debug.LogWarning("Progress events must be started through Peephole or another progress UI.", this);
            return false;
        }
        return action.Interact();
    }

    public void EndDay()
    {
        // Closing the day first makes every StopEvent below end immediately and skips
        // night-visitor cooldown.
        _dayOpen = false;
        ResetNightNoise();
        _needsEvaluation = false;
        Schedule.EndDay(entry => StopEvent(entry, true));
        _missing.Clear();
        // Sweeps whatever is still in _running after the schedule's own teardown. The keys are
        // copied because DestroyEvent removes them.
        _missing.AddRange(_running.Keys);
        foreach (EnvironmentEventSchedule.Entry entry in _missing)
            StopEvent(entry, true);
        _waiting.Clear();
    }

    [ContextMenu("Rebuild Day Schedule (Play Mode)")]
    void RebuildDay()
    {
        if (!Application.isPlaying)
            return;

        // Dropping the prepared sleep schedule and resetting the month makes BeginDay build a
        // fresh schedule.
        CancelPreparedSleep();
        EndDay();
        _preparedMonth = -1;
        BeginDay();
    }

    [ContextMenu("Test Talking Neighbors (Play Mode)")]
    public void TestTalkingNeighbors() => TestDoorEvent(typeof(TalkingNeighborsEvent), "Talking Neighbors");

    [ContextMenu("Test Knocking Neighbor (Play Mode)")]
    public void TestKnockingNeighbor() => TestDoorEvent(typeof(KnockingNeighborEvent), "Knocking Neighbor");

    [ContextMenu("Test Neighbor Party (Play Mode)")]
    public void TestNeighborParty() => TestDoorEvent(typeof(NeighborPartyEvent), "Neighbor Party");

    void TestDoorEvent(Type eventType, string eventName)
    {
        if (!Application.isPlaying || !isActiveAndEnabled || !gameObject.scene.IsValid() || !gameObject.scene.isLoaded)
        {
            Debug.LogWarning($"Test {eventName} is available on an active scene manager in Play Mode only.", this);
            return;
        }

        TimeManager time = TimeManager.Instance;
        GameManager game = GameManager.Instance;
        if (time == null || game == null || MorningSave.IsLoading || !_dayOpen ||
            time.currentMonth != _preparedMonth || _reconciling || Time.timeScale <= 0f ||
            game.IsDayTransitionActive || game.IsGameOverActive)
        {
            Debug.LogWarning($"Wait for an active, unpaused gameplay day before testing {eventName}.", this);
            return;
        }

        EnvironmentEventSettings settings = null;
        if (definition != null && definition.events != null)
        {
            foreach (EnvironmentEventSettings entry in definition.events)
            {
                // Uses an exact type match, unlike the is checks elsewhere, so a subclass prefab
                // is not picked.
                if (entry == null || entry.prefab == null || entry.prefab.GetType() != eventType ||
                    entry.socketType != EnvironmentSocketType.Door)
                    continue;
                settings = entry;
                break;
            }
        }
        if (settings == null)
        {
            Debug.LogWarning($"No {eventName} event with a Door socket is configured in the day's events.", this);
            return;
        }

        // Set once any prepared, active door exists, which separates a busy door from a missing
        // one in the warning below.
        bool doorIsReady = false;
        if (sockets != null)
        {
            foreach (EnvironmentEventSocket declared in sockets)
            {
                if (declared == null || declared.type != settings.socketType || declared.socket == null ||
                    !declared.socket.gameObject.activeInHierarchy)
                    continue;
                int socketIndex = _daySockets.IndexOf(declared.socket);
                if (socketIndex < 0)
                    continue;
                doorIsReady = true;
                if (SocketOccupied(declared.socket))
                    continue;

                bool busy = false;
                foreach (EnvironmentEventSchedule.Entry entry in Schedule.Entries)
                {
                    if (entry.SocketIndex == socketIndex && entry.State == EnvironmentEventRunState.Running)
                    {
                        busy = true;
                        break;
                    }
                }
                if (busy)
                    continue;

                int minimumMinutes = Mathf.Clamp(settings.durationMinutes.x, 1, 10080);
                int maximumMinutes = Mathf.Clamp(settings.durationMinutes.y, minimumMinutes, 10080);

                long currentMinute = (long)time.wakeUpMinuteOfDay + Mathf.Max(0, time.minutesSinceWakeUp);
                EnvironmentEventSchedule.Entry visit = Schedule.AddImmediate(
                    settings, socketIndex, currentMinute, UnityEngine.Random.Range(minimumMinutes, maximumMinutes + 1));
                StartEvent(visit);
                return;
            }
        }

        Debug.LogWarning(doorIsReady
            ? $"The door socket is busy. Wait for its current event to finish before testing {eventName}."
            : $"No active Door socket is prepared for the current day.", this);
    }

    void OnDisable()
    {
        TimeManager.MinutesAdvanced -= OnMinutesAdvanced;
        GameManager.OnNewDayStarted -= BeginDay;
        // _preparedMonth is kept, so after re-enabling, BeginDay prepares nothing until the month
        // changes.
        EndDay();
        CancelPreparedSleep();
    }

    /// <summary>
    /// The next day's schedule, built ahead with origin 0 and adopted by BeginDay for _sleepMonth.
    /// </summary>
    EnvironmentEventSchedule _sleepSchedule;
    int _sleepScheduleMinuteOffset;

    /// <summary>
    /// Returns the minutes actually slept. That can be fewer than planned when noise wakes the
    /// player, and the waking event's title is then set. The schedule is built once per nextMonth,
    /// and later calls reuse it and only recompute.
    /// </summary>
    public int PrepareSleep(int sleepStartMinuteOfDay, int plannedSleepMinutes, int nextMonth,
        bool protectedFromNoise, out string wakeEventTitle, int nominalSleepMinutes = -1)
    {
        wakeEventTitle = null;
        int duration = Math.Max(0, plannedSleepMinutes);
        if (!isActiveAndEnabled || MorningSave.IsLoading)
            return duration;

        if (_sleepSchedule == null || _sleepMonth != nextMonth)
        {
            _sleepSchedule = new EnvironmentEventSchedule();
            _sleepMonth = nextMonth;
            List<EnvironmentSocketType> socketTypes = CollectSockets(_sleepSockets);
            _sleepSchedule.Build(definition, socketTypes, 0,
                () => UnityEngine.Random.value, UnityEngine.Random.Range);
        }

        // Wraps any minute into 0..1439. For example, -60 becomes 1380 and 1500 becomes 60.
        int sleepStart = ((sleepStartMinuteOfDay % 1440) + 1440) % 1440;
        _sleepSchedule.ProjectAroundSleepStart(sleepStart);
        // Protected sleep keeps the full duration and a null title.
        if (!protectedFromNoise)
            duration = _sleepSchedule.SleepMinutesBeforeNoise(
                sleepStart, duration, noiseWakeDelayMinutes, out wakeEventTitle);

        // The offset is minus the wake minute rounded down to whole days. For example, start 1380
        // with 540 minutes gives a wake minute of 1920 and an offset of -1440, while 30 minutes
        // gives 1410 and an offset of 0.
        long wakeMinute = (long)sleepStart + duration;
        long nextWakeUp = wakeMinute / 1440 * 1440;
        _sleepScheduleMinuteOffset = (int)(-nextWakeUp);
        return duration;
    }

    public void CancelPreparedSleep()
    {
        _sleepSchedule = null;
        _sleepMonth = -1;
        _sleepScheduleMinuteOffset = 0;
        _sleepSockets.Clear();
    }

    /// <summary>
    /// Skips null, inactive and duplicate transforms. The position of each kept socket becomes its
    /// Entry.SocketIndex, and types[i] is that socket's type.
    /// </summary>
    List<EnvironmentSocketType> CollectSockets(List<Transform> destination)
    {
        destination.Clear();
        var types = new List<EnvironmentSocketType>();
        var seen = new HashSet<Transform>();
        if (sockets != null)
        {
            foreach (EnvironmentEventSocket declared in sockets)
            {
                if (declared == null || declared.socket == null ||
                    !declared.socket.gameObject.activeInHierarchy || !seen.Add(declared.socket))
                    continue;
                types.Add(declared.type);
                destination.Add(declared.socket);
            }
        }
        return types;
    }

    sealed class RunningEvent
    {
        public EnvironmentEvent Instance;
        public Transform Socket;
        public StatusEffectManager StatusOwner;
        /// <summary>
        /// Set on the first StopEvent, so the status effect is released once.
        /// </summary>
        public bool Ending;
    }

    /// <summary>
    /// Plain fields only, so JsonUtility can serialize them.
    /// </summary>
    [Serializable]
    sealed class SavedEnvironment
    {
        public int month;
        public bool open;
        public List<string> sockets = new();
        public List<SavedEnvironmentEntry> entries = new();
        public SullivanEncounterState sullivan;
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 300;

    /// <summary>
    /// Socket paths are written in _daySockets order, so saved SocketIndex values stay valid on
    /// restore.
    /// </summary>
    public string CaptureSave()
    {
        var saved = new SavedEnvironment
        {
            month = _preparedMonth, open = _dayOpen,
            entries = Schedule.CaptureMorning(),
            sullivan = _sullivan
        };
        foreach (Transform socket in _daySockets)
            saved.sockets.Add(SaveKeys.Path(socket));
        return JsonUtility.ToJson(saved);
    }

    public void RestoreSave(string json)
    {
        var saved = JsonUtility.FromJson<SavedEnvironment>(json);
        // A malformed payload throws here, before anything is torn down.
        if (saved == null || saved.entries == null || saved.sockets == null)
            throw new InvalidOperationException("Invalid saved events.");

        CancelPreparedSleep();
        EndDay();
        _daySockets.Clear();
        foreach (string socketPath in saved.sockets)
        {
            // Each path must resolve in this scene, and the list keeps its saved order.
            Transform socket = SaveKeys.Find(socketPath, gameObject.scene);
            if (socket == null)
                throw new InvalidOperationException("A saved event socket is missing: " + socketPath);
            _daySockets.Add(socket);
        }
        _preparedMonth = saved.month;
        _dayOpen = saved.open;
        RestoreSullivan(saved.sullivan);
        TimeManager time = TimeManager.Instance;
        Schedule.RestoreMorning(saved.entries, (long)time.wakeUpMinuteOfDay + time.minutesSinceWakeUp,
            _daySockets.Count, definition);
        // Restored Running entries are started directly below rather than through Evaluate.
        _needsEvaluation = false;

        // A closed saved day creates no instances.
        if (_dayOpen)
        {
            foreach (EnvironmentEventSchedule.Entry entry in Schedule.Entries)
            {
                if (entry.State == EnvironmentEventRunState.Running)
                    StartEvent(entry);
            }
        }
    }
}
