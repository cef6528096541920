/*
 * Renders one daily plan task as a row with a label, an optional icon and a checkmark. The label
 * is localized from the task's key, or falls back to its raw title when the key is empty. Display
 * colors the label, may strike it through and toggles the checkmark. It plays a punch only when
 * animation is requested and the task has just become completed. The task is kept so a language
 * change can re-render the title while the row is enabled.
 */
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DailyPlanRowUI : MonoBehaviour
{
    [SerializeField] private TMP_Text label;
    [SerializeField] private Image icon;
    [SerializeField] private GameObject checkmark;
    [SerializeField] private Color pendingColor = Color.black;
    [SerializeField] private Color completedColor = new Color(0.35f, 0.4f, 0.3f);
    [SerializeField] private bool strikeThroughCompleted = false;
    private Tween _punch;
    private Vector3 _checkScale;
    private FontStyles _baseFontStyle;
    private bool _initialized, _completed;
    private DailyPlanProgress _task;

    private void Awake() { InitializeVisuals(); }
    /// <summary>
    /// Refreshing here picks up any language change made while the row was disabled.
    /// </summary>
    private void OnEnable() { GameLocalization.Changed += RefreshLocalizedTitle; RefreshLocalizedTitle(); }
    private void RefreshLocalizedTitle()
    {
        if (label == null || _task == null) return;
        label.text = string.IsNullOrEmpty(_task.LocalizationKey) ? _task.Title : GameLocalization.Text(_task.LocalizationKey, System.Array.Empty<object>());
    }

    private void InitializeVisuals()
    {
        if (_initialized) return;
        _initialized = true;
        // Rest scale of the checkmark, restored before each punch and on disable so an interrupted
        // punch never leaves it enlarged.
        if (checkmark != null) _checkScale = checkmark.transform.localScale;
        if (label != null) _baseFontStyle = label.fontStyle;
    }

    public void Display(DailyPlanProgress task, bool animate)
    {
        InitializeVisuals(); _task = task; RefreshLocalizedTitle();
        if (label != null)
        {
            label.color = task.Completed ? completedColor : pendingColor;
            label.fontStyle = strikeThroughCompleted && task.Completed ? _baseFontStyle | FontStyles.Strikethrough : _baseFontStyle;
        }
        // The icon object is hidden when the task has no sprite.
        if (icon != null) { icon.sprite = task.Icon; icon.gameObject.SetActive(task.Icon != null); }
        if (checkmark != null)
        {
            if (_punch.isAlive) _punch.Stop();
            checkmark.transform.localScale = _checkScale; checkmark.SetActive(task.Completed);
            // _completed still holds the previous state here, so a task already done at its last
            // Display does not punch again; unscaled time lets the punch play while paused.
            if (animate && task.Completed && !_completed) _punch = Tween.PunchScale(checkmark.transform, _checkScale * 0.25f, 0.3f, 2f, useUnscaledTime: true);
        }
        _completed = task.Completed;
    }

    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshLocalizedTitle;
        if (_punch.isAlive) _punch.Stop();
        if (_initialized && checkmark != null) checkmark.transform.localScale = _checkScale;
    }
}
