/*
 * Daily plan data: each task lists the action ids that satisfy it, and the definition groups
 * required and extra tasks with a completion action id. Validate checks the setup and reports the
 * first problem as a message.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DailyPlanTask
{
    public string title;
    [Tooltip("Optional key in the UI localization table. The title is used when no key is assigned.")]
    public string localizationKey;
    public Sprite icon;
    public List<string> actionIds = new List<string>();

    /// <summary>
    /// Two tasks are the same when they list the same action ids, in any order.
    /// </summary>
    public bool HasSameActions(DailyPlanTask other) =>
        other != null && actionIds != null && other.actionIds != null
        && new HashSet<string>(actionIds).SetEquals(other.actionIds);
}

[CreateAssetMenu(menuName = "Game/Daily Plans", fileName = "DailyPlans")]
public class DailyPlansDefinition : ScriptableObject
{
    public List<DailyPlanTask> requiredTasks = new List<DailyPlanTask>();
    public List<DailyPlanTask> extraTasks = new List<DailyPlanTask>();
    public string completionActionId = "DailyPlansCompleted";

    /// <summary>
    /// Checks run in order: completion id, then emptiness, then required tasks before extras. Only
    /// the first error is returned, and a list with only extra tasks still passes.
    /// </summary>
    public bool Validate(out string error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(completionActionId)) { error = "Не указан экшен за выполнение списка."; return false; }
        if (requiredTasks.Count + extraTasks.Count == 0) { error = "Список заданий пуст."; return false; }
        foreach (DailyPlanTask task in requiredTasks) if (!ValidateTask(task, out error)) return false;
        foreach (DailyPlanTask task in extraTasks) if (!ValidateTask(task, out error)) return false;
        return true;
    }

    /// <summary>
    /// A task fails when it is null, untitled or has no ids, or when any id is blank or equals
    /// completionActionId. For example, ids [Cook, DailyPlansCompleted] fail with the default
    /// completion id.
    /// </summary>
    private bool ValidateTask(DailyPlanTask task, out string error)
    {
        error = null;
        if (task == null || string.IsNullOrWhiteSpace(task.title) || task.actionIds == null || task.actionIds.Count == 0)
        {
            error = "У задания должны быть название и хотя бы один Action ID."; return false;
        }
        foreach (string id in task.actionIds)
            if (string.IsNullOrWhiteSpace(id) || id == completionActionId)
            {
                error = "Задание '" + task.title + "': пустой Action ID или экшен награды в условии."; return false;
            }
        return true;
    }
}
