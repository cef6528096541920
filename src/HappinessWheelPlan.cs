/*
 * Computes a happiness wheel's success and gold chances from a base chance plus the
 * HappinessSuccessChance and HappinessGoldChance modifiers of active statuses. It records a Step
 * for each status that visibly changes them. Modifier values are percentage points, accumulated in
 * active-status order. After each status, success is clamped to 0.05..1 and gold to 0..success.
 * Every reported chance, including each step's, is scaled by rewardFraction, while the running
 * totals stay unscaled.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Single implementation of wheel-chance chronology and feedback.</summary>
public sealed class HappinessWheelPlan
{
    public sealed class Step
    {
        public string Title { get; }
        public Sprite Icon { get; }
        public Color Color { get; }
        public float SuccessChance { get; }
        public float GoldChance { get; }
        public int FeedbackDirection { get; }

        internal Step(StatusEffectDefinition definition, float success, float gold, float previousReward)
        {
            Title = definition.title;
            Icon = definition.icon;
            Color = definition.feedbackColor;
            SuccessChance = success;
            GoldChance = gold;
            float reward = success + gold;
            // Compares success+gold with the previous total, so a 0.5+0.05 step after 0.4+0.04
            // gives +1.
            FeedbackDirection = Mathf.Approximately(reward, previousReward) ? 0 : reward > previousReward ? 1 : -1;
        }
    }

    public float InitialSuccessChance { get; }
    public float InitialGoldChance { get; }
    public float SuccessChance { get; }
    public float GoldChance { get; }
    public IReadOnlyList<Step> Steps { get; }

    public HappinessWheelPlan(float baseChance, StatusEffectState statuses = null, float rewardFraction = 1f)
    {
        if (float.IsNaN(baseChance) || float.IsInfinity(baseChance)) baseChance = 0f;
        if (float.IsNaN(rewardFraction)) rewardFraction = 0f;
        rewardFraction = Mathf.Clamp01(rewardFraction);
        float base01 = Mathf.Clamp01(baseChance);
        // Passive base rolls below 20% cannot offer the rare +1 gold reward.
        float baseGold = base01 >= 0.2f ? base01 * 0.1f : 0f;
        InitialSuccessChance = base01 * rewardFraction;
        InitialGoldChance = baseGold * rewardFraction;
        float success = base01, gold = baseGold;
        float successDelta = 0f, goldDelta = 0f;
        bool hasSuccessModifier = false;
        List<Step> steps = new List<Step>();

        if (statuses != null)
        {
            foreach (var active in statuses.Active)
            {
                StatusEffectDefinition definition = active.Definition;
                if (definition == null || definition.modifiers == null) continue;
                bool changed = false;
                foreach (StatusModifier modifier in definition.modifiers)
                {
                    float value = StatusEffectState.SafeValue(modifier.value) * 0.01f;
                    if (value == 0f) continue;
                    if (modifier.parameter == StatusParameter.HappinessSuccessChance)
                    {
                        successDelta += value; hasSuccessModifier = changed = true;
                    }
                    else if (modifier.parameter == StatusParameter.HappinessGoldChance)
                    {
                        goldDelta += value; changed = true;
                    }
                }
                if (!changed) continue;
                // Success stays at base until some status has carried a success modifier; after
                // that, deltas from all statuses so far accumulate. For example, base 0.3 with -30
                // then +10 gives 0.05, then 0.1.
                float next = hasSuccessModifier ? Mathf.Clamp(base01 + successDelta, 0.05f, 1f) : base01;
                // Gold is capped by the success chance just computed, so it can never exceed it.
                float nextGold = Mathf.Clamp(baseGold + goldDelta, 0f, next);
                // A status whose change is cancelled by clamping adds no step, but the running
                // totals are still updated.
                if (!Mathf.Approximately(success, next) || !Mathf.Approximately(gold, nextGold))
                    steps.Add(new Step(definition, next * rewardFraction, nextGold * rewardFraction, (success + gold) * rewardFraction));
                success = next;
                gold = nextGold;
            }
        }
        SuccessChance = success * rewardFraction;
        GoldChance = gold * rewardFraction;
        Steps = steps.AsReadOnly();
    }
}
