/// <summary>
/// Immutable result of one spin. It derives the payout as stake × multiplier and the net change as
/// payout − stake: a stake of 10 at 1.5 gives 15 and +5.
/// </summary>
public readonly struct CasinoSpinResult
{
    public int SymbolIndex { get; }
    public double PayoutMultiplier { get; }
    public double Payout { get; }
    public double NetChange { get; }
    public bool UsedCorrection { get; }

    internal CasinoSpinResult(
        int symbolIndex,
        double multiplier,
        double stake,
        bool correction)
    {
        SymbolIndex = symbolIndex;
        PayoutMultiplier = multiplier;
        Payout = stake * multiplier;
        NetChange = Payout - stake;
        UsedCorrection = correction;
    }
}
