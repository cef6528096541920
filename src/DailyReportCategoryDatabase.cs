/*
 * Report category asset: its category value, icon, scoring actions and tag rules, exposed through
 * read-only accessors over the serialized lists.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Game/Daily Report/Category Database")]
public class DailyReportCategoryDatabase : ScriptableObject
{
    [SerializeField] private List<ReportAction> actions = new List<ReportAction>();
    [SerializeField] private List<ReportRule> rules = new List<ReportRule>();
    [SerializeField] private Sprite icon;
    [SerializeField] private ReportCategory category;

    public ReportCategory Category => category;
    /// <summary>
    /// These are views of the serialized lists, not copies.
    /// </summary>
    public IReadOnlyList<ReportAction> Actions => actions;
    public IReadOnlyList<ReportRule> Rules => rules;
    public Sprite Icon => icon;
}
