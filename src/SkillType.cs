/*
 * Ten skill types, from Agility through Strength and Time, Agility being zero.
 */
using UnityEngine;
using UnityEngine.Events;

public enum SkillType { Agility, Art, Attention, Cleaner, Knowledge, Tech, Social, Speed, Strength, Time }
