/// <summary>
/// Owns the night-scoped anger for one continuous noisy period. Entering warns once; continuing during
/// that same night sends a visitor. The source rearms after a visit once the cooldown has passed.
/// </summary>
public sealed class NightNoiseState
{
    public bool Warned { get; private set; }
    public int Visits { get; private set; }
    public long NextAllowedMinute { get; private set; }
    long _night = long.MinValue;

    /// <summary>
    /// Returns whether the minute falls in the night window, and resets outside it or when a new
    /// night begins. When the start hour is later than the end hour the window wraps: 22 to 6
    /// covers 1320 to 1439 and 0 to 359. The clock is normalized, so negative minutes work too.
    /// </summary>
    public bool Synchronize(long minute, int startHour, int endHour)
    {
        int clock = (int)(((minute % 1440L) + 1440L) % 1440L);
        int begin = startHour * 60;
        int end = endHour * 60;
        bool night = begin > end
            ? clock >= begin || clock < end
            : clock >= begin && clock < end;
        if (!night)
        {
            Reset();
            return false;
        }

        // Counts nights from the window opening, so 1:00 after midnight belongs to the night that
        // began the evening before: with a begin of 1320, minutes 1400 and 1500 both give night 0.
        long nightNumber = (long)System.Math.Floor((minute - begin) / 1440d);
        if (_night != nightNumber)
        {
            Reset();
            _night = nightNumber;
        }
        return true;
    }

    /// <summary>
    /// Observe itself never counts a visit, so it keeps returning Visit until VisitStarted records
    /// one.
    /// </summary>
    public Reaction Observe(long minute, int startHour, int endHour, int maximumVisits)
    {
        if (!Synchronize(minute, startHour, endHour) || Visits >= maximumVisits
            || minute < NextAllowedMinute)
            return Reaction.None;
        if (Warned)
            return Reaction.Visit;
        Warned = true;
        return Reaction.Warning;
    }

    public void VisitStarted()
    {
        Visits++;
        Warned = false;
    }

    public void VisitEnded(long minute, int cooldownMinutes)
    {
        Warned = false;
        // A negative cooldown counts as zero.
        NextAllowedMinute = minute + System.Math.Max(0, cooldownMinutes);
    }

    public void Reset()
    {
        _night = long.MinValue;
        Warned = false;
        Visits = 0;
        NextAllowedMinute = 0L;
    }

    public enum Reaction { None, Warning, Visit }
}
