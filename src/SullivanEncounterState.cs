/*
 * An attempt is allowed at most once per day, from a positive firstDay on, until the encounter is
 * seen.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class SullivanEncounterState
{
    public bool seen;
    public int firstDay;
    public int lastAttemptDay;

    public bool CanAttempt(int day)
    {
        return !seen && firstDay > 0 && day >= firstDay && lastAttemptDay != day;
    }

    public void Attempt(int day) { lastAttemptDay = day; }
    public void Witness() { seen = true; }
}
