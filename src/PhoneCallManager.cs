/*
 * Runs scheduled incoming phone calls from messenger contacts as a three-state machine: idle,
 * ringing and talking. PrepareDay runs every frame but builds a plan only when the day value
 * changes, passing the contacts that can call to messenger.Calls together with the allowed minute
 * window. While idle and the player is free, Update starts a call from the schedule's due slot.
 * While ringing, Update counts down the answer time and declines when it runs out. Answer, called
 * from outside while the phone is open, starts the Talk coroutine, which moves the player through
 * the call poses, waits a random length of time and records the conversation. CancelConversation
 * and ReleaseConversation return to idle and give back any input and interaction this manager
 * took; ClosePrompt starts a 10-second cooldown before the next scheduled call.
 */
using System;
using System.Collections;
using UnityEngine;

// Intercepts a scheduled incoming call before normal phone open; never opens automatically.
public sealed class PhoneCallManager : MonoBehaviour
{
    private enum State { Idle, Ringing, Talking }

    /// <summary>
    /// Set in Awake and OnEnable, and cleared in OnDisable only if it still points to this
    /// instance.
    /// </summary>
    public static PhoneCallManager Instance { get; private set; }
    public static bool HasActivity => Instance != null && Instance._state != State.Idle;
    public static bool IsTalking => Instance != null && Instance._state == State.Talking;
    public bool IsRinging => _state == State.Ringing;
    // True on the opening frame so the same Use press cannot also open an app.
    public static bool BlocksPhoneApps => Instance != null && (Instance._decisionFrame == Time.frameCount ||
        (Instance.callUI != null && Instance.callUI.IsPresentingDecision) ||
        (Instance.IsRinging && Instance.PhoneOpen && Instance.player != null && !Instance.player.IsHoldingItem));

    [SerializeField] private MessengerManager messenger;
    [SerializeField] private SmartPhone_Main smartphone;
    [SerializeField] private PlayerInteractActive player;
    [SerializeField] private PlayerData playerData;
    [SerializeField] private UIManager ui;
    [SerializeField] private PhoneNotificationUI notifications;
    [SerializeField] private PhoneCallUI callUI;
    [SerializeField] private CharacterAudio callAudio;
    [SerializeField] private AudioSource ringtone;
    [Header("Incoming calls (at most two different contacts per day)")]
    [SerializeField][Range(0, 23)] private int dayStartHour = 10;
    [SerializeField][Range(1, 24)] private int dayEndHour = 20;
    /// <summary>
    /// The ring time in seconds; BeginIncomingCall also enforces at least 1 second.
    /// </summary>
    [SerializeField][Min(1f)] private float answerTimeout = 20f;
    /// <summary>
    /// A range in seconds, x to y. Talk raises x to at least 0.1 and lifts y to x if y is smaller.
    /// </summary>
    [SerializeField] private Vector2 conversationSeconds = new Vector2(5, 7);

    private State _state;
    private ChatData _caller;
    private Coroutine _conversation;
    /// <summary>
    /// _remaining is the ring time left; _cooldown is the seconds before the next scheduled call
    /// may start.
    /// </summary>
    private float _remaining, _cooldown;
    /// <summary>
    /// The day the current call began; if the day changes, Update and Talk cancel the call.
    /// </summary>
    private int _callDay;
    private bool _ownsInteraction, _voicesPaused, _testCall, _conversationVoiceEnabled;
    /// <summary>
    /// The frame of the last ClosePrompt, which BlocksPhoneApps compares against the current frame.
    /// </summary>
    private int _decisionFrame = -1;
    private readonly System.Random _random = new System.Random();

    /// <summary>
    /// The player is standing and idle with empty hands, gameplay controls are on, and the phone
    /// and minigame controls are off.
    /// </summary>
    private bool WorldFree => player != null && player.isActiveAndEnabled && playerData != null && playerData.currentPose == PlayerPose.Standing &&
        !playerData.isInteracting && !player.IsHoldingItem && !player.IsUsingItem && !player.IsOpeningSmartphone &&
        InputManager.Controls.Player.Use.enabled && InputManager.Controls.Player.Move.enabled &&
        !InputManager.Controls.SmartPhone.enabled && !InputManager.Controls.MiniGames.enabled &&
        (MiniGameManager.Instance == null || !MiniGameManager.Instance.IsPlaying);
    private bool PhoneOpen => smartphone != null && smartphone.isActiveAndEnabled && !smartphone.IsPuttingAway &&
        InputManager.Controls.SmartPhone.enabled && !InputManager.Controls.MiniGames.enabled &&
        (MiniGameManager.Instance == null || !MiniGameManager.Instance.IsPlaying);
    private bool GameplayStopped => MorningSave.IsLoading || GameManager.Instance == null ||
        GameManager.Instance.IsGameOverActive || GameManager.Instance.IsDayTransitionActive;

    private bool Eligible(ChatData contact)
    {
        // A contact qualifies only if it may call and its messenger conversation exists and is not
        // offline.
        if (contact == null || !contact.canCall) return false;
        MessengerManager.Conversation conversation = messenger.GetConversation(contact);
        return conversation != null && !conversation.Offline;
    }
    /// <summary>
    /// For example, a wake-up at minute 420 plus 200 elapsed minutes gives 620, which is 10:20 and
    /// inside the default 600 to 1200 window.
    /// </summary>
    private int DayMinute => TimeManager.Instance.wakeUpMinuteOfDay + TimeManager.Instance.minutesSinceWakeUp;
    private bool Daytime => DayMinute >= dayStartHour * 60 && DayMinute < dayEndHour * 60;

    private void Awake() { Instance = this; }
    private void OnEnable() { Instance = this; GameManager.OnNewDayStarted += PrepareDay; }
    private void Start() { PrepareDay(); }
    private void OnDisable()
    {
        GameManager.OnNewDayStarted -= PrepareDay;
        // Input is given back only if gameplay is still running as the component turns off.
        CancelConversation(!GameplayStopped);
        if (Instance == this) Instance = null;
    }

    private void PrepareDay()
    {
        if (MorningSave.IsLoading || messenger == null || TimeManager.Instance == null) return;
        int day = TimeManager.Instance.currentMonth;
        // Once the schedule holds this day, the rest is skipped, so the plan is built once per day
        // value.
        if (messenger.Calls.day == day) return;
        messenger.BeginDay(day);
        var eligible = new System.Collections.Generic.List<string>();
        foreach (ChatData contact in messenger.Contacts)
            if (Eligible(contact)) eligible.Add(SaveAssets.Id(contact));
        // Only contacts eligible at the start of the day get slots; eligibility is checked again
        // when a slot comes due.
        messenger.Calls.EnsureDay(day, dayStartHour * 60, dayEndHour * 60, eligible, _random);
    }

    private void Update()
    {
        if (TimeManager.Instance == null || messenger == null) return;
        // Because && binds before ||, the call stops whenever gameplay stops, or when an active
        // call started on an earlier day.
        if (GameplayStopped || _state != State.Idle && _callDay != TimeManager.Instance.currentMonth)
        {
            CancelConversation(false);
            PrepareDay();
            return;
        }
        PrepareDay();

        bool paused = Time.timeScale <= 0;
        // Call voices are paused or resumed only when the pause state changes during a
        // conversation.
        if (_voicesPaused != paused && _state == State.Talking && callAudio != null)
            foreach (AudioSource source in callAudio.GetComponentsInChildren<AudioSource>())
            {
                if (paused) source.Pause(); else source.UnPause();
            }
        _voicesPaused = paused;

        // Stop feedback and deadlines while paused; the player may return to the phone later.
        if (_state == State.Talking) return;
        // While paused, the ringing feedback is turned off and neither the ring countdown nor the
        // cooldown moves.
        if (paused) { SetRingingFeedback(false); return; }
        _cooldown = Mathf.Max(0f, _cooldown - Time.deltaTime);
        if (IsRinging)
        {
            // A scheduled call stops ringing once daytime ends, while a test call keeps ringing;
            // any call stops if the caller becomes ineligible.
            if ((!_testCall && !Daytime) || !Eligible(_caller)) { Decline(); return; }
            UpdateIncomingFeedback(Time.deltaTime);
            if (_remaining <= 0f) Decline();
            return;
        }

        if (!Daytime || !WorldFree || _cooldown > 0f || GameManager.Instance.HasPendingHappinessRewards) return;
        PhoneCallSchedule.Slot slot = messenger.Calls.GetDue(DayMinute);
        if (slot == null) return;
        // The slot is marked handled before the caller check, so a slot whose contact went offline
        // is used up and not retried.
        slot.handled = true;
        var caller = SaveAssets.Get<ChatData>(slot.contact); if (!Eligible(caller)) return;
        BeginIncomingCall(caller);
    }

    private void UpdateIncomingFeedback(float deltaTime)
    {
        bool pocketVisible = player != null && !player.IsHoldingItem && (WorldFree || PhoneOpen || player.IsOpeningSmartphone);
        SetRingingFeedback(true);
        if (callUI != null)
        {
            // When the call UI first appears, it is moved to the end of its siblings so it draws
            // above them.
            if (pocketVisible && PhoneOpen && !callUI.gameObject.activeSelf)
                callUI.transform.SetAsLastSibling();
            // The call UI shows only while the phone is open and the player's hands are empty.
            callUI.gameObject.SetActive(pocketVisible && PhoneOpen);
        }
        _remaining -= deltaTime;
    }

    private void BeginIncomingCall(ChatData caller, bool testCall = false)
    {
        _testCall = testCall;
        _caller = caller;
        _callDay = TimeManager.Instance.currentMonth;
        _remaining = Mathf.Max(1f, answerTimeout);
        _state = State.Ringing;
        SetRingingFeedback(true);
    }

    [ContextMenu("Test incoming call (Play Mode)")]
    private void TestIncomingCall()
    {
        if (!Application.isPlaying || !isActiveAndEnabled)
        {
            Debug.LogWarning("Test incoming call is available on an active manager in Play Mode only.", this);
            return;
        }
        if (messenger == null || TimeManager.Instance == null || GameplayStopped || Time.timeScale <= 0f ||
            _state != State.Idle || !WorldFree || GameManager.Instance.HasPendingHappinessRewards)
        {
            Debug.LogWarning("Finish the current activity and stand with empty hands to test an incoming call.", this);
            return;
        }
        foreach (ChatData chat in messenger.Contacts)
            if (Eligible(chat))
            {
                BeginIncomingCall(chat, true);
                return;
            }
        Debug.LogWarning("No active contact with Can Call enabled is available for the test.", this);
    }

    private void SetRingingFeedback(bool visible)
    {
        // Both the notification and the ringtone follow visible && IsRinging, so passing true
        // while not ringing still turns them off.
        if (notifications != null) notifications.SetIncomingCall(visible && IsRinging);
        if (ringtone == null) return;
        if (visible && IsRinging) { if (!ringtone.isPlaying) ringtone.Play(); }
        else if (ringtone.isPlaying) ringtone.Stop();
    }

    private void ClosePrompt(bool keepVisible = false)
    {
        // Recording the frame makes BlocksPhoneApps true for the rest of this frame; Use is also
        // blocked for 0.2 s, and scheduled calls wait 10 s.
        _decisionFrame = Time.frameCount;
        InputManager.BlockUseFor(0.2f);
        SetRingingFeedback(false);
        if (!keepVisible && callUI != null) callUI.gameObject.SetActive(false);
        _cooldown = 10f;
    }

    public void Decline(bool animatePrompt = false)
    {
        if (!IsRinging) return;
        // With animatePrompt, the UI is left active so Dismiss can animate it away.
        ClosePrompt(animatePrompt);
        _state = State.Idle; _caller = null; _testCall = false;
        if (animatePrompt && callUI != null) callUI.Dismiss();
    }

    public bool Answer(float feedbackSeconds = 0f)
    {
        // Answering requires ringing, an open phone, empty hands, running and unpaused gameplay,
        // and a caller who is still eligible.
        if (!IsRinging || !PhoneOpen || player == null || player.IsHoldingItem || GameplayStopped ||
            Time.timeScale <= 0f || !Eligible(_caller)) return false;
        feedbackSeconds = Mathf.Clamp(feedbackSeconds, 0f, 0.3f);
        // Keep the held panel visible while the player lifts into the call pose.
        ClosePrompt(feedbackSeconds > 0f);
        _state = State.Talking; playerData.isInteracting = true; _ownsInteraction = true;
        InputManager.EnterPhoneCallMode();
        Coroutine conversation = StartCoroutine(Talk(feedbackSeconds));
        // StartCoroutine runs Talk up to its first yield. If Talk cancels before that, the state
        // is already idle and the handle is not kept.
        if (_state == State.Talking) _conversation = conversation;
        return true;
    }

    public void PlayConversationMeow()
    {
        // The meow plays only during the timed talk window and while the player is in the
        // call-loop pose.
        if (!_conversationVoiceEnabled || _state != State.Talking || player == null ||
            !player.IsPhonePose("Phone_Call_Loop") || GameplayStopped || Time.timeScale <= 0f) return;
        if (callAudio != null) callAudio.PlayCharacterSound("Meow");
    }

    private IEnumerator Talk(float feedbackSeconds)
    {
        if (feedbackSeconds > 0f) yield return new WaitForSeconds(feedbackSeconds);
        // After the feedback wait, the call may have ended, gameplay may have stopped or the day
        // may have changed, so the call is checked again.
        if (_state != State.Talking || GameplayStopped || TimeManager.Instance == null ||
            _callDay != TimeManager.Instance.currentMonth)
        {
            CancelConversation(false);
            yield break;
        }
        if (callUI != null) callUI.gameObject.SetActive(false);
        player.SetPhoneConversation(true);
        smartphone.HideForConversation();
        GameManager.Instance.SpendTime("PhoneCall", 0f, 1f);
        // The same checks repeat after SpendTime and before the pose waits begin.
        if (_state != State.Talking || GameplayStopped || TimeManager.Instance == null ||
            _callDay != TimeManager.Instance.currentMonth)
        {
            CancelConversation(false);
            yield break;
        }
        // The pose order is Phone_Call_Loop, then Phone_Loop, then Armature|Idle. A missed pose
        // logs a warning and cancels with input restored, while stopped gameplay cancels without
        // restoring input.
        yield return WaitForPose("Phone_Call_Loop");
        if (GameplayStopped) { CancelConversation(false); yield break; }
        if (!player.IsPhonePose("Phone_Call_Loop"))
        {
            Debug.LogWarning("Phone call could not enter Phone_Call_Loop; conversation cancelled.", this);
            CancelConversation(true);
            yield break;
        }
        InputManager.SetPhoneCallMovement(true);
        _conversationVoiceEnabled = true;
        // With the default (5, 7), the call lasts a random 5 to 7 seconds.
        float left = UnityEngine.Random.Range(Mathf.Max(.1f, conversationSeconds.x), Mathf.Max(conversationSeconds.x, conversationSeconds.y));
        while (left > 0f)
        {
            yield return null;
            if (GameplayStopped) { CancelConversation(false); yield break; }
            // Paused frames do not use up conversation time.
            if (Time.timeScale <= 0f) continue;
            left -= Time.deltaTime;
        }
        _conversationVoiceEnabled = false;
        player.SetPhoneConversation(false);
        yield return WaitForPose("Phone_Loop");
        if (GameplayStopped) { CancelConversation(false); yield break; }
        if (!player.IsPhonePose("Phone_Loop"))
        {
            Debug.LogWarning("Phone call could not return to Phone_Loop; conversation cancelled.", this);
            CancelConversation(true);
            yield break;
        }
        player.CloseSmartPhoneAnimation();
        yield return WaitForPose("Armature|Idle");
        if (GameplayStopped) { CancelConversation(false); yield break; }
        if (!player.IsPhonePose("Armature|Idle"))
        {
            Debug.LogWarning("Phone call could not return to idle; conversation cancelled.", this);
            CancelConversation(true);
            yield break;
        }
        // The caller is kept before ReleaseConversation clears _caller, so the finished
        // conversation can still be recorded.
        ChatData caller = _caller;
        _conversation = null;
        ReleaseConversation(true);
        messenger.RecordPhoneConversation(caller);
    }

    private IEnumerator WaitForPose(string state)
    {
        // At least one frame passes before the pose is checked.
        yield return null;
        // The loop keeps waiting while the game is paused. Otherwise it stops once the pose is
        // reached or about 4 seconds have passed, and the caller then checks the pose itself.
        for (float timeout = 4f; Time.timeScale <= 0f ||
            (timeout > 0f && !player.IsPhonePose(state)); timeout -= Time.deltaTime)
        {
            yield return null;
            if (GameplayStopped) yield break;
        }
    }

    private void CancelConversation(bool restoreInput)
    {
        // When idle, the only thing left to do is hide a decision prompt that is still showing.
        if (_state == State.Idle)
        {
            if (callUI != null && callUI.IsPresentingDecision) callUI.gameObject.SetActive(false);
            return;
        }
        if (_conversation != null) StopCoroutine(_conversation);
        _conversation = null;
        ClosePrompt();
        // The phone is put away only if Answer took over the player's interaction.
        if (_ownsInteraction && player != null) player.CloseSmartPhoneAnimation();
        ReleaseConversation(restoreInput);
    }

    private void ReleaseConversation(bool restoreInput)
    {
        _conversationVoiceEnabled = false;
        _state = State.Idle; _caller = null; _testCall = false;
        if (callAudio != null) callAudio.StopAllSounds();
        // A call that was declined or never answered took no input or interaction, so there is
        // nothing more to give back.
        if (!_ownsInteraction) return;
        _ownsInteraction = false;
        if (playerData != null) playerData.isInteracting = false;
        // Gameplay input is restored only when asked for and gameplay is still running.
        InputManager.ExitPhoneCallMode(restoreInput && !GameplayStopped);
    }
}
