/*
 * Data for choosing a playthrough ending: weighted action lists per route, score gates for
 * year-end and early endings, debtor and fallback titles, and job-level thresholds for the work
 * route. The headers and tooltips state the rules that consume these values.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EndingActionWeight
{
    public string actionId;
    /// <summary>
    /// For example, a weight of 0.25 turns four completions into one point.
    /// </summary>
    [Tooltip("Points per completed action. Fractions allow routine activities to contribute less than one point."), Min(0)]
    public float weight = 1f;
}

[System.Serializable]
public class EndingRule
{
    public string id;
    public string title;
    [Tooltip("Score required to enter the comparison. Work ignores this gate at year-end."), Min(1)]
    public int minimumScore = 30;
    [Tooltip("Score required for an early ending. Early work also requires dream-job qualifications."), Min(1)]
    public int earlyScore = 100;
    public List<EndingActionWeight> actions = new List<EndingActionWeight>();
}

[CreateAssetMenu(menuName = "Game/Endings", fileName = "Endings")]
public class EndingsDefinition : ScriptableObject
{
    [Header("Special endings")]
    public bool enableDebtorEnding;
    public float debtorBalanceThreshold;

    [Header("Playthrough")]
    [Min(1)] public int finalMonth = 12;
    [Tooltip("Month whose report must finish before early endings are allowed: 4 means after the April report."), Min(1)]
    public int earliestEarlyMonth = 4;
    /// <summary>
    /// The multiplier is a ratio and earlyLeadPoints an absolute gap, and an early ending must
    /// clear both margins.
    /// </summary>
    [Tooltip("An early ending must lead other eligible routes by both margins. Work enters early competition only with dream-job qualifications."), Min(1)]
    public float earlyLeadMultiplier = 1.2f;
    [Min(1)] public int earlyLeadPoints = 5;
    public string debtorTitle = "Ending: In Debt";
    public string fallbackTitle = "Ending: Agoraphobia";

    [Header("Habits (earlier entries win an exact score tie)")]
    public List<EndingRule> habits = new List<EndingRule>();

    [Header("Work (dream job can end early; year-end accepts any positive score and wins ties)")]
    public EndingRule work = new EndingRule();
    public string mediumJobTitle = "Ending: A Steady Job";
    public string goodJobTitle = "Ending: A Dream Job";
    /// <summary>
    /// These are two tiers of skill and interview counts. The defaults are 4 and 5 for the steady
    /// job, and 7 and 8 for the dream job.
    /// </summary>
    [Min(0)] public int mediumJobSkills = 4;
    [Min(0)] public int mediumJobInterviews = 5;
    [Min(0)] public int goodJobSkills = 7;
    [Min(0)] public int goodJobInterviews = 8;
}
