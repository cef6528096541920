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
    /// <summary>
    /// Picks a vacation morning's tasks. Activities with an introduction day come first, in the
    /// listed order, until each has been tried; after that one untried Discovery activity and two
    /// Everyday ones are picked at random. Activities whose actions were used yesterday or are
    /// habits, and those canOffer refuses, are left out. The month does not change the rotation.
    /// </summary>
    public List<DailyPlanTask> Choose(int month, ICollection<string> tried, ICollection<string> used,
        Predicate<DailyPlanTask> canOffer)
    {
        bool Open(Activity a) => a?.actionIds != null && a.actionIds.Count > 0
            && !a.actionIds.Exists(used.Contains) && (canOffer == null || canOffer(a));
        bool Tried(Activity a) => a.actionIds.Exists(tried.Contains);

        var chosen = new List<DailyPlanTask>();
        for (int day = 1; day <= 2 && chosen.Count == 0; day++)
            foreach (Activity activity in activities)
                if (activity != null && activity.introductionDay == day && Open(activity) && !Tried(activity))
                    chosen.Add(activity);
        if (chosen.Count > 0) return chosen;

        var discovery = activities.FindAll(a => a != null && a.introductionDay == 0 && a.pool == Pool.Discovery && Open(a));
        var untried = discovery.FindAll(a => !Tried(a));
        if (untried.Count > 0) discovery = untried;
        if (discovery.Count > 0) chosen.Add(discovery[UnityEngine.Random.Range(0, discovery.Count)]);
        var everyday = activities.FindAll(a => a != null && a.introductionDay == 0 && a.pool == Pool.Everyday && Open(a));
        for (int i = 0; i < 2 && everyday.Count > 0; i++)
        {
            int pick = UnityEngine.Random.Range(0, everyday.Count);
            chosen.Add(everyday[pick]);
            everyday.RemoveAt(pick);
        }
        return chosen;
    }

    public DailyPlanTask FindTask(string id)
    {
        return activities.Find(task =>
        {
            return task?.actionIds != null && task.actionIds.Count > 0 && task.actionIds[0] == id;
        });
    }
}
