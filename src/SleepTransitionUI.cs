/*
 * Plays a timed overlay that fades in, rolls a day/month calendar and a clock from one date to
 * another, then holds and fades out, and finally runs the caller's callbacks. Play and
 * PlayMonthsLater both go through PlayTransition, which builds one frame per day with
 * BuildDayFrames, precomputes when each month change happens and resets per-play state. Update
 * then advances elapsed time each frame, fires audio cues through UpdateFeedback, draws through
 * Render, RenderMonth and RenderImpact, and invokes the alarm callback at the end of the roll.
 * Finish restores the layout captured by TryInitialize, hides the object and runs the alarm and
 * then the completion callback. _playVersion lets each step notice when a callback has started
 * another play in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Renders the existing Sleep overlay as a sleep-tube date/clock readout.
/// </summary>
public class SleepTransitionUI : MonoBehaviour
{
    [Header("Existing UI")]
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private TMP_Text clock;
    [SerializeField] private TMP_Text dayOld;
    [SerializeField] private TMP_Text dayNew;
    [SerializeField] private TMP_Text monthOld;
    [SerializeField] private TMP_Text monthNew;
    [SerializeField] private RectTransform dayGroup;
    [SerializeField] private RectTransform monthGroup;

    [Header("Timing")]
    [SerializeField, Min(0f)] private float fadeInDuration = 0.18f;
    [SerializeField, Min(0f)] private float initialHoldDuration = 0.5f;
    [SerializeField, Min(0f)] private float rollDuration = 2.2f;
    [SerializeField, Min(0f)] private float monthRollDuration = 0.35f;
    [SerializeField, Min(0f)] private float resultHoldDuration = 0.8f;
    [SerializeField, Min(0f)] private float fadeOutDuration = 0.18f;

    [Header("Feedback")]
    [SerializeField] private CharacterAudio transitionAudio;
    [Header("Alarm wake-up")]
    [SerializeField, Range(0.1f, 1f)] private float alarmStopProgress = 0.75f;
    [SerializeField, Min(0f)] private float alarmHoldDuration = 1.5f;
    [SerializeField, Min(0.1f)] private float tickInterval = 0.1f;
    [SerializeField, Range(0f, 0.2f)] private float monthPunch = 0.04f;
    [SerializeField, Range(0f, 0.2f)] private float finalPunch = 0.06f;
    [SerializeField, Min(0f)] private float punchDuration = 0.28f;

    public readonly struct DateState
    {
        /// <summary>
        /// MinuteOfDay is hours * 60 + minutes. Month may exceed 12 after PlayMonthsLater;
        /// day-count lookups wrap it with NormalizeMonth.
        /// </summary>
        public readonly int Day, Month, MinuteOfDay;

        public DateState(int day, int month, int minuteOfDay)
        {
            Day = day;
            Month = month;
            MinuteOfDay = minuteOfDay;
        }
    }

    private readonly struct MonthBoundary
    {
        /// <summary>
        /// Time is seconds after the initial hold at which the day frames cross from month From to
        /// month To.
        /// </summary>
        public readonly int From, To;
        public readonly float Time;

        public MonthBoundary(int from, int to, float time)
        {
            From = from;
            To = to;
            Time = time;
        }
    }

    /// <summary>
    /// Rebuilt by every PlayTransition, in day-frame order; both RenderMonth and UpdateFeedback
    /// walk it front to back.
    /// </summary>
    private readonly List<MonthBoundary> _monthBoundaries = new();

    private List<DateState> _days;
    private DateState _from, _to;
    private Action _onComplete;
    private Action _onAlarm;
    private Vector2 _dayGroupPosition, _monthGroupPosition;
    private Vector2 _dayOldPosition, _dayNewPosition, _monthOldPosition, _monthNewPosition;
    private RectTransform _dayMask, _monthMask;
    private float _dayMaskX, _monthMaskX;
    private Vector3 _rootScale, _rootPosition;
    private float _dayStep, _monthStep, _elapsed;
    /// <summary>
    /// Set only by PlayMonthsLater. It replaces rollDuration and makes Update advance with unscaled
    /// time.
    /// </summary>
    private float? _calendarRollSeconds;
    private int _sleepMinutes;
    /// <summary>
    /// Incremented by each play. Code compares it again after running callbacks, because a callback
    /// may have started a new play.
    /// </summary>
    private int _playVersion;
    private int _lastVisibleDay;
    private int _nextMonthCue;
    private float _lastTickAt;
    private float _monthPunchAt, _finalPunchAt;
    private bool _stopPlayed, _initialized, _playing, _alarmMode;

    /// <summary>Captures the player's exact game date and minute at transition start.</summary>
    public static DateState Capture(TimeManager time)
    {
        // For example, 7:30 gives MinuteOfDay 450. Without a TimeManager it falls back to day 1,
        // month 1, midnight.
        return time != null
            ? new DateState(time.currentDay, time.currentMonth, time.currentHour * 60 + time.currentMinute)
            : new DateState(1, 1, 0);
    }

    public void Play(DateState from, DateState to, int sleepMinutes,
        Action onComplete, Action onAlarm = null)
    {
        PlayTransition(from, to, sleepMinutes, onComplete, onAlarm, null);
    }

    public void PlayMonthsLater(DateState from, int monthsLater, float rollSeconds, Action onComplete)
    {
        // Example: from month 11 with monthsLater 3 gives month 14. That wraps to February, so a
        // starting day of 31 is clamped to 28, because 2001 is not a leap year.
        int targetMonth = from.Month + Math.Max(0, monthsLater);
        int targetDay = targetMonth == from.Month
            ? from.Day
            : Math.Max(1, Math.Min(from.Day, DateTime.DaysInMonth(2001, NormalizeMonth(targetMonth))));
        var to = new DateState(targetDay, targetMonth, from.MinuteOfDay);
        // The 0 sleep minutes is replaced in PlayTransition, which derives the minutes from the
        // frame count when roll seconds are given.
        PlayTransition(from, to, 0, onComplete, null, Duration(rollSeconds));
    }

    private void PlayTransition(DateState from, DateState to, int sleepMinutes,
        Action onComplete, Action onAlarm, float? calendarRollSeconds)
    {
        // Finish may run the previous play's callbacks. If one of them starts another play, this
        // play's version is stale, so it only completes its own callbacks.
        int playVersion = ++_playVersion;
        Finish();
        if (playVersion != _playVersion)
        {
            CompleteCallbacks(onAlarm, onComplete);
            return;
        }
        // When the references are missing or a step is zero, the play completes at once, so
        // callers waiting on onComplete still continue.
        if (!enabled || !TryInitialize())
        {
            gameObject.SetActive(false);
            CompleteCallbacks(onAlarm, onComplete);
            return;
        }

        gameObject.SetActive(true);
        // SetActive(true) leaves the component inactive when a parent is inactive, and in that
        // case nothing would ever call Update.
        if (!isActiveAndEnabled)
        {
            gameObject.SetActive(false);
            CompleteCallbacks(onAlarm, onComplete);
            return;
        }

        _from = from;
        _to = to;
        _calendarRollSeconds = calendarRollSeconds;
        _alarmMode = onAlarm != null;
        _days = BuildDayFrames(from, to);
        // Month rolls advance the clock a full 24 hours per frame, so the clock lands on the same
        // minute it started from.
        _sleepMinutes = calendarRollSeconds.HasValue
            ? (_days.Count - 1) * 24 * 60
            : Math.Max(0, sleepMinutes);
        _monthBoundaries.Clear();
        for (int i = 1; i < _days.Count; i++)
        {
            if (_days[i - 1].Month != _days[i].Month)
            {
                // Example: with 10 frames and a change at i = 4, day progress is 4/9 ≈ 0.444. The
                // inverse of the easing gives the normalized roll time for that, and
                // CurrentRollDuration turns it into seconds.
                float elapsedProgress = i / (float)(_days.Count - 1);
                _monthBoundaries.Add(new MonthBoundary(
                    _days[i - 1].Month,
                    _days[i].Month,
                    InverseRollProgress(elapsedProgress) * CurrentRollDuration));
            }
        }
        _elapsed = 0f;
        _lastVisibleDay = 0;
        _nextMonthCue = 0;
        // Negative infinity lets the first tick pass its interval check and makes both punches
        // sample as zero.
        _lastTickAt = float.NegativeInfinity;
        _monthPunchAt = float.NegativeInfinity;
        _finalPunchAt = float.NegativeInfinity;
        _stopPlayed = false;
        _onComplete = onComplete;
        _onAlarm = onAlarm;
        _playing = true;
        Render(0f);
        if (RollEnd <= 0f) InvokeAlarm();
        if (playVersion != _playVersion || !_playing) return;

        if (TotalDuration <= 0f) Finish();
    }

    private void Awake() { TryInitialize(); }

    private void OnEnable()
    {
        GameLocalization.Changed += RefreshLanguage;
        RefreshLanguage();
    }

    private void RefreshLanguage()
    {
        if (!TryInitialize()) return;
        // The masks swap X positions only when they are distinct siblings. The original X values
        // captured at initialization let the day/month order follow the current locale.
        if (_dayMask != null && _monthMask != null && _dayMask != _monthMask
            && _dayMask.parent == _monthMask.parent)
        {
            bool monthFirst = LocalizedGameDate.MonthFirst;
            _dayMask.anchoredPosition = new Vector2(
                monthFirst ? _monthMaskX : _dayMaskX, _dayMask.anchoredPosition.y);
            _monthMask.anchoredPosition = new Vector2(
                monthFirst ? _dayMaskX : _monthMaskX, _monthMask.anchoredPosition.y);
        }
        if (_playing) Render(_elapsed);
    }

    private bool TryInitialize()
    {
        if (canvasGroup == null || clock == null || dayOld == null || dayNew == null
            || monthOld == null || monthNew == null || dayGroup == null || monthGroup == null)
            return false;
        // The reference null checks above still run on every call after initialization, so a
        // destroyed label makes callers stop.
        if (_initialized) return true;

        _dayGroupPosition = dayGroup.anchoredPosition;
        _monthGroupPosition = monthGroup.anchoredPosition;
        _dayOldPosition = dayOld.rectTransform.anchoredPosition;
        _dayNewPosition = dayNew.rectTransform.anchoredPosition;
        _monthOldPosition = monthOld.rectTransform.anchoredPosition;
        _monthNewPosition = monthNew.rectTransform.anchoredPosition;
        _dayMask = dayGroup.parent as RectTransform;
        _monthMask = monthGroup.parent as RectTransform;
        if (_dayMask != null) _dayMaskX = _dayMask.anchoredPosition.x;
        if (_monthMask != null) _monthMaskX = _monthMask.anchoredPosition.x;
        _rootScale = transform.localScale;
        _rootPosition = transform.localPosition;
        // Each step is the vertical distance from the old label to the new one. A zero step would
        // make the roll invisible, so initialization fails and _initialized stays false, which
        // makes later calls capture the positions again.
        _dayStep = _dayNewPosition.y - _dayOldPosition.y;
        _monthStep = _monthNewPosition.y - _monthOldPosition.y;
        if (Mathf.Approximately(_dayStep, 0f) || Mathf.Approximately(_monthStep, 0f))
            return false;

        _initialized = true;
        return true;
    }

    private float CurrentRollDuration => Duration(_calendarRollSeconds ?? rollDuration);

    /// <summary>
    /// In alarm mode the roll is cut short. For example, 2.2 s × 0.75 = 1.65 s.
    /// </summary>
    private float ActiveRollDuration =>
        CurrentRollDuration * (_alarmMode ? Mathf.Clamp(alarmStopProgress, 0.1f, 1f) : 1f);

    private float RollEnd => Duration(fadeInDuration) + Duration(initialHoldDuration) + ActiveRollDuration;

    /// <summary>
    /// Alarm plays hold for alarmHoldDuration instead of resultHoldDuration before fading out.
    /// </summary>
    private float TotalDuration => RollEnd + Duration(_alarmMode ? alarmHoldDuration : resultHoldDuration)
        + Duration(fadeOutDuration);

    private void Update()
    {
        if (!_playing) return;
        if (!TryInitialize())
        {
            Finish();
            return;
        }

        int playVersion = _playVersion;
        float previous = _elapsed;
        // Month rolls use unscaled time, so they keep running when timeScale is zero. Sleep plays
        // follow scaled time.
        _elapsed += _calendarRollSeconds.HasValue ? Time.unscaledDeltaTime : Time.deltaTime;
        // On the frame that crosses RollEnd while an alarm is pending, elapsed is clamped, so the
        // alarm fires with the display exactly at the stop point.
        if (_onAlarm != null && _elapsed >= RollEnd) _elapsed = RollEnd;
        if (_elapsed > previous) UpdateFeedback(previous, _elapsed);
        Render(_elapsed);
        if (_elapsed >= RollEnd) InvokeAlarm();
        if (playVersion != _playVersion || !_playing) return;

        if (_elapsed >= TotalDuration) Finish();
    }

    private void Render(float elapsed)
    {
        float fadeIn = Duration(fadeInDuration);
        float holdEnd = fadeIn + Duration(initialHoldDuration);
        float roll = CurrentRollDuration;
        float rollEnd = RollEnd;
        float total = rollEnd + Duration(_alarmMode ? alarmHoldDuration : resultHoldDuration);

        // Alpha rises during the fade-in, stays at 1, and drops to 0 over fadeOutDuration once the
        // hold after the roll has ended.
        if (fadeIn > 0f && elapsed < fadeIn) canvasGroup.alpha = Mathf.Clamp01(elapsed / fadeIn);
        else if (elapsed >= total) canvasGroup.alpha = fadeOutDuration > 0f
            ? 1f - Mathf.Clamp01((elapsed - total) / fadeOutDuration)
            : 0f;
        else canvasGroup.alpha = 1f;

        // Raw progress spans the full CurrentRollDuration even in alarm mode. GetRollProgress then
        // rescales it so the eased value reaches 1 at the alarm stop point.
        float rawProgress = roll > 0f ? Mathf.Clamp01((elapsed - holdEnd) / roll)
            : elapsed >= holdEnd ? 1f : 0f;
        bool arrived = elapsed >= rollEnd;
        float progress = arrived ? 1f : GetRollProgress(rawProgress);
        clock.text = FormatClock(arrived ? _to.MinuteOfDay
            : _from.MinuteOfDay + Mathf.RoundToInt(progress * _sleepMinutes));

        // Example: with 5 frames and progress 0.6, visibleDay is 2.4. Frames 2 and 3 are shown,
        // and the group slides 0.4 of a step.
        float visibleDay = progress * (_days.Count - 1);
        int current = Mathf.Min(Mathf.FloorToInt(visibleDay), _days.Count - 1);
        int next = Mathf.Min(current + 1, _days.Count - 1);
        dayOld.text = LocalizedGameDate.Day(_days[current].Day);
        dayNew.text = LocalizedGameDate.Day(_days[next].Day);
        dayGroup.anchoredPosition = _dayGroupPosition + Vector2.up * (-_dayStep * (visibleDay - current));
        RenderMonth(Mathf.Clamp(elapsed - holdEnd, 0f, ActiveRollDuration),
            elapsed >= holdEnd, arrived);
        RenderImpact(elapsed);
    }

    /// <summary>
    /// Each month turn lasts turnDuration, centred on its boundary time and kept inside the roll.
    /// Finished turns move the label pair forward, and the turn in progress eases between From and
    /// To.
    /// </summary>
    private void RenderMonth(float rollElapsed, bool started, bool arrived)
    {
        int from = _from.Month;
        int to = from + 1;
        float progress = 0f;
        // A turn lasts at least 0.3 s but never longer than the active roll.
        float turnDuration = Mathf.Min(ActiveRollDuration,
            Mathf.Max(0.3f, Duration(monthRollDuration)));
        foreach (var boundary in _monthBoundaries)
        {
            if (!started) break;
            float start = Mathf.Clamp(boundary.Time - turnDuration * 0.5f,
                0f, ActiveRollDuration - turnDuration);
            float end = start + turnDuration;
            if (rollElapsed < start) break;
            // When end <= start (a zero-length turn) the turn counts as complete, which also
            // avoids dividing by zero below.
            if (end <= start || rollElapsed >= end)
            {
                from = boundary.To;
                to = from + 1;
                progress = 0f;
            }
            else
            {
                from = boundary.From;
                to = boundary.To;
                progress = SmoothStep((rollElapsed - start) / (end - start));
            }
        }
        // Once the roll has arrived, the labels snap to the target month whatever the turn timing
        // says.
        if (arrived)
        {
            from = _to.Month;
            to = from + 1;
            progress = 0f;
        }
        monthOld.text = GetMonthName(from);
        monthNew.text = GetMonthName(to);
        monthGroup.anchoredPosition = _monthGroupPosition + Vector2.up * (-_monthStep * progress);
    }

    /// <summary>
    /// Called only when elapsed grew. It compares the previous and current times so each sound
    /// fires once, on the frame that crosses its moment.
    /// </summary>
    private void UpdateFeedback(float previous, float elapsed)
    {
        float holdEnd = Duration(fadeInDuration) + Duration(initialHoldDuration);
        float roll = CurrentRollDuration;
        float rollEnd = RollEnd;
        float rawProgress = roll > 0f ? Mathf.Clamp01((elapsed - holdEnd) / roll)
            : elapsed >= holdEnd ? 1f : 0f;
        int visibleDay = Mathf.Min(Mathf.FloorToInt(GetRollProgress(rawProgress) * (_days.Count - 1)),
            _days.Count - 1);
        bool dayChanged = visibleDay != _lastVisibleDay;
        _lastVisibleDay = visibleDay;

        // Once an alarm play is past the roll, all cues are marked used and the month punch is
        // cleared, so no stop sound or final punch plays in alarm mode.
        if (_alarmMode && elapsed >= rollEnd)
        {
            _nextMonthCue = _monthBoundaries.Count;
            _stopPlayed = true;
            _monthPunchAt = float.NegativeInfinity;
            return;
        }
        // A frame that jumps past the whole play consumes all cues silently.
        if (elapsed >= TotalDuration)
        {
            _nextMonthCue = _monthBoundaries.Count;
            _stopPlayed = elapsed >= rollEnd;
            return;
        }

        float monthPunch = float.NegativeInfinity;
        // Every boundary passed this frame is consumed. monthPunch keeps the time of the latest
        // one.
        while (_nextMonthCue < _monthBoundaries.Count
            && elapsed >= holdEnd + _monthBoundaries[_nextMonthCue].Time)
        {
            monthPunch = holdEnd + _monthBoundaries[_nextMonthCue].Time;
            _nextMonthCue++;
        }
        // The month sound needs that crossing inside this frame's interval and no older than the
        // punch duration (at least 0.1 s). In alarm mode it must also be more than 0.35 s before
        // the stop.
        bool monthPlayed = monthPunch > previous
            && elapsed - monthPunch <= Mathf.Max(0.1f, Duration(punchDuration))
            && (!_alarmMode || elapsed + 0.35f < rollEnd);
        if (monthPlayed)
        {
            _monthPunchAt = elapsed;
            transitionAudio?.PlayCharacterSound("SleepMonthTurn");
        }
        // The stop cue fires once, on the frame that first reaches RollEnd.
        bool stopped = !_stopPlayed && previous < rollEnd && elapsed >= rollEnd;
        if (stopped)
        {
            _stopPlayed = true;
            _finalPunchAt = elapsed;
            transitionAudio?.PlayCharacterSound("SleepCalendarStop");
        }
        else if (dayChanged && elapsed >= holdEnd && elapsed < rollEnd && !monthPlayed
            && (!_alarmMode || elapsed + 0.1f < rollEnd)
            && elapsed - _lastTickAt >= Mathf.Max(0.1f, tickInterval))
        {
            _lastTickAt = elapsed;
            transitionAudio?.PlayCharacterSound("SleepCalendarTick");
        }
    }

    private void RenderImpact(float elapsed)
    {
        // The two punches add. Width grows while height shrinks, and the root lifts 40 units per
        // unit of beat; for example, beat 0.04 gives x × 1.04, y × 0.96 and a lift of 1.6.
        float beat = SamplePunch(elapsed - _monthPunchAt, monthPunch)
            + SamplePunch(elapsed - _finalPunchAt, finalPunch);
        transform.localScale = new Vector3(
            _rootScale.x * (1f + beat), _rootScale.y * (1f - beat), _rootScale.z);
        transform.localPosition = _rootPosition + Vector3.up * (beat * 40f);
    }

    private float SamplePunch(float age, float strength)
    {
        float duration = Duration(punchDuration);
        if (duration <= 0f || age < 0f || age >= duration) return 0f;
        float t = age / duration;
        float fade = 1f - t;
        // sin(3πt) gives one and a half oscillations, damped by the square of the remaining time.
        return Mathf.Sin(t * Mathf.PI * 3f) * fade * fade * strength;
    }

    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshLanguage;
        Finish();
    }

    private void OnDestroy() { Finish(); }

    private void Finish()
    {
        // The _playing guard makes the callbacks run at most once per play. The fields are cleared
        // before the callbacks run, so a callback that starts another play leaves no stale
        // references behind.
        if (!_playing) return;
        _playing = false;
        Action completed = _onComplete;
        Action alarm = _onAlarm;
        _onComplete = null;
        _onAlarm = null;
        if (_initialized)
        {
            transform.localScale = _rootScale;
            transform.localPosition = _rootPosition;
            if (dayGroup != null) dayGroup.anchoredPosition = _dayGroupPosition;
            if (monthGroup != null) monthGroup.anchoredPosition = _monthGroupPosition;
            if (dayOld != null) dayOld.rectTransform.anchoredPosition = _dayOldPosition;
            if (dayNew != null) dayNew.rectTransform.anchoredPosition = _dayNewPosition;
            if (monthOld != null) monthOld.rectTransform.anchoredPosition = _monthOldPosition;
            if (monthNew != null) monthNew.rectTransform.anchoredPosition = _monthNewPosition;
            if (canvasGroup != null) canvasGroup.alpha = 0f;
        }
        // The object is hidden only when it is active itself, so it is not toggled again during
        // OnDisable.
        if (gameObject.activeSelf) gameObject.SetActive(false);
        CompleteCallbacks(alarm, completed);
    }

    private void InvokeAlarm()
    {
        // _onAlarm is cleared before the call, so the alarm fires once even when Update reaches
        // RollEnd on later frames.
        Action alarm = _onAlarm;
        _onAlarm = null;
        alarm?.Invoke();
    }

    private static void CompleteCallbacks(Action alarm, Action completed)
    {
        // The finally block makes the completion callback run even when the alarm callback throws.
        try
        {
            alarm?.Invoke();
        }
        finally
        {
            completed?.Invoke();
        }
    }

    public static List<DateState> BuildDayFrames(DateState from, DateState to)
    {
        // Frames start at from, go one per day, and end with to itself. The same date gives one
        // frame, and an earlier target gives just the two endpoints. Frames in between carry
        // minute 0.
        var frames = new List<DateState> { from };
        if (from.Month == to.Month && from.Day == to.Day) return frames;

        if (to.Month < from.Month || (to.Month == from.Month && to.Day < from.Day))
        {
            frames.Add(to);
            return frames;
        }

        int day = from.Day;
        int month = from.Month;
        while (month < to.Month || day < to.Day)
        {
            int days = DateTime.DaysInMonth(2001, NormalizeMonth(month));
            // A month is stretched when an endpoint's day is past its length, so the count still
            // walks through that day. Example: from (30, January) to (2, February) yields Jan 30,
            // Jan 31, Feb 1, Feb 2.
            if (month == from.Month) days = Math.Max(days, from.Day);
            if (month == to.Month) days = Math.Max(days, to.Day);
            if (day >= days)
            {
                day = 1;
                month++;
            }
            else day++;
            frames.Add(month == to.Month && day == to.Day
                ? to : new DateState(day, month, 0));
        }
        return frames;
    }

    public static string FormatClock(int totalMinutes)
    {
        // Wraps into a single day: 1500 becomes 01:00 and -30 becomes 23:30.
        int minute = ((totalMinutes % 1440) + 1440) % 1440;
        return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", minute / 60, minute % 60);
    }

    public static string GetMonthName(int absoluteMonth)
    {
        return LocalizedGameDate.Month(absoluteMonth, true);
    }

    /// <summary>
    /// Maps any integer onto 1..12, for example 14 → 2 and 0 → 12.
    /// </summary>
    private static int NormalizeMonth(int month) { return ((month - 1) % 12 + 12) % 12 + 1; }
    private static float Duration(float duration) { return Mathf.Max(0f, duration); }

    private static float SmoothStep(float value) { return value * value * (3f - 2f * value); }

    private float GetRollProgress(float value)
    {
        // Alarm plays ease in quadratically, reaching 1 when the raw value hits alarmStopProgress.
        if (_alarmMode)
        {
            float alarm = Mathf.Clamp01(value / Mathf.Clamp(alarmStopProgress, 0.1f, 1f));
            return alarm * alarm;
        }

        int steps = _days.Count - 1;
        float duration = CurrentRollDuration;
        // Short rolls of three steps or fewer use a plain smoothstep.
        if (steps <= 3 || duration <= 0f) return SmoothStep(value);

        // The final slowdown takes at least 30% of the roll, 0.65 s, or the share of the last
        // three days. Example: 10 steps over 2.2 s give 0.3, so fastEnd and breakStart are both
        // 0.7.
        float finalPause = Mathf.Max(0.3f, Mathf.Max(0.65f / duration, 3f / steps));
        // This happens, for example, when the roll is shorter than 0.65 s.
        if (finalPause >= 1f) return SmoothStep(value);
        float fastEnd = 1f - finalPause;
        float breakStart = 1f - 3f / steps;
        // The last three days decelerate with a cubic that starts at breakStart and ends exactly
        // at 1.
        if (value >= fastEnd)
        {
            float pause = 1f - (value - fastEnd) / finalPause;
            return 1f - (1f - breakStart) * pause * pause * pause;
        }

        float fast = value / fastEnd;
        // The second cubic term makes the fast phase end at breakStart with the same slope the
        // pause begins with, so the roll's speed does not jump.
        float slowAmplitude = 3f * (1f - breakStart) / finalPause * fastEnd;
        return (-2f * fast * fast * fast + 3f * fast * fast) * breakStart
            + (fast * fast * fast - fast * fast) * slowAmplitude;
    }

    /// <summary>Maps logical day progress back to normalized roll time for month-cue timing.</summary>
    private float InverseRollProgress(float value)
    {
        if (value <= 0f) return 0f;
        if (value >= 1f) return 1f;
        float low = 0f, high = 1f;
        // Sixteen halvings bring the bracket to about 1/65536, relying on GetRollProgress not
        // decreasing.
        for (int i = 0; i < 16; i++)
        {
            float middle = (low + high) * 0.5f;
            if (GetRollProgress(middle) < value) low = middle;
            else high = middle;
        }
        return (low + high) * 0.5f;
    }
}
