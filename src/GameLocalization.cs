using System;
using System.Globalization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

/// <summary>
/// The game's texts from the UI string table of the selected locale. A key missing from the table
/// shows as the key itself.
/// </summary>
public static class GameLocalization
{
    private const string Table = "UI";

    /// <summary>
    /// Raised when the language changes, so shown texts can be read again.
    /// </summary>
    public static event Action Changed;

    static GameLocalization()
    {
        LocalizationSettings.SelectedLocaleChanged += _ => Changed?.Invoke();
    }

    private static IFormatProvider Formatter =>
        LocalizationSettings.SelectedLocale?.Formatter ?? CultureInfo.InvariantCulture;

    public static string Text(string key, params object[] args)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        string value = LocalizationSettings.StringDatabase.GetTable((TableReference)Table)?.GetValue(key);
        if (value == null) return key;
        return args != null && args.Length > 0 ? string.Format(Formatter, value, args) : value;
    }

    /// <summary>
    /// A report score with its sign and at most one decimal: 2.5 gives "+2.5", -3 gives "-3".
    /// </summary>
    public static string FormatScore(float value) => value.ToString("+0.#;-0.#;0", Formatter);
}
