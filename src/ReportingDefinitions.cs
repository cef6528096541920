/*
 * Serializable report data: scored actions with tags, and rules that score a tag under a
 * condition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ReportAction
{
    public string id;
    public float score;
    public List<ReportTag> tags = new List<ReportTag>();
}

[Serializable]
public class ReportRule
{
    public ReportTag tag;
    public ReportRuleCondition condition;
    public float score;
}
