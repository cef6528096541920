/*
 * Serialized data that drives the daily schedule: a time of day as hour and minute, the settings
 * for one event, and an asset that holds the list Build reads.
 */
using System;
using UnityEngine;

[Serializable]
public struct EnvironmentEventTime
{
    [Range(0, 23)] public int hour;
    [Range(0, 59)] public int minute;
    /// <summary>
    /// Clamps both fields, so out-of-range serialized values still give 0 to 1439; 10:00 gives 600,
    /// and hour 30 counts as 23.
    /// </summary>
    public int MinuteOfDay =>
        Mathf.Clamp(hour, 0, 23) * 60 + Mathf.Clamp(minute, 0, 59);

    public EnvironmentEventTime(int hour, int minute)
    {
        this.hour = hour;
        this.minute = minute;
    }
}

[Serializable]
public class EnvironmentEventSettings
{
    public string title;
    public EnvironmentEvent prefab;
    public EnvironmentSocketType socketType;
    [Range(0f, 1f)] public float chance = 0.3f;
    [Tooltip("Triggered by gameplay or inspector tests; excluded from the random daily schedule.")]
    public bool reactiveOnly;
    public EnvironmentEventTime earliestStart = new EnvironmentEventTime(10, 0);
    [Tooltip("Earlier than Earliest Start means the start window crosses midnight.")]
    public EnvironmentEventTime latestStart = new EnvironmentEventTime(13, 0);
    [Tooltip("Inclusive range in GAME minutes.")]
    public Vector2Int durationMinutes = new Vector2Int(120, 240);
    [Tooltip("May interrupt sleep after continuous noise overlaps the sleep period. Reactive visits never wake a sleeping player.")]
    public bool canWakeSleepingPlayer;
    public StatusEffectDefinition statusEffect;
}

[CreateAssetMenu(menuName = "Environment Events/Day Events")]
public class EnvironmentEventsDefinition : ScriptableObject
{
    public EnvironmentEventSettings[] events = Array.Empty<EnvironmentEventSettings>();
}
