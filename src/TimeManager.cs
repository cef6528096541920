/*
 * Keeps the game clock (day, month, hour, minute and minutes since the day's wake-up time) in a
 * single instance and mirrors it to text labels and a window light. SpendTime advances the clock
 * with carry, animates the shown time, fades the light and raises MinutesAdvanced, while the
 * new-day methods reset the clock to a wake-up time. Awake restores a pending morning save when
 * one exists and otherwise starts day one. CaptureSave and RestoreSave serialize the same six
 * fields as JSON.
 */
using UnityEngine;
using TMPro;
using PrimeTween;
using System;

public class TimeManager : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// Set in Awake; a later instance destroys its own GameObject, so this stays on the first one
    /// that woke.
    /// </summary>
    public static TimeManager Instance;
    /// <summary>
    /// Receives the minutes passed, never negative.
    /// </summary>
    public static event Action<int> MinutesAdvanced;

    [SerializeField] private int startHour = 8;
    [SerializeField] private int startMinute = 0;

    [Header("UI")]
    [SerializeField] private TextMeshProUGUI timeText;
    [SerializeField] private TextMeshProUGUI dateText;

    [Header("Window Light")]
    [SerializeField] private Light windowLight;

    [Tooltip("Position in the gradient is the hour divided by 24. " +
             "Match both ends for a seamless midnight.")]
    [SerializeField]
    private Gradient windowLightColors = new()
    {
        colorKeys = new[]
        {
            new GradientColorKey(new Color(.35f, .45f, .7f), 0f),
            new GradientColorKey(new Color(.35f, .45f, .7f), 5f / 24f),
            new GradientColorKey(new Color(1f, .7f, .45f), 7f / 24f),
            new GradientColorKey(new Color(1f, .94f, .82f), .5f),
            new GradientColorKey(new Color(1f, .5f, .25f), 18f / 24f),
            new GradientColorKey(new Color(.35f, .45f, .7f), 21f / 24f),
            new GradientColorKey(new Color(.35f, .45f, .7f), 1f)
        },
        alphaKeys = new[]
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        }
    };

    /// <summary>
    /// Evaluated by hour directly, unlike the gradient, and multiplied by the intensity captured in
    /// Awake; e.g. at 12:00 the light runs at its scene intensity and at 03:00 at 8% of it.
    /// </summary>
    [Tooltip("X: hour (0-24). Y: multiplier of the light intensity saved at scene start.")]
    [SerializeField]
    private AnimationCurve windowLightIntensity = new(
        new Keyframe(0f, .08f),
        new Keyframe(5f, .08f),
        new Keyframe(7f, .45f),
        new Keyframe(12f, 1f),
        new Keyframe(16f, .85f),
        new Keyframe(18f, .55f),
        new Keyframe(21f, .08f),
        new Keyframe(24f, .08f));

    [SerializeField, Min(0f)] private float windowLightTransitionDuration = .5f;

    private Tween _timeTween;
    private Tween _windowLightTween;
    private float _windowLightBaseIntensity;

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => -1000;

    public string CaptureSave() => JsonUtility.ToJson(new SavedClock
    {
        day = currentDay, month = currentMonth, hour = currentHour,
        minute = currentMinute, wake = wakeUpMinuteOfDay, awake = minutesSinceWakeUp
    });

    public void RestoreSave(string json)
    {
        var state = JsonUtility.FromJson<SavedClock>(json);
        // All six fields are range-checked, and any out-of-range value throws instead of loading a
        // partial clock.
        if (state == null || state.month < 1 || state.day < 1 || state.hour < 0 || state.hour > 23 ||
            state.minute < 0 || state.minute > 59 || state.wake < 0 || state.wake >= 1440 || state.awake < 0)
            throw new InvalidOperationException("Invalid saved clock.");
        currentDay = state.day; currentMonth = state.month; currentHour = state.hour;
        currentMinute = state.minute; wakeUpMinuteOfDay = state.wake; minutesSinceWakeUp = state.awake;
        UpdateUI();
    }

    public string currentMonthName => LocalizedGameDate.Month(currentMonth);
    public int currentDay { get; private set; }
    public int currentMonth { get; private set; }
    public int currentHour { get; private set; }
    public int currentMinute { get; private set; }
    public int wakeUpMinuteOfDay { get; private set; }
    public int minutesSinceWakeUp { get; private set; }

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;

        // The base intensity must be captured before RestoreSave or StartNewDay, because both
        // update the light through UpdateUI.
        if (windowLight != null) _windowLightBaseIntensity = windowLight.intensity;

        if (MorningSave.TryGetPending(SaveKey, out string savedClock)) RestoreSave(savedClock);
        else StartNewDay(firstDay: true);
    }

    private void OnEnable()
    {
        // A duplicate that is being destroyed skips the localization subscription.
        if (Instance != this) return;
        GameLocalization.Changed += RefreshDate;
        RefreshDate();
    }
    private void OnDisable() => GameLocalization.Changed -= RefreshDate;
    private void RefreshDate()
    {
        if (dateText != null) dateText.text = LocalizedGameDate.Date(currentDay, currentMonth);
    }

    public void SpendTime(int minutes)
    {
        int oldTotalMinutes = currentHour * 60 + currentMinute;

        AddMinutes(minutes);
        minutesSinceWakeUp += minutes;

        // Computed from the pre-carry total so the display can animate past midnight; e.g. 23:50
        // plus 20 animates 1430 to 1450, shown as 00:10 through the modulo in AnimateTimeChange.
        int newTotalMinutes = oldTotalMinutes + minutes;
        AnimateTimeChange(oldTotalMinutes, newTotalMinutes);
        UpdateWindowLight(immediate: false);
        MinutesAdvanced?.Invoke(Mathf.Max(0, minutes));
    }

    private void AddMinutes(int minutes)
    {
        currentMinute += minutes;

        // Carries overflow into hours, then days; e.g. 10:45 plus 130 gives minute 175, then 115
        // at hour 11, then 55 at hour 12. Days grow without rolling over the month.
        while (currentMinute >= 60)
        {
            currentMinute -= 60;
            currentHour++;
        }

        while (currentHour >= 24)
        {
            currentHour -= 24;
            currentDay++;
        }
        RefreshDate();
    }

    public void StartNewDayAt(int wakeUpTime, int sleepMinutes = 0)
    {
        // Wraps any value into 0 to 1439, including negatives: -30 becomes 1410, which is 23:30.
        wakeUpTime = ((wakeUpTime % 1440) + 1440) % 1440;
        // Range with int bounds excludes the upper one, so the day is 1 to 25.
        currentDay = UnityEngine.Random.Range(1, 26);
        currentMonth++;
        currentHour = wakeUpTime / 60;
        currentMinute = wakeUpTime % 60;
        ResetWakeUpTime();
        UpdateUI();
        MinutesAdvanced?.Invoke(Mathf.Max(0, sleepMinutes));
    }

    private void StartNewDay(bool firstDay)
    {
        currentDay = UnityEngine.Random.Range(1, 26);
        currentMonth = firstDay ? 1 : currentMonth + 1;
        currentHour = startHour;
        currentMinute = startMinute;

        ResetWakeUpTime();
        UpdateUI();
    }

    private void UpdateUI()
    {
        // Stops a running display tween so it cannot overwrite the time written right after.
        if (_timeTween.isAlive) _timeTween.Stop();
        timeText.text = $"{currentHour:D2}:{currentMinute:D2}";
        RefreshDate();
        UpdateWindowLight(immediate: true);
    }

    private void UpdateWindowLight(bool immediate)
    {
        if (_windowLightTween.isAlive) _windowLightTween.Stop();
        if (windowLight == null) return;

        // Repeat keeps the hour in [0, 24), and the gradient is sampled at hour/24; e.g. 18:30
        // gives 18.5 and a gradient position of about 0.77.
        float hour24 = Mathf.Repeat(currentHour + currentMinute / 60f, 24f);
        Color targetColor = windowLightColors.Evaluate(hour24 / 24f);
        float targetIntensity = _windowLightBaseIntensity * Mathf.Max(0f, windowLightIntensity.Evaluate(hour24));

        if (immediate || windowLightTransitionDuration <= 0f)
        {
            windowLight.color = targetColor;
            windowLight.intensity = targetIntensity;
            return;
        }

        // The tween starts from what the light shows now, so a change made mid-fade continues
        // smoothly from the current value.
        Color startColor = windowLight.color;
        float startIntensity = windowLight.intensity;
        _windowLightTween = Tween.Custom(0f, 1f, windowLightTransitionDuration, progress =>
        {
            // The light may be destroyed while the tween runs.
            if (windowLight == null) return;
            windowLight.color = Color.Lerp(startColor, targetColor, progress);
            windowLight.intensity = Mathf.Lerp(startIntensity, targetIntensity, progress);
        }, Ease.OutCubic);
    }

    private void AnimateTimeChange(int fromTotalMinutes, int toTotalMinutes)
    {
        if (_timeTween.isAlive) _timeTween.Stop();

        _timeTween = Tween.Custom(fromTotalMinutes, toTotalMinutes, 0.5f, val =>
        {
            // The tween value is fractional, so it is rounded before being split into hours and
            // minutes.
            int floatToInt = Mathf.RoundToInt(val);
            int displayHour = (floatToInt / 60) % 24;
            int displayMinute = floatToInt % 60;

            timeText.text = $"{displayHour:D2}:{displayMinute:D2}";
        }, ease: Ease.OutCubic);
    }

    private void ResetWakeUpTime()
    {
        // Wake-up time is stored as minute of day; e.g. 07:30 becomes 450.
        wakeUpMinuteOfDay = currentHour * 60 + currentMinute;
        minutesSinceWakeUp = 0;
    }

    void OnDestroy()
    {
        if (_timeTween.isAlive) _timeTween.Stop();
        if (_windowLightTween.isAlive) _windowLightTween.Stop();
    }

    /// <summary>
    /// Field names are the JSON keys read by RestoreSave, so renaming one changes the save format.
    /// </summary>
    [Serializable]
    private sealed class SavedClock
    {
        public int day;
        public int month;
        public int hour;
        public int minute;
        public int wake;
        public int awake;
    }
}
