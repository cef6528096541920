/*
 * Builds a sleep chance from a base chance and active statuses, together with ordered Steps for
 * feedback. Statuses with SleepChanceMultiplier modifiers multiply a running factor in active
 * order; each Step stores its own multiplier and the cumulative chance. The first guaranteedSleep
 * status is held back and added as a final step with chance 1. Chance itself comes from Calculate,
 * which uses StatusEffectState's own multiplier and guarantee query rather than the steps.
 * MatchesStatuses re-walks the statuses the same way to tell whether a built plan still applies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Immutable chronology for the sleep button/success feedback. It preserves the
/// active-status order, applies each multiplier cumulatively,
/// and keeps a guaranteed-sleep effect after preceding multipliers.
/// </summary>
public sealed class SleepChancePlan
{
    public sealed class Step
    {
        public StatusEffectDefinition Definition { get; }
        public Sprite Icon { get; }
        public double Multiplier { get; }
        public float Chance { get; }
        public bool GuaranteesSleep { get; }

        /// <summary>
        /// Guarantees and multipliers above 1 read as positive, and anything below 1 as negative; a
        /// multiplier of exactly 1 never produces a step.
        /// </summary>
        public int FeedbackDirection => GuaranteesSleep || Multiplier > 1d ? 1 : -1;

        internal Step(StatusEffectDefinition definition, double multiplier, float chance, bool guaranteesSleep = false)
        {
            Definition = definition;
            Icon = definition.icon;
            Multiplier = multiplier;
            Chance = chance;
            GuaranteesSleep = guaranteesSleep;
        }
    }

    public float BaseChance { get; }
    public float Chance { get; }
    public IReadOnlyList<Step> Steps { get; }

    public SleepChancePlan(float baseChance, StatusEffectState statuses)
    {
        BaseChance = SanitizeChance(baseChance);
        var steps = new List<Step>();
        double multiplier = 1d;
        StatusEffectDefinition guarantee = null;

        if (statuses != null)
        {
            for (int i = 0; i < statuses.Active.Count; i++)
            {
                StatusEffectState.ActiveEffect active = statuses.Active[i];
                // Only the first guarantee is kept, and no guaranteeing status contributes a
                // multiplier, even if it has modifiers.
                if (active.Definition != null && active.Definition.guaranteedSleep)
                {
                    if (guarantee == null) guarantee = active.Definition;
                    continue;
                }

                double effectMultiplier = GetEffectMultiplier(active.Definition);
                // A status whose multipliers cancel to exactly 1, such as 2 and 0.5, leaves no
                // step.
                if (effectMultiplier == 1d) continue;
                multiplier *= effectMultiplier;
                // Uses the cumulative product, so base 0.4 with x0.5 then x3 gives steps of 0.2,
                // then 0.6.
                float stepChance = ApplyMultiplier(BaseChance, multiplier);
                steps.Add(new Step(active.Definition, effectMultiplier, stepChance));
            }
        }

        if (guarantee != null)
            steps.Add(new Step(guarantee, 1d, 1f, guaranteesSleep: true));

        Chance = Calculate(baseChance, statuses);
        Steps = steps.AsReadOnly();
    }

    /// <summary>Static form for callers that do not need the chronological plan.</summary>
    public static float Calculate(float baseChance, StatusEffectState statuses)
    {
        // Any guarantee yields 1 whatever the base chance.
        return statuses != null && statuses.HasGuaranteedSleep
            ? 1f
            : ApplyMultiplier(SanitizeChance(baseChance),
                statuses != null ? statuses.GetMultiplier(StatusParameter.SleepChanceMultiplier) : 1f);
    }

    /// <summary>
    /// Returns whether the given statuses still produce exactly the planned steps,
    /// in the same order and with the same multipliers and icons.
    /// </summary>
    public bool MatchesStatuses(StatusEffectState statuses)
    {
        int planned = 0;
        StatusEffectDefinition guarantee = null;
        if (statuses != null)
        {
            for (int i = 0; i < statuses.Active.Count; i++)
            {
                StatusEffectState.ActiveEffect active = statuses.Active[i];
                if (active.Definition != null && active.Definition.guaranteedSleep)
                {
                    if (guarantee == null) guarantee = active.Definition;
                    continue;
                }

                double multiplier = GetEffectMultiplier(active.Definition);
                if (multiplier == 1d) continue;
                // Compares definition, multiplier and icon, so changing an asset's modifiers or
                // icon also makes the plan stale.
                if (planned >= Steps.Count || Steps[planned].Definition != active.Definition
                    || Steps[planned].Multiplier != multiplier
                    || Steps[planned].Icon != active.Definition.icon) return false;
                planned++;
            }
        }
        if (guarantee != null)
        {
            if (planned >= Steps.Count || Steps[planned].Definition != guarantee
                || !Steps[planned].GuaranteesSleep || Steps[planned].Icon != guarantee.icon) return false;
            planned++;
        }
        // Planned steps left over after the walk also count as a mismatch.
        return planned == Steps.Count;
    }

    private static double GetEffectMultiplier(StatusEffectDefinition definition)
    {
        double result = 1d;
        if (definition == null || definition.modifiers == null) return result;
        foreach (StatusModifier modifier in definition.modifiers)
        {
            if (modifier.parameter != StatusParameter.SleepChanceMultiplier
                || float.IsNaN(modifier.value) || float.IsInfinity(modifier.value)) continue;
            // NaN and infinite values are skipped; each remaining value is floored at 0.05 and
            // multiplied in, so 0.01 and 2 give 0.1.
            result *= Math.Max(0.05d, StatusEffectState.SafeValue(modifier.value));
        }
        return result;
    }

    private static float SanitizeChance(float chance) =>
        float.IsNaN(chance) || float.IsInfinity(chance) ? 0f : Mathf.Clamp01(chance);

    private static float ApplyMultiplier(float chance, double multiplier) =>
        Mathf.Clamp01(chance * (float)Math.Max(0.05d, Math.Min(10d, multiplier)));
}
