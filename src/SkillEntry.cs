/*
 * Serializable pairing of a skill type with its icon sprite.
 */
using UnityEngine;

[System.Serializable]
public class SkillEntry
{
    public SkillType skillType;
    public Sprite    skillIcon;
}
