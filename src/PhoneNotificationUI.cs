/*
 * Drives the HUD phone icon from MessengerManager events and from ShowAlarm and SetIncomingCall
 * calls. Changed updates the unread badge at once, while MessagesReceived only raises a pending
 * flag that Update later turns into a punch. Each frame, Update first checks for blocking
 * conditions and suspends everything while any holds. Otherwise, an incoming call's ring outranks
 * the alarm wobble, which outranks a pending message punch. Whenever a running punch is cut off
 * while unread messages remain, the flag is raised again so the punch replays later.
 */
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Phone icon on the HUD: shows the unread-message badge, punches once for newly received
/// messages, wobbles while an alarm runs and rings during an incoming call. Feedback is held
/// back while the game is paused, a day transition runs or the HUD is hidden.
/// </summary>
public class PhoneNotificationUI : MonoBehaviour
{
    [Header("Alarm")]
    [SerializeField] private GameObject alarmIcon;            // shown while an alarm runs
    /// <summary>
    /// Seconds that one ShowAlarm call keeps the wobble running. It is clamped to at least 0.01
    /// when an alarm starts.
    /// </summary>
    [SerializeField, Min(0.01f)] private float alarmDuration = 2f;
    [SerializeField, Min(0f)] private float alarmScalePunch = 0.12f;
    /// <summary>
    /// The call ring reuses these alarm values at 55% of the rotation and 45% of the scale.
    /// </summary>
    [SerializeField, Min(0f)] private float alarmRotationPunch = 12f;

    [Header("New messages")]
    [SerializeField, Min(0f)] private float scalePunch = 0.18f;
    [SerializeField, Min(0f)] private float rotationPunch = 10f;
    [SerializeField, Min(0.01f)] private float feedbackDuration = 0.45f;

    [SerializeField] private MessengerManager manager;
    [SerializeField] private Image phoneIcon;                 // the icon that gets animated
    [SerializeField] private GameObject unreadBadge;          // shown while there are unread messages
    [SerializeField] private TMP_Text unreadText;             // count label inside the badge
    [SerializeField] private GameObject callIcon;             // shown during an incoming call
    [SerializeField] private CanvasGroup gameHud;            // feedback waits while the HUD is hidden or fading
    /// <summary>
    /// Raised by MessagesReceived and by any interruption of a running punch while unread messages
    /// remain. Update consumes it once no call or alarm outranks it.
    /// </summary>
    private bool _pendingNotification;
    private Sequence _feedback;
    private Vector3 _scale;
    private Quaternion _rotation;
    /// <summary>
    /// Time the alarm has left. A value above zero means an alarm is due, even before its icon
    /// becomes visible.
    /// </summary>
    private float _alarmRemaining;
    private float _alarmElapsed;
    /// <summary>
    /// Records whether the alarm or call icon is already shown. The first unblocked frame only
    /// switches the icon on, and animation starts on the next frame.
    /// </summary>
    private bool _alarmVisible;
    private bool _incomingCall;
    private bool _callVisible;
    private float _callElapsed;
    /// <summary>
    /// False when phoneIcon was missing in Awake, so StopFeedback never writes the default zero
    /// pose.
    /// </summary>
    private bool _hasPose;

    private void Awake()
    {
        if (phoneIcon != null)
        {
            _scale = phoneIcon.transform.localScale;
            _rotation = phoneIcon.transform.localRotation;
            _hasPose = true;
        }
        if (callIcon != null) callIcon.SetActive(false);                 // hidden until a call comes in
        if (alarmIcon != null) alarmIcon.SetActive(false);
    }

    private void OnEnable()
    {
        if (manager != null)
        {
            manager.Changed += Refresh;
            manager.MessagesReceived += QueueNotification;
        }
        Refresh();
    }

    private void OnDisable()
    {
        if (manager != null)
        {
            manager.Changed -= Refresh;
            manager.MessagesReceived -= QueueNotification;
            // A punch still running at disable time is requeued, so it plays again once the
            // component is enabled.
            if (_feedback.isAlive && manager.UnreadCount > 0) _pendingNotification = true;
        }
        SuspendAttention();
    }

    private void Refresh()
    {
        if (manager == null) return;
        int unread = manager.UnreadCount;
        unreadBadge.SetActive(unread > 0);
        unreadText.text = unread.ToString();
        // With nothing unread, a queued punch is dropped.
        if (unread == 0) _pendingNotification = false;
    }

    private void QueueNotification() => _pendingNotification = true;

    public void ShowAlarm()
    {
        // Calling again restarts the full duration instead of adding to it.
        _alarmRemaining = Mathf.Max(0.01f, alarmDuration);
        _alarmElapsed = 0f;
    }

    public void SetIncomingCall(bool incoming)
    {
        // A repeated call with the same value is ignored, so a ringing call does not restart its
        // ramp.
        if (_incomingCall == incoming) return;
        _incomingCall = incoming;
        _callElapsed = 0f;
        if (!incoming) SuspendCall();
    }

    private void Update()
    {
        // An alpha below 0.99 treats a fading HUD as hidden.
        if (Time.timeScale <= 0f || phoneIcon == null || !phoneIcon.gameObject.activeInHierarchy
            || (GameManager.Instance != null && GameManager.Instance.IsDayTransitionActive)
            || (gameHud != null && (!gameHud.gameObject.activeInHierarchy || gameHud.alpha < 0.99f)))
        {
            if (_feedback.isAlive && manager != null && manager.UnreadCount > 0) _pendingNotification = true;
            // The alarm timer is not counted down while blocked, so an alarm resumes where it
            // stopped.
            SuspendAttention();
            return;
        }

        if (_incomingCall)
        {
            if (!_callVisible)
            {
                if (_feedback.isAlive && manager != null && manager.UnreadCount > 0) _pendingNotification = true;
                // The alarm keeps its remaining time and wobbles again after the call ends.
                SuspendAlarm();
                _callVisible = true;
                _callElapsed = 0f;
                if (callIcon != null) callIcon.SetActive(true);
                return;
            }
            _callElapsed += Time.deltaTime;
            // The ring oscillates at 32 rad/s (about 5 Hz), and danger ramps the amplitude from 0
            // to 1 over the first 0.125 s. Scale uses ring squared, so it pulses twice per swing
            // and never drops below rest.
            var ring = Mathf.Sin(_callElapsed * 32f);
            float danger = Mathf.Clamp01(_callElapsed * 8f);
            phoneIcon.transform.localRotation = _rotation 
                * Quaternion.Euler(0f, 0f, ring * alarmRotationPunch * 0.55f * danger);
            phoneIcon.transform.localScale = _scale * (1f + ring * ring * alarmScalePunch * 0.45f * danger);
            return;
        }

        if (_alarmRemaining > 0f)
        {
            if (!_alarmVisible)
            {
                if (_feedback.isAlive && manager != null && manager.UnreadCount > 0) _pendingNotification = true;
                StopFeedback();
                _alarmVisible = true;
                if (alarmIcon != null) alarmIcon.SetActive(true);
                return;
            }
            _alarmRemaining = Mathf.Max(0f, _alarmRemaining - Time.deltaTime);
            _alarmElapsed += Time.deltaTime;
            if (_alarmRemaining <= 0f)
            {
                SuspendAlarm();
                return;
            }
            var wave = Mathf.Sin(_alarmElapsed * 40f);
            // This envelope fades in over the first 0.1 s and out over the last 0.1 s. For
            // example, with 0.05 s left the amplitude is 0.5 of full.
            float danger = Mathf.Clamp01(_alarmElapsed * 10f) * Mathf.Clamp01(_alarmRemaining * 10f);
            phoneIcon.transform.localRotation = _rotation 
                * Quaternion.Euler(0f, 0f, wave * alarmRotationPunch * danger);
            phoneIcon.transform.localScale = _scale * (1f + wave * wave * alarmScalePunch * danger);
            return;
        }

        if (!_pendingNotification) return;
        // Cleared before the unread check, so a stale request with nothing unread is simply
        // dropped.
        _pendingNotification = false;
        if (manager == null || manager.UnreadCount == 0) return;

        StopFeedback();
        // Scale and rotation punches run together for feedbackDuration, and the scale punch is
        // proportional to the rest scale.
        _feedback = Sequence.Create()
            .Group(Tween.PunchScale(phoneIcon.transform, _scale * scalePunch, feedbackDuration, 2f))
            .Group(Tween.PunchLocalRotation(phoneIcon.transform,
                new Vector3(0f, 0f, rotationPunch), feedbackDuration, 3f));
    }
    private void StopFeedback()
    {
        if (_feedback.isAlive) _feedback.Stop();
        if (!_hasPose || phoneIcon == null) return;
        phoneIcon.transform.localScale = _scale;
        phoneIcon.transform.localRotation = _rotation;
    }


    private void SuspendAlarm()
    {
        StopFeedback();
        _alarmVisible = false;
        if (alarmIcon != null) alarmIcon.SetActive(false);
    }

    private void SuspendCall()
    {
        StopFeedback();
        _callVisible = false;
        if (callIcon != null) callIcon.SetActive(false);
    }

    /// <summary>
    /// Only visuals are suspended. The alarm time and call state remain, so Update brings them back
    /// once it is unblocked.
    /// </summary>
    private void SuspendAttention()
    {
        SuspendAlarm();
        SuspendCall();
    }
}
