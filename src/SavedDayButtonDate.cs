using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using TMPro;

// Shows the saved day's in-game date after the caption of the corner buttons
// (Continue / Load). The caption follows the button's own localized text, and
// the date is refreshed when the save or the language changes. Without a saved
// date the button shows only its caption.
[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public sealed class SavedDayButtonDate : MonoBehaviour
{
    TMP_Text _title;
    LocalizeStringEvent _localize;
    string _caption;
    bool _earliest;

    // Wires a Continue / Load button: lets a narrow label shrink its font further
    // so the caption and date fit, and keeps the date fresh.
    public static void Attach(Button button, bool earliest = false)
    {
        if (!button) return;
        if (!button.TryGetComponent(out SavedDayButtonDate dateButton))
            dateButton = button.gameObject.AddComponent<SavedDayButtonDate>();
        // Attach can run before OnEnable, so Initialize must tolerate a second call; the flag is
        // set first so the first Refresh reads the right date.
        dateButton._earliest = earliest;
        dateButton.Initialize();
        dateButton.Refresh();
    }

    void OnEnable()
    {
        Initialize();
        MorningSave.Changed += Refresh;
        GameLocalization.Changed += Refresh;
        Refresh();
    }

    void OnDisable()
    {
        MorningSave.Changed -= Refresh;
        GameLocalization.Changed -= Refresh;
    }

    void OnDestroy()
    {
        if (_localize != null) _localize.OnUpdateString.RemoveListener(SetCaption);
    }

    void Initialize()
    {
        // Runs once per component; later calls keep the first caption and the single listener.
        if (_title != null) return;
        _title = GetComponentInChildren<TMP_Text>(true);
        if (_title == null) return;

        // The label's current text becomes the caption before the date is ever appended, so
        // Refresh never stacks dates.
        _caption = _title.text;
        _localize = _title.GetComponent<LocalizeStringEvent>();
        if (_localize != null) _localize.OnUpdateString.AddListener(SetCaption);

        _title.richText = true;
        _title.enableAutoSizing = true;
        _title.textWrappingMode = TextWrappingModes.NoWrap;
        // Labels narrower than 300 may shrink to 65% of the max size, e.g. max 40 allows a minimum
        // of 26.
        if (_title.rectTransform.rect.width < 300f)
            _title.fontSizeMin = Mathf.Min(_title.fontSizeMin, _title.fontSizeMax * 0.65f);
    }

    void SetCaption(string caption)
    {
        _caption = caption;
        Refresh();
    }

    void Refresh()
    {
        if (_title == null) return;
        string date = _earliest ? MorningSave.EarliestDayDate : MorningSave.CurrentDayDate;
        // The date is drawn at 45% size in grey; an empty or null date leaves just the caption.
        _title.text = string.IsNullOrEmpty(date) ? _caption : $"{_caption} <size=45%><color=#A6A6A6>{date}</color></size>";
    }
}
