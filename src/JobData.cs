/*
 * Job description asset; LocalizedTitle uses the localization key when one is set, otherwise the
 * plain jobTitle.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Jobs/Job Data")]
public class JobData : ScriptableObject
{
    public string jobTitle;
    public string titleLocalizationKey;
    public int salary;
    public Sprite icon;
    public List<SkillType> requiredSkills;

    public string LocalizedTitle =>
        string.IsNullOrEmpty(titleLocalizationKey) ? jobTitle : GameLocalization.Text(titleLocalizationKey);
}
