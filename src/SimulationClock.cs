/// <summary>
/// Fixed lengths of the game's clock.
/// </summary>
public static class SimulationClock
{
    public const int MinutesPerDay = 24 * 60;
}
