using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Authorable daily-choice tasks.
/// </summary>
[CreateAssetMenu(menuName = "Game/Vacation Plans")]
public sealed class VacationPlans : ScriptableObject
{
    public enum Pool { Everyday, Discovery }

    [Serializable]
    public sealed class Activity : DailyPlanTask
    {
        public Pool pool;
        [Tooltip("0 for the regular rotation only. The first two mornings use the listed order.")]
        [Range(0, 2)] public int introductionDay;
    }

    [SerializeField] private List<Activity> activities = new List<Activity>();

    /// <summary>
    /// Tasks match only by their first action id; entries with null or empty actionIds are skipped,
    /// and the first match wins for duplicates.
    /// </summary>
    public DailyPlanTask FindTask(string id)
    {
        return activities.Find(task =>
        {
            return task?.actionIds != null && task.actionIds.Count > 0 && task.actionIds[0] == id;
        });
    }
}
