/*
 * Formats in-game dates through localized text. It turns a running month count into a calendar
 * month and reads the localized date pattern to decide the order of day and month.
 */
using System;
using System.Globalization;
public static class LocalizedGameDate
{
    public static string Month(int absoluteMonth, bool inDate = false)
    {
        // Maps any absolute month, including zero or negative ones, into 1..12. Month 13 gives 1
        // and month 0 gives 12, because the second modulo keeps the remainder positive.
        int month = ((absoluteMonth - 1) % 12 + 12) % 12 + 1;
        return GameLocalization.Text((inDate ? "gameplay.date.month." : "gameplay.month.") + month.ToString("00", CultureInfo.InvariantCulture));
    }
    public static string Date(int day, int absoluteMonth) => GameLocalization.Text("gameplay.date", day, Month(absoluteMonth, true));
    public static string ShortDate(int day, int absoluteMonth)
    {
        int month = ((absoluteMonth - 1) % 12 + 12) % 12 + 1;
        return MonthFirst ? string.Format(CultureInfo.InvariantCulture, "{0:00}/{1:00}", month, day) : string.Format(CultureInfo.InvariantCulture, "{0:00}.{1:00}", day, month);
    }
    /// <summary>
    /// Fills the date pattern with an empty month, then trims the leftover spacing so only the day
    /// part remains.
    /// </summary>
    public static string Day(int day) => GameLocalization.Text("gameplay.date", day, string.Empty).Trim();
    public static bool MonthFirst
    {
        get
        {
            // Fills the pattern with marker strings so their positions show whether the month
            // comes first. If either marker is missing, day-first is assumed.
            string pattern = GameLocalization.Text("gameplay.date", "[day]", "[month]");
            int day = pattern.IndexOf("[day]", StringComparison.Ordinal);
            int month = pattern.IndexOf("[month]", StringComparison.Ordinal);
            return month >= 0 && day >= 0 && month < day;
        }
    }
}
