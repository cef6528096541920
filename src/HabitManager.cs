/*
 * Turns daily actions into habits: FinishDay counts consecutive days on which a habit's behaviour
 * differs from its active state and flips the habit after daysToForm or daysToBreak such days.
 * GetActiveTasks exposes active habits as plan tasks, and CaptureMorning and RestoreMorning carry
 * the runtime state by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class HabitManager : MonoBehaviour {
    /// <summary>
    /// active and streak are NonSerialized, so they start at false and 0 and persist only through
    /// morning saves.
    /// </summary>
    [Serializable] private sealed class Habit : DailyPlanTask { [Tooltip("Stable identifier used in morning saves.")] public string id; [NonSerialized] public bool active; [NonSerialized] public int streak; }
    [Serializable] internal struct SavedHabit { public string id; public bool active; public int streak; }
    [SerializeField, Min(1)] private int daysToForm = 3, daysToBreak = 3;
    [SerializeField] private List<Habit> habits = new();

    public void FinishDay(Func<string, bool> didAction) {
        foreach (Habit habit in habits) {
            bool performed = habit.actionIds.Exists(id => didAction(id));
            // Example with daysToForm 3: an inactive habit performed three days running counts 1,
            // 2, 3 and becomes active with streak 0; a day without it in between resets the count.
            if (performed == habit.active) habit.streak = 0;
            else if (++habit.streak >= (habit.active ? daysToBreak : daysToForm)) {
                habit.active = performed;
                habit.streak = 0;
            }
        }
    }
    public List<DailyPlanTask> GetActiveTasks() {
        var tasks = new List<DailyPlanTask>();
        foreach (Habit habit in habits) if (habit.active) tasks.Add(habit);
        return tasks;
    }
    internal List<SavedHabit> CaptureMorning() {
        var saved = new List<SavedHabit>();
        foreach (Habit habit in habits) if (habit.active || habit.streak > 0) saved.Add(new() { id = habit.id, active = habit.active, streak = habit.streak });
        return saved;
    }
    internal void RestoreMorning(List<SavedHabit> saved) {
        foreach (Habit habit in habits) {
            // A habit with no saved entry, or a null list, restores to inactive with streak 0.
            SavedHabit entry = saved?.Find(entry => entry.id == habit.id) ?? default;
            habit.active = entry.active;
            habit.streak = Mathf.Max(0, entry.streak);
        }
    }
}
