/*
 * Fills the current time, usual bedtime and sleep chance labels plus an input hint for the
 * minigame Use1 action, rebuilding text when the language, active device or bindings change. One
 * Refresh overload takes a finished chance; the other takes a base chance and statuses, builds a
 * SleepChancePlan and, while the presentation is visible, hands it to a SleepChanceFeedback
 * created on first need, which writes each displayed chance back through SetDisplayedChance.
 * SetPresentationVisible starts or stops that animation, and when it is hidden the label shows the
 * plan's final chance. The chance label is rewritten only when its rounded percent changes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;

/// <summary>
/// Shows the infos about the sleeping time, sleep chance and input hint.
/// </summary>
public class SleepInfoUI : MonoBehaviour
{
    #region Variables
    
    /// <summary>
    /// Current time display.
    /// </summary>
    [SerializeField]
    private TMP_Text currentTimeText;

    /// <summary>
    /// Habitual Sleep time display.
    /// </summary>
    [SerializeField]
    private TMP_Text habitualSleepTimeText;

    /// <summary>
    /// Sleep chance percent display.
    /// </summary>
    [SerializeField]
    private TMP_Text sleepChanceText;

    [Header("Input Hint")]
    [SerializeField]
    private TMP_Text tapText;

    [SerializeField]
    private TMP_SpriteAsset inputSprites;

    [Header("Chance calculation feedback")]
    [Tooltip("Optional. If empty, reuse the wheel assigned to UIManager.")]
    [SerializeField]
    private MiniWheelOfHappy wheelFeedbackSource;

    /// <summary>
    /// Reused buffer filled by InputManager.GetHintControls on every hint refresh.
    /// </summary>
    private readonly List<InputControl> _hintControls = new List<InputControl>();

    [Header("Labels")]
    [SerializeField]
    private string currentTimePrefix = "Now: ";

    [SerializeField]
    private string habitualSleepTimePrefix = "Usual bedtime: ";

    [SerializeField]
    private string sleepChancePrefix = "Sleep chance: ";

    [SerializeField]
    private SleepChanceFeedback.Settings chanceFeedback = new SleepChanceFeedback.Settings();

    /// <summary>
    /// Cached inputs let both Refresh overloads skip redundant work; until the first Refresh sets
    /// _hasSleepInfo, the time and chance labels are left as they are.
    /// </summary>
    private int _currentMinuteOfDay;
    private int _habitualMinuteOfDay;
    private float _sleepChance;
    private bool _hasSleepInfo;
    private bool _presentationVisible;
    /// <summary>
    /// int.MinValue never matches a computed percent, which ranges from -1 to 100, so the next
    /// label update always writes.
    /// </summary>
    private int _lastPercent = int.MinValue;
    private SleepChancePlan _plan;
    /// <summary>
    /// Disposed in OnDestroy, which also destroys the row it built.
    /// </summary>
    private SleepChanceFeedback _feedback;
    #endregion

    private void OnEnable()
    {
        InputManager.ActiveDeviceChanged += RefreshInputHint;
        GameLocalization.Changed += RefreshLocalizedText;
        InputSystem.onActionChange += OnActionChange;
        // Updates the hint even before any sleep data arrives.
        RefreshLocalizedText();
    }

    private void OnDisable()
    {
        InputManager.ActiveDeviceChanged -= RefreshInputHint;
        GameLocalization.Changed -= RefreshLocalizedText;
        InputSystem.onActionChange -= OnActionChange;
        // Stops any running feedback and snaps the label to the plan's final chance.
        SetPresentationVisible(false);
    }

    private void OnDestroy()
    {
        _feedback?.Dispose();
    }

    private void OnActionChange(object changedObject, InputActionChange change)
    {
        if (change != InputActionChange.BoundControlsChanged) return;
        var action = InputManager.Controls.MiniGames.Use1;
        // Binding changes may be reported for the action, its map or the whole asset, so all three
        // count.
        if (changedObject == action || changedObject == action.actionMap || changedObject == action.actionMap.asset)
            RefreshInputHint();
    }

    private void RefreshInputHint()
    {
        if (tapText == null) return;
        tapText.richText = true;
        tapText.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);

        var action = InputManager.Controls.MiniGames.Use1;
        InputManager.GetHintControls(action, _hintControls);
        string fallback = InputManager.GetButtonLabel(action);

        // Draw the sprite matching the bound control when the sprite asset has
        // one for it; otherwise keep the readable button label.
        if (_hintControls.Count > 0 && tapText.spriteAsset != null)
        {
            InputControl control = _hintControls[0];
            // Only the first hint control is used, and its sprite is looked up by prefix plus
            // control name, such as keyboard_ followed by the key's name.
            var prefix = control.device is Keyboard ? "keyboard_" : "gamepad_";
            int spriteIndex = tapText.spriteAsset.GetSpriteIndexFromName(prefix + control.name);
            if (spriteIndex >= 0) fallback = $"<sprite index={spriteIndex}>";
        }

        tapText.text = GameLocalization.Text("hint.tap_button", fallback);
    }
    
    /// <summary>
    /// Refreshes the UI infos.
    /// </summary>
    /// <param name="currentMinuteOfDay">Current minute of day.</param>
    /// <param name="habitualMinuteOfDay">Habitual minute of day.</param>
    /// <param name="sleepChance">Chance of sleep.</param>
    public void Refresh(int currentMinuteOfDay, int habitualMinuteOfDay, float sleepChance)
    {
        // Exact float comparison: any change in the chance, however small, rebuilds the text.
        if (_hasSleepInfo &&
            _currentMinuteOfDay == currentMinuteOfDay &&
            _habitualMinuteOfDay == habitualMinuteOfDay &&
            _sleepChance == sleepChance) return;
        _currentMinuteOfDay = currentMinuteOfDay;
        _habitualMinuteOfDay = habitualMinuteOfDay;
        _sleepChance = sleepChance;
        _hasSleepInfo = true;
        RefreshLocalizedText();
    }

    /// <summary>
    /// Receives the already composed sleep chance while leaving its evaluation
    /// to the system that owns wheel synchronization and active statuses.
    /// </summary>
    public void Refresh(int currentMinuteOfDay, int habitualMinuteOfDay, float baseChance, StatusEffectState statuses)
    {
        // New statuses restart the whole animation, while a base-chance change with the same
        // statuses keeps the running timeline and only retargets it.
        bool restartFeedback = _plan == null || !_plan.MatchesStatuses(statuses);
        // When restartFeedback is false, _plan is known to be non-null, so reading BaseChance here
        // is sound.
        bool changedInput = restartFeedback || _plan.BaseChance != baseChance;
        if (changedInput) _plan = new SleepChancePlan(baseChance, statuses);
        if (changedInput && _presentationVisible && sleepChanceText != null)
        {
            EnsureFeedback();
            if (restartFeedback) _feedback.Play(_plan);
            else _feedback.UpdatePlan(_plan);
        }
        else if (!_presentationVisible)
        {
            // While hidden, the final chance is only stored; the label picks it up on its next
            // text rebuild.
            _sleepChance = _plan.Chance;
        }

        // Only the times are compared here; the chance is handled above by the plan.
        if (!_hasSleepInfo || _currentMinuteOfDay != currentMinuteOfDay ||
            _habitualMinuteOfDay != habitualMinuteOfDay)
        {
            _currentMinuteOfDay = currentMinuteOfDay;
            _habitualMinuteOfDay = habitualMinuteOfDay;
            _hasSleepInfo = true;
            RefreshLocalizedText();
        }
    }

    /// <summary>
    /// Plays at the moment the eye overlay has fully covered the screen, then
    /// stops cleanly when that overlay starts revealing the next scene.
    /// </summary>
    public void SetPresentationVisible(bool visible)
    {
        // A repeated call with the same value is ignored, so a running animation is not restarted.
        if (_presentationVisible == visible) return;
        _presentationVisible = visible;
        if (visible && _plan != null && sleepChanceText != null)
        {
            EnsureFeedback();
            _feedback.Play(_plan);
        }
        else
        {
            _feedback?.Stop();
            if (_plan != null) SetDisplayedChance(_plan.Chance);
        }
    }

    private void EnsureFeedback()
    {
        if (_feedback != null) return;
        // Searched for at most once, and the result is stored in the serialized field; without a
        // source the feedback runs without particles or sound.
        if (wheelFeedbackSource == null)
        {
            UIManager manager = Object.FindAnyObjectByType<UIManager>();
            if (manager != null) wheelFeedbackSource = manager.StatusFeedbackTemplate;
        }
        _feedback = new SleepChanceFeedback(
            sleepChanceText, wheelFeedbackSource, chanceFeedback, SetDisplayedChance);
    }

    private void SetDisplayedChance(float chance)
    {
        _sleepChance = chance;
        UpdateChanceLabel();
    }

    private void RefreshLocalizedText()
    {
        RefreshInputHint();
        _feedback?.RefreshFont();
        // The hint and feedback font are refreshed first, so a language change updates them even
        // before sleep data exists.
        if (!_hasSleepInfo) return;
        if (currentTimeText != null)
            currentTimeText.text = FormatLabel("gameplay.sleep.now", currentTimePrefix, "Now: ", FormatTime(_currentMinuteOfDay));
        if (habitualSleepTimeText != null)
            habitualSleepTimeText.text = FormatLabel("gameplay.sleep.usual", habitualSleepTimePrefix, "Usual bedtime: ", FormatTime(_habitualMinuteOfDay));
        _lastPercent = int.MinValue; // language change → rebuild
        UpdateChanceLabel();
    }

    private void UpdateChanceLabel()
    {
        if (sleepChanceText != null)
        {
            // Worked values: 1.0 gives 100, 0.999 gives 99, 0.5 gives 50, 0.004 gives -1 and shows
            // "<1%", and 0 or less gives 0.
            float displayedChance = Mathf.Clamp01(_sleepChance);
            // Only a certain night shows 100; anything short of it caps at 99,
            // and a non-zero chance below 1% shows as "<1%" rather than 0.
            int percent = displayedChance >= 1f
                ? 100
                : displayedChance <= 0f
                    ? 0
                    : displayedChance < 0.01f
                        ? -1
                        : Mathf.Min(99, Mathf.FloorToInt(displayedChance * 100f));

            // The feedback calls this on every tween frame, so an unchanged percent skips
            // reformatting.
            if (percent == _lastPercent) return;
            _lastPercent = percent;

            string value = percent < 0 ? "<1%" : $"{percent}%";
            sleepChanceText.text = FormatLabel("gameplay.sleep.chance", sleepChancePrefix, "Sleep chance: ", value);
        }
    }

    // A customized prefix keeps the existing designer-facing override behaviour.
    private static string FormatLabel(string key, string prefix, string defaultPrefix, string value)
    {
        // With the default prefix, the localized string for the key receives the value; a changed
        // prefix is simply joined to the value without localization.
        return prefix == defaultPrefix ? GameLocalization.Text(key, value) : prefix + value;
    }

    private static string FormatTime(int minuteOfDay)
    {
        // Wraps any minute, including negative ones, into 0–1439: -30 becomes 1410 and shows
        // "23:30", and 1500 becomes 60 and shows "01:00".
        int normalized = ((minuteOfDay % 1440) + 1440) % 1440;
        return $"{normalized / 60:D2}:{normalized % 60:D2}";
    }
}
