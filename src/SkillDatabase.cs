/*
 * Looks up skill icons by SkillType, returning the first matching entry's icon, or null if none
 * matches.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Jobs/Skill Database")]
public class SkillDatabase : ScriptableObject
{
    public List<SkillEntry> skills;

    public Sprite GetIcon(SkillType type)
    {
        foreach (SkillEntry entry in skills)
            if (entry.skillType == type) return entry.skillIcon;
        return null;
    }
}
