using System;
using UnityEngine;

/// <summary>Authored policy for required and recovered sleep minutes.</summary>
[Serializable]
public sealed class SleepRecoveryRules
{
    [Min(1)] public int normalSleepMinutes = 8 * 60;
    [Min(0)] public int normalAwakeMinutes = 18 * 60;
    [Min(1)] public int extraAwakeStepMinutes = 2 * 60;
    [Min(0)] public int extraSleepPerStepMinutes = 60;
    [Min(1)] public int maximumRequiredSleepMinutes = 11 * 60;
    [Min(0)] public int naturalVariationMinutes = 30;

    /// <summary>Missing minutes up to this amount are tolerated; beyond it each missing minute counts twice by default.</summary>
    [Min(0)] public int shortageGraceMinutes = 30;
    [Min(0f)] public float deprivationMinutesPerMissingMinute = 2f;
    [Min(0)] public int maximumDeprivationMinutes = 8 * 60;

    public int RequiredSleepMinutes(int awakeMinutes)
    {
        long sleep = Math.Max(1, normalSleepMinutes);
        // Long arithmetic avoids overflow; every 2 hours awake beyond 18 adds an hour, for example
        // 22 hours awake needs 10 hours.
        long extraAwake = Math.Max(0L, (long)awakeMinutes - Math.Max(0, normalAwakeMinutes));
        long step = Math.Max(1, extraAwakeStepMinutes);
        long extra = extraAwake / step * Math.Max(0, extraSleepPerStepMinutes);
        long required = sleep + extra;
        // The cap never drops below normal sleep even if maximumRequiredSleepMinutes is set lower.
        return (int)Math.Min(Math.Max(sleep, maximumRequiredSleepMinutes), required);
    }

    /// <summary>Converts a meaningful insufficient sleep to a short bounded deprivation period.</summary>
    public int DeprivationMinutes(int requiredSleepMinutes, int actualSleepMinutes)
    {
        long missing = Math.Max(0L, (long)requiredSleepMinutes - Math.Max(0, actualSleepMinutes));
        // For example required 480, slept 400: 80 missing beyond 30 grace gives ceil(80*2)=160
        // minutes, capped at 480.
        if (missing <= Math.Max(0, shortageGraceMinutes)) return 0;
        float multiplier = deprivationMinutesPerMissingMinute;
        if (float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier <= 0f) return 0;
        double scaled = Math.Ceiling((double)missing * multiplier);
        return (int)Math.Min(Math.Max(0, maximumDeprivationMinutes), scaled);
    }
}
