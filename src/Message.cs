/*
 * Displays one chat line in a TMP text and re-renders it when the language changes. System lines
 * matched against fixed English strings, or shaped like "+N coins" or "-N coins", are swapped for
 * localized text. Anything else is shown as given.
 */
using UnityEngine;
using TMPro;

public class Message : MonoBehaviour
{
    public string message;
    [SerializeField] private TMP_Text tmp;
    private bool _isSystem;

    private void Awake()
    {
        ResolveText();
    }

    private void OnEnable()
    {
        GameLocalization.Changed += RefreshText;
        RefreshText();
    }

    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshText;
    }

    public void SetMessage(string text, bool isSystem = false)
    {
        message = text;
        _isSystem = isSystem;
        RefreshText();
    }

    private void RefreshText()
    {
        ResolveText();
        if (tmp != null) tmp.SetText(_isSystem ? LocalizeSystemText(message) : message);
    }

    private static string LocalizeSystemText(string text)
    {
        switch (text)
        {
            case "You have been blocked.":
            case "You has been blocked":
                return GameLocalization.Text("messenger.blocked");
            case "Not enough coins.":
                return GameLocalization.Text("messenger.not_enough_coins");
            case "New app: <u>Casino</u>":
                return GameLocalization.Text("messenger.unlocked_casino");
            case "New app: <u>DarkCat</u>":
                return GameLocalization.Text("messenger.unlocked_darkshop");
        }
        // "+50 coins" gives Substring(1, 9 − 6 − 1), which is "50", localized as coins received
        // with 50. Unparsable amounts fall through unchanged.
        if (!string.IsNullOrEmpty(text) && text.EndsWith(" coins", System.StringComparison.Ordinal) && (text[0] == '+' || text[0] == '-'))
        {
            if (int.TryParse(text.Substring(1, text.Length - " coins".Length - 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int amount))
                return GameLocalization.Text(text[0] == '+' ? "messenger.coins_received" : "messenger.coins_paid", amount);
        }
        return text;
    }

    private void ResolveText()
    {
        // Searches inactive children too, since SetMessage can run before Awake.
        if (tmp == null) tmp = GetComponentInChildren<TMP_Text>(true);
    }
}
