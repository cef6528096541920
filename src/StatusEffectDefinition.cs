/*
 * Data for a status effect: its title, icon, lifetime, optional presentation prefab, sleep and
 * chaining rules, feedback color, duration and modifiers. A StatusModifier pairs a StatusParameter
 * with one float whose meaning depends on that parameter, as the tooltip lists. SleepChancePlan
 * reads SleepChanceMultiplier entries as multipliers, and HappinessWheelPlan reads the happiness
 * chance entries as percentage points.
 */
using System;
using UnityEngine;

[Serializable]
public struct StatusModifier
{
    public StatusParameter parameter;

    [Tooltip("Speed/power and Sleep Chance Multiplier: multiplier (1 = unchanged, 0.4 = x0.4, 2 = x2; minimum 0.05). Max happiness: whole points. Happiness chances: percentage points (-15 = -15 pp). Wheels: whole multiplier (2 = two wheels).")]
    public float value;

    public StatusModifier(StatusParameter parameter, float value)
    {
        this.parameter = parameter;
        this.value = value;
    }
}

[CreateAssetMenu(menuName = "Status Effects/Effect")]
public class StatusEffectDefinition : ScriptableObject
{
    public string title;
    public Sprite icon;
    public StatusEffectLifetime lifetime;
    [Tooltip("Optional scene presentation (looping audio/VFX). Created once on application; destroyed on removal/expiry.")]
    public GameObject presentationPrefab;

    [Header("Sleep rules")]
    [Tooltip("Allows going to bed immediately and guarantees a successful sleep attempt.")]
    public bool guaranteedSleep;
    [Tooltip("Enables the existing stay-awake challenges even before the normal fatigue threshold.")]
    public bool earlySleepiness;
    [Tooltip("Protects the next sleep from environmental noise; the alarm still works.")]
    public bool preventsNoiseWake;
    [Tooltip("Consume this independent status after one actual sleep, regardless of its remaining duration.")]
    public bool consumeAfterSleep;

    [Header("Status rules")]
    [Tooltip("Optional independent status to remove whenever this status is applied (for example, alcohol removes hangover).")]
    public StatusEffectDefinition removesOnApply;
    [Tooltip("If active when actual sleep starts, replace this status with the specified one AFTER sleep minutes have elapsed. Ordinary expiry does not trigger it.")]
    public StatusEffectDefinition afterSleepEffect;
    [Tooltip("Apply after natural timer/end-of-day expiry. Manual removal, room-event release, sleep replacement and Clear do not trigger it. Timed follow-ups also count elapsed game/sleep minutes.")]
    public StatusEffectDefinition afterExpiryEffect;
    /// <summary>
    /// HappinessWheelPlan copies this into each Step this status produces.
    /// </summary>
    public Color feedbackColor = Color.white;
    [Min(1)] public int durationMinutes = 180;
    /// <summary>
    /// Defaults to an empty array; the plans here still skip a null one.
    /// </summary>
    public StatusModifier[] modifiers = Array.Empty<StatusModifier>();
}
