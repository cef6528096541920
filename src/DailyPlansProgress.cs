using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One task of today's plan as the HUD shows it: done once any of its actions was done today.
/// </summary>
public sealed class DailyPlanProgress
{
    private readonly DailyPlanTask _task;

    public DailyPlanProgress(DailyPlanTask task)
    {
        _task = task;
    }

    public IReadOnlyList<string> ActionIds => _task.actionIds;
    public string Title => _task.title;
    public string LocalizationKey => _task.localizationKey;
    public Sprite Icon => _task.icon;
    public bool Completed { get; internal set; }
}

/// <summary>
/// Today's plan: the tasks, their ticks and the one reward when all are done.
/// </summary>
public sealed class DailyPlansProgress
{
    private readonly List<DailyPlanProgress> _tasks = new List<DailyPlanProgress>();
    private string _rewardActionId;
    private bool _rewardClaimed;

    public IReadOnlyList<DailyPlanProgress> Tasks => _tasks;
    public bool Completed => _tasks.Count > 0 && _tasks.TrueForAll(t => t.Completed);

    /// <summary>
    /// A definition day: its required tasks, the chosen extra (-1 for none) and the habits.
    /// </summary>
    public void BeginDay(DailyPlansDefinition definition, int extraIndex, List<DailyPlanTask> habits)
    {
        var tasks = new List<DailyPlanTask>();
        if (definition != null)
        {
            tasks.AddRange(definition.requiredTasks);
            if (extraIndex >= 0 && extraIndex < definition.extraTasks.Count) tasks.Add(definition.extraTasks[extraIndex]);
        }
        SetTasks(tasks, habits, definition != null ? definition.completionActionId : "DailyPlansCompleted");
    }

    /// <summary>
    /// Starts the day with these tasks plus the habits not already among them.
    /// </summary>
    public void SetTasks(List<DailyPlanTask> tasks, List<DailyPlanTask> habits, string rewardActionId)
    {
        _tasks.Clear();
        var all = new List<DailyPlanTask>();
        if (tasks != null) all.AddRange(tasks);
        if (habits != null)
            foreach (DailyPlanTask habit in habits)
                if (habit != null && !all.Exists(habit.HasSameActions)) all.Add(habit);
        foreach (DailyPlanTask task in all)
            if (task != null && task.actionIds != null && task.actionIds.Count > 0) _tasks.Add(new DailyPlanProgress(task));
        _rewardActionId = rewardActionId;
        _rewardClaimed = false;
    }

    /// <summary>
    /// Ticks the tasks whose actions are done; returns true when a tick changed.
    /// </summary>
    public bool Refresh(Func<string, bool> didAction)
    {
        bool changed = false;
        foreach (DailyPlanProgress task in _tasks)
        {
            bool done = false;
            foreach (string id in task.ActionIds)
                if (didAction(id)) { done = true; break; }
            if (done == task.Completed) continue;
            task.Completed = done;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Hands out the reward action once, when every task is done.
    /// </summary>
    public bool TryClaimReward(out string rewardActionId)
    {
        rewardActionId = null;
        if (_rewardClaimed || !Completed || string.IsNullOrEmpty(_rewardActionId)) return false;
        _rewardClaimed = true;
        rewardActionId = _rewardActionId;
        return true;
    }
}
