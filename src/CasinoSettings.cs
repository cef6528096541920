/*
 * Serializable rule data for the casino: each outcome pairs a symbol index with a payout
 * multiplier and a weight. The rule set holds the ratio and chance parameters, a loss weight, and
 * a default table of six outcomes. Only data and defaults are held here.
 */
using System;

[Serializable]
public sealed class CasinoOutcomeSettings
{
    public int symbolIndex;
    public float payoutMultiplier = 1f;
    /// <summary>
    /// The six default outcome weights sum to 40, and lossWeight defaults to 60.
    /// </summary>
    public float weight = 1f;

    /// <summary>
    /// The parameterless form keeps the field defaults: a multiplier of 1 and a weight of 1.
    /// </summary>
    public CasinoOutcomeSettings()
    {
    }

    public CasinoOutcomeSettings(int symbolIndex, float payoutMultiplier, float weight)
    {
        this.symbolIndex = symbolIndex;
        this.payoutMultiplier = payoutMultiplier;
        this.weight = weight;
    }
}

[Serializable]
public sealed class CasinoRulesSettings
{
    public float balanceCorridor = 0.1f;
    public float materialStakeFraction = 0.5f;
    public float materialCorrectionChance = 0.95f;
    public float lossWeight = 60f;
    public float aheadReturnRatio = 0.7f;
    public float farAheadReturnRatio = 0.25f;
    public float behindReturnRatio = 1.3f;

    public CasinoOutcomeSettings[] outcomes =
    {
        new CasinoOutcomeSettings(0, 1.25f, 22f),
        new CasinoOutcomeSettings(1, 1.50f, 12f),
        new CasinoOutcomeSettings(2, 2.00f, 3f),
        new CasinoOutcomeSettings(3, 3.00f, 2f),
        new CasinoOutcomeSettings(4, 5.00f, 0.9f),
        new CasinoOutcomeSettings(5, 10f, 0.1f)
    };
}
