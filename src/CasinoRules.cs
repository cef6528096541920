using System;

/// <summary>
/// The casino's draw. The player's net result since the first spin is held near the reference
/// balance: inside the corridor (balanceCorridor of the reference balance, at least 1 coin) the
/// outcome weights are used as they are; ahead of it wins are scaled by aheadReturnRatio, far
/// ahead (past twice the corridor) by farAheadReturnRatio, behind it by behindReturnRatio. A
/// material stake (at least materialStakeFraction of the corridor) outside the corridor is
/// corrected with materialCorrectionChance: a loss when ahead, a win when behind.
/// SymbolIndex -1 is a loss.
/// </summary>
public static class CasinoRules
{
    public static CasinoSpinResult Roll(CasinoRulesSettings settings, float referenceBalance,
        float netResult, float stake, Random random, int symbolCount)
    {
        double corridor = Math.Max(1d, Math.Abs((double)referenceBalance) * Math.Max(0f, settings.balanceCorridor));
        bool ahead = netResult > corridor;
        bool farAhead = netResult > corridor * 2d;
        bool behind = netResult < -corridor;
        double ratio = farAhead ? settings.farAheadReturnRatio : ahead ? settings.aheadReturnRatio
            : behind ? settings.behindReturnRatio : 1d;
        ratio = Math.Max(0d, ratio);

        bool material = stake >= settings.materialStakeFraction * corridor;
        if (material && (ahead || behind) && random.NextDouble() < settings.materialCorrectionChance)
        {
            if (ahead) return new CasinoSpinResult(-1, 0d, stake, true);
            CasinoOutcomeSettings win = Draw(settings, random, symbolCount, 0d, 1d);
            if (win != null) return new CasinoSpinResult(win.symbolIndex, win.payoutMultiplier, stake, true);
        }

        CasinoOutcomeSettings outcome = Draw(settings, random, symbolCount, Math.Max(0f, settings.lossWeight), ratio);
        return outcome == null
            ? new CasinoSpinResult(-1, 0d, stake, false)
            : new CasinoSpinResult(outcome.symbolIndex, outcome.payoutMultiplier, stake, false);
    }

    /// <summary>
    /// A weighted draw over the outcomes the reels can show, with the loss as one more weight;
    /// null is the loss (or no outcome at all).
    /// </summary>
    private static CasinoOutcomeSettings Draw(CasinoRulesSettings settings, Random random,
        int symbolCount, double lossWeight, double winScale)
    {
        double total = lossWeight;
        foreach (CasinoOutcomeSettings o in settings.outcomes)
            if (Valid(o, symbolCount)) total += o.weight * winScale;
        if (total <= 0d) return null;
        double roll = random.NextDouble() * total;
        foreach (CasinoOutcomeSettings o in settings.outcomes)
        {
            if (!Valid(o, symbolCount)) continue;
            roll -= o.weight * winScale;
            if (roll < 0d) return o;
        }
        return null;
    }

    private static bool Valid(CasinoOutcomeSettings o, int symbolCount) =>
        o != null && o.symbolIndex >= 0 && o.symbolIndex < symbolCount && o.weight > 0f
        && !float.IsNaN(o.payoutMultiplier) && o.payoutMultiplier >= 0f;
}
