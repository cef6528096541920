/*
 * Routes gameplay feedback into the on-screen UI. It spawns copies of a happiness-wheel template,
 * plays time-spent popups with a clock pulse, slides a phone in and out, and fades both the
 * in-game UI and a full-screen cover. Points, hints, plans and notifications are forwarded to
 * other components. Feedback goes to the phone while its object is active, otherwise to the
 * computer's container while it is open, otherwise to the default container. Every spawned wheel
 * and popup is tracked so EnterGameOver can tear it down, and after that one-way flag is set most
 * public entry points return early.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

//Добавляет всплывающие в UI
public class UIManager : MonoBehaviour
{
    internal MiniWheelOfHappy StatusFeedbackTemplate => wheelOfHappy;

    /// <summary>
    /// True while a spawned wheel has not yet reported back; reading it also prunes the list, so
    /// the getter has a side effect.
    /// </summary>
    public bool HasPendingHappinessRewards
    {
        get
        {
            // Wheels destroyed or hidden before their callback no longer count as pending.
            _pendingWheels.RemoveAll(wheel => wheel == null || !wheel.isActiveAndEnabled);
            return _pendingWheels.Count > 0;
        }
    }

    [SerializeField] MiniWheelOfHappy wheelOfHappy;
    [SerializeField] RectTransform wheelContainer;
    [SerializeField] HappyPointsManager happyPointsManager;

    [SerializeField, Min(0.01f)] private float screenFadeDuration = 0.35f;
    [SerializeField] private CanvasGroup inGameUI;
    [Header("Endings")]
    [SerializeField] private DemoEndUI demoEndUI;

    [Header("Screen Fade")]
    [SerializeField] private Image screenFade;
    [Header("Tutorial")]
    [SerializeField] private TutorialUI tutorialUI;

    [Header("Daily Plans")]
    [SerializeField] private DailyPlansUI dailyPlansUI;
    /// <summary>
    /// Spawned wheels and popups still on screen, kept so EnterGameOver can remove them; entries
    /// that were already destroyed are pruned lazily in TrackFeedback.
    /// </summary>
    readonly List<GameObject> _feedbackInstances = new List<GameObject>();
    readonly List<MiniWheelOfHappy> _pendingWheels = new List<MiniWheelOfHappy>();
    readonly List<Sequence> _popupAnimations = new List<Sequence>();
    Tween _screenFadeTween, _inGameUIFadeTween;
    /// <summary>
    /// Set only by EnterGameOver and never cleared here.
    /// </summary>
    bool _gameOver;

    [Header("SmartPhone")]
    [SerializeField] GameObject _smarthphone;
    [SerializeField] float phoneDuration = 2f;
    [SerializeField] Vector3 phoneHidePos = new Vector3(0, -550, 0);
    /// <summary>
    /// Resting local position captured in Awake; ActivateSmarthphone slides back to it from
    /// phoneHidePos.
    /// </summary>
    Vector3 _smartphonePos;
    Tween _phoneMovement;

    [Header("Phone feedback (outside the phone hierarchy)")]
    [SerializeField] RectTransform phoneWheelContainer;
    [SerializeField] Transform phoneTimePopupSpawnPoint;
    [SerializeField] Transform phoneClockShakeTarget;
    [SerializeField, Min(0.1f)] float phoneTimePopupScale = 0.55f;

    [Header("Computer feedback (outside the computer hierarchy)")]
    [SerializeField] PC_Main computer;
    [SerializeField] RectTransform computerWheelContainer;

    bool PhoneIsVisible => _smarthphone != null && _smarthphone.activeInHierarchy;

    [Header("Time Popup")]
    [SerializeField] GameObject timePopupPrefab;
    [SerializeField] Transform timePopupSpawnPoint;
    [SerializeField] Transform clockShakeTarget;
    [SerializeField, Min(0.02f)] float popupSpawnInterval = 0.12f;
    readonly Queue<TimePopupRequest> _popupQueue = new Queue<TimePopupRequest>();
    /// <summary>
    /// Earliest Time.time at which the next queued popup may play, so queued popups appear at least
    /// popupSpawnInterval apart, for example 0.12 s.
    /// </summary>
    float _nextPopupTime;

    readonly struct TimePopupRequest
    {
        public readonly int Minutes;
        public readonly bool Phone;
        /// <summary>
        /// Absolute game time, not a delay.
        /// </summary>
        public readonly float NotBefore;

        public TimePopupRequest(int minutes, bool phone, float notBefore)
        {
            Minutes = minutes;
            Phone = phone;
            NotBefore = notBefore;
        }
    }

    Tween _clockPunch;
    /// <summary>
    /// Remembers which clock is being punched and its scale before the punch, so StopClockPulse can
    /// restore it if a punch is cut short.
    /// </summary>
    Transform _punchedClock;
    Vector3 _clockBaseScale;
    [Header("Notifications")]
    [SerializeField] NotificationUI notificationUI;

    void Awake()
    {
        // Awake needs _smarthphone and screenFade assigned, and the fade cover starts fully
        // transparent.
        _smartphonePos = _smarthphone.transform.localPosition;
        var c = screenFade.color; c.a = 0f; screenFade.color = c;
    }

    public void WheelOfHappy(float chance, Action<bool, bool> onComplete)
    { 
        WheelOfHappy(new HappinessWheelPlan(chance, null, 1f), onComplete);
    }

    public void WheelOfHappy(HappinessWheelPlan plan, Action<bool, bool> onComplete)
    {
        if (_gameOver) return;

        // Status feedback follows the UI that is currently visible.
        RectTransform container = PhoneIsVisible && phoneWheelContainer != null
            ? phoneWheelContainer
            : computer != null && computer.IsOpen && computerWheelContainer != null
                ? computerWheelContainer
                : wheelContainer;

        if (container == null || wheelOfHappy == null)
        {
            Debug.LogError("Назначь Wheel Of Happy и Wheel Container в UIManager.", this);
            return;
        }

        // Rejects a container under the template, since each clone would then be parented inside
        // the object it copies.
        if (container.IsChildOf(wheelOfHappy.transform))
        {
            Debug.LogError("Wheel Container должен находиться вне шаблона MiniWheel.", this);
            return;
        }

        // Скрываем шаблон и создаём копию колеса.
        wheelOfHappy.HideTemplate();
        var instance = Instantiate(wheelOfHappy, container);
        TrackFeedback(instance.gameObject);
        instance.PrepareInstance();
        instance.gameObject.SetActive(true);
        // Registered before PlayWheel so the callback's Remove finds it even if the callback runs
        // at once.
        _pendingWheels.Add(instance);

        instance.PlayWheel(plan, (success, bonus) =>
        {
            _pendingWheels.Remove(instance);
            // After game over the wheel is still unregistered, but the caller's callback is
            // dropped.
            if (!_gameOver)
                onComplete?.Invoke(success, bonus);
        });
    }

    public void HappyPointsUpdate(int newPoints)
    {
        if (_gameOver) return;
        happyPointsManager.SetPoint(newPoints);
    }
    
    public void HappyPointsLimitUpdate(int maxPoints)
    {
        if (_gameOver) return;
        happyPointsManager.SetupBrokenSlots(maxPoints);
    }

    public void ActivateSmarthphone()
    {
        if (_gameOver || !InputManager.CanOpenSmartphone) return;

        _smarthphone.GetComponent<SmartPhone_Main>()?.SuspendFeedback(phoneDuration);
        _smarthphone.SetActive(true);
        // Snaps to the hidden position first so every opening slides the full distance, even if a
        // closing slide was midway.
        _smarthphone.transform.localPosition = phoneHidePos;
        // Stopping the running slide keeps two tweens from writing localPosition at once.
        if (_phoneMovement.isAlive)
            _phoneMovement.Stop();

        _phoneMovement = Tween.LocalPosition(_smarthphone.transform, _smartphonePos, phoneDuration, Ease.OutExpo);
        InputManager.EnterPhoneMode();
    }

    public void ClosePhone()
    {
        ClosePhone(restoreInput: true, immediately: false);
    }

    /// <summary>
    /// immediately skips the slide, and restoreInput false leaves input in phone mode.
    /// </summary>
    public void ClosePhone(bool restoreInput, bool immediately)
    {
        if (_gameOver) return;
        _smarthphone.GetComponent<SmartPhone_Main>()?.SuspendFeedback(phoneDuration);

        if (_phoneMovement.isAlive)
            _phoneMovement.Stop();

        if (immediately)
        {
            _smarthphone.transform.localPosition = phoneHidePos;
            _smarthphone.SetActive(false);
        }
        else
        {
            // The object is deactivated only when the slide ends, so PhoneIsVisible stays true and
            // feedback keeps going to the phone while it closes.
            _phoneMovement = Tween.LocalPosition(_smarthphone.transform, phoneHidePos, phoneDuration, Ease.InExpo)
                                  .OnComplete(() => _smarthphone.SetActive(false));
        }

        if (restoreInput)
            InputManager.ExitPhoneMode();
    }

    public void ShowTimeSpentPopup(int minutes, float delay = 0f)
    {
        if (_gameOver) return;

        // The target is chosen at request time and stored, so a queued popup keeps it even if the
        // phone closes before the popup plays.
        bool phone = PhoneIsVisible && phoneTimePopupSpawnPoint != null;
        // NaN or infinite delays become 0 and negative ones are clamped, e.g. -1 gives Time.time
        // and 1.5 gives Time.time + 1.5.
        float notBefore = float.IsNaN(delay) || float.IsInfinity(delay)
            ? 0f
            : Mathf.Max(0f, delay);

        var request = new TimePopupRequest(
            minutes,
            phone,
            Time.time + notBefore);

        // Short undelayed ticks only pulse the clock and are played immediately.
        if (minutes < 2 && notBefore == 0f)
        {
            // For example, 1 minute with no delay bypasses both the queue and the spawn interval.
            PlayPopup(request);
            return;
        }

        // Everything else is queued; the immediate try may play it now if the interval has already
        // passed.
        _popupQueue.Enqueue(request);
        TryPlayNextPopup();
    }

    void TryPlayNextPopup()
    {
        if (_gameOver) return;
        // Also called every frame from Update, which is what drains delayed entries.
        if (_popupQueue.Count == 0 || Time.time < _nextPopupTime)
            return;

        TimePopupRequest request = default;
        bool found = false;
        int count = _popupQueue.Count;

        // Rotates the whole queue once, taking the first request whose time has come and
        // re-enqueueing the rest in order, so a later-ready request is not blocked. E.g. at time 3
        // with [A at 5, B at 2], B plays and the queue becomes [A].
        for (int i = 0; i < count; i++)
        {
            TimePopupRequest candidate = _popupQueue.Dequeue();
            if (!found && Time.time >= candidate.NotBefore)
            {
                request = candidate;
                found = true;
            }
            else
            {
                _popupQueue.Enqueue(candidate);
            }
        }

        if (!found)
            return;

        // The interval starts only when something actually plays.
        _nextPopupTime = Time.time + popupSpawnInterval;
        PlayPopup(request);
    }

    void PlayPopup(TimePopupRequest request)
    {
        bool usePhone = request.Phone && phoneTimePopupSpawnPoint != null;
        // The clock pulses for every request, including ones that spawn no popup.
        PulseClock(usePhone && phoneClockShakeTarget != null
            ? phoneClockShakeTarget
            : clockShakeTarget);

        // Under 2 minutes use only the clock’s shake/punch.
        if (request.Minutes < 2)
            return;

        Transform spawnPoint = usePhone
            ? phoneTimePopupSpawnPoint
            : timePopupSpawnPoint;

        // Without a prefab or spawn point, only the clock pulse happens.
        if (timePopupPrefab == null || spawnPoint == null)
            return;

        var popup = Instantiate(timePopupPrefab, spawnPoint);
        TrackFeedback(popup);
        // The prefab root must carry a TextMeshProUGUI and a RectTransform.
        var txt = popup.GetComponent<TextMeshProUGUI>();
        txt.text = GameLocalization.Text("gameplay.time_spent", request.Minutes);
        if (!txt.TryGetComponent(out LocalizedUIFont localizedFont))
            localizedFont = txt.gameObject.AddComponent<LocalizedUIFont>();
        localizedFont.role = LocalizedFontRole.UI;
        txt.alpha = 1f;

        var rt = popup.GetComponent<RectTransform>();
        rt.localScale = Vector3.zero;

        // On the phone the popup is scaled down; the clock punch is unchanged.
        float popupScale = usePhone
            ? Mathf.Max(0.1f, phoneTimePopupScale)
            : 1f;

        var start = rt.anchoredPosition;
        // The rise is scaled too: 40 units normally, 22 on the phone with the default 0.55.
        var end = start + new Vector2(0f, 40f * popupScale);

        // Scale-in takes 0.2 s, then the rise runs for 0.6 s. The fade is grouped with the rise
        // and delayed 0.2 s, so it runs from 0.4 s to 1.0 s before the popup is destroyed.
        var seq = Sequence.Create()
            .Group(Tween.Scale(rt, Vector3.one * popupScale, 0.2f, Ease.OutBack))
            .Chain(Tween.UIAnchoredPosition(rt, end, 0.6f, Ease.OutCubic))
            .Group(Tween.Alpha(txt, 0f, duration: 0.6f, ease: Ease.InCubic, startDelay: 0.2f))
            .ChainCallback(() =>
            {
                _feedbackInstances.Remove(popup);
                Destroy(popup);
            });
        // Finished sequences are pruned before adding, so the list only holds running animations.
        _popupAnimations.RemoveAll(item => !item.isAlive);
        _popupAnimations.Add(seq);
    }

    void TrackFeedback(GameObject instance)
    {
        // Destroyed objects compare equal to null, so this drops popups that have already removed
        // themselves.
        _feedbackInstances.RemoveAll(item => item == null);
        _feedbackInstances.Add(instance);
    }

    void PulseClock(Transform target)
    {
        // Restoring before capturing the base scale matters: otherwise a scale taken mid-punch
        // would be inflated and grow with each pulse.
        StopClockPulse();
        if (target == null) return;

        _punchedClock = target;
        _clockBaseScale = target.localScale;
        // With a base scale of 1, the punch strength is 0.15, over 0.25 s with 2 vibrations.
        _clockPunch = Tween.PunchScale(target, _clockBaseScale * 0.15f, 0.25f, 2);
    }

    void StopClockPulse()
    {
        if (_clockPunch.isAlive) _clockPunch.Stop();
        if (_punchedClock != null) _punchedClock.localScale = _clockBaseScale;
        _punchedClock = null;
    }

    public void InGameUIVisible(bool visible, float hiddenAlpha = 0.2f, float duration = 0.5f)
    {
        if (_gameOver) return;

        if (_inGameUIFadeTween.isAlive)
            _inGameUIFadeTween.Stop();

        // hiddenAlpha is clamped to 0..1, and a duration of zero or less applies the alpha
        // instantly.
        float target = visible ? 1f : Mathf.Clamp01(hiddenAlpha);

        if (duration <= 0f)
        {
            inGameUI.alpha = target;
            return;
        }

        _inGameUIFadeTween = Tween.Alpha(
            inGameUI,    // CanvasGroup, Graphic, или SpriteRenderer
            target,             // конечная прозрачность
            duration: duration,       // длительность твина
            ease: Ease.OutBack  // тип интерполяции
        );
    }

    public void ShowNotification(string message)
    {
        if (_gameOver) return;
        notificationUI.ShowNotification(message);
    }
    
    void Update()
    {
        TryPlayNextPopup();
    }
    
    void OnDisable()
    {
        StopClockPulse();
        // Queued requests are dropped rather than played late after re-enabling.
        _popupQueue.Clear();
        _nextPopupTime = 0f;

        if (_screenFadeTween.isAlive)
            _screenFadeTween.Stop();
    }
    
    /// <summary>
    /// Not gated by the game-over flag, so fades still work after an ending.
    /// </summary>
    public void FadeScreen(bool covered, Action onComplete)
    {
        if (_screenFadeTween.isAlive)
            _screenFadeTween.Stop();

        float target = covered ? 1f : 0f;
        // The cover blocks clicks for the whole fade in either direction, and only afterwards
        // keeps blocking if covered.
        screenFade.raycastTarget = true;

        // Already at the target, so the callback runs synchronously.
        if (Mathf.Approximately(screenFade.color.a, target))
        {
            screenFade.raycastTarget = covered;
            onComplete?.Invoke();
            return;
        }

        _screenFadeTween = Tween.Alpha(screenFade, target, screenFadeDuration, Ease.InOutSine)
                                .OnComplete(() =>
                                {
                                    screenFade.raycastTarget = covered;
                                    onComplete?.Invoke();
                                });
    }

    public void ShowEnding(string title)
    {
        ShowEnding(title, null);
    }

    public void ShowEnding(string title, string endingId)
    {
        // Only the first ending is shown; later calls are ignored.
        if (_gameOver) return;

        EnterGameOver();
        demoEndUI.Show(title, endingId);
    }

    public void ShowTutorialHints(IReadOnlyList<TutorialHint> hints)
    {
        if (_gameOver) return;
        if (tutorialUI != null)
            tutorialUI.SetHints(hints);
    }

    public void BindDailyPlans(DailyPlansManager manager)
    {
        if (_gameOver) return;
        if (dailyPlansUI != null)
            dailyPlansUI.Bind(manager);
    }

    public void EnterGameOver()
    {
        if (_gameOver) return;
        _gameOver = true;

        StopClockPulse();
        _popupQueue.Clear();

        if (_inGameUIFadeTween.isAlive)
            _inGameUIFadeTween.Stop();

        if (inGameUI != null)
        {
            inGameUI.alpha = 0f;
            inGameUI.interactable = inGameUI.blocksRaycasts = false;
        }

        if (_smarthphone != null)
        {
            // Stops any tween on the phone's transform, including a slide, before hiding the
            // phone.
            Tween.StopAll(_smarthphone.transform);
            _smarthphone.SetActive(false);
        }

        if (tutorialUI != null)
            tutorialUI.enabled = false;

        if (dailyPlansUI != null)
            dailyPlansUI.enabled = false;

        if (notificationUI != null)
            notificationUI.enabled = false;

        foreach (var animation in _popupAnimations)
            if (animation.isAlive)
                animation.Stop();
        _popupAnimations.Clear();

        // Deactivating first hides each object at once, since Destroy takes effect later in the
        // frame; pending wheels then also stop counting in HasPendingHappinessRewards.
        foreach (var feedback in _feedbackInstances)
        {
            if (feedback == null) continue;
            feedback.SetActive(false);
            Destroy(feedback);
        }
        _feedbackInstances.Clear();
    }
}
