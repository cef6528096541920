/*
 * Shows the selected locale's name in a localized label and steps through the available locales, a
 * click or Right moving forward one and Left moving back one, wrapping at both ends. The label is
 * refreshed on enable and on every locale change while enabled, so a change made elsewhere also
 * shows here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

/// <summary>
/// The language row of the settings page: its label names the selected language; a click or
/// Right picks the next available language, Left the previous one.
/// </summary>
public sealed class LanguageSelector : Button
{
    [SerializeField] private TMP_Text label;

    protected override void Awake()
    {
        onClick.AddListener(() => Cycle(1));
    }

    protected override void OnEnable()
    {
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
        RefreshText();
    }

    protected override void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    private void OnLocaleChanged(UnityEngine.Localization.Locale locale) => RefreshText();

    private void RefreshText()
    {
        // Falls back to the first text found among the children, inactive ones included.
        if (label == null) label = GetComponentInChildren<TMP_Text>(true);
        var locale = LocalizationSettings.SelectedLocale;
        // With no selected locale the name argument is an empty string.
        if (label != null) label.text = GameLocalization.Text("settings.language", locale != null ? locale.LocaleName : "");
    }

    private void Cycle(int direction)
    {
        var locales = LocalizationSettings.AvailableLocales.Locales;
        if (locales.Count == 0 || !IsActive() || !IsInteractable()) return;
        // IndexOf gives -1 when the selected locale is not in the list; clamping to 0 makes the
        // next step land on index 1.
        int index = Mathf.Max(0, locales.IndexOf(LocalizationSettings.SelectedLocale));
        // Adding Count keeps the sum non-negative: with 3 locales at index 0, Left gives (0 - 1 +
        // 3) % 3 = 2, the last one.
        LocalizationSettings.SelectedLocale = locales[(index + direction + locales.Count) % locales.Count];
    }

    public override void OnMove(AxisEventData eventData)
    {
        if (IsActive() && IsInteractable() && (eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Right))
        {
            Cycle(eventData.moveDir == MoveDirection.Left ? -1 : 1);
            // Using the event keeps the navigation from moving selection off this row; Up and Down
            // fall through to the base handling.
            eventData.Use();
            return;
        }
        base.OnMove(eventData);
    }
}
