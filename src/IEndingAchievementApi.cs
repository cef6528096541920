/*
 * Internal achievement contract: query an achievement's state, set one, and store stats.
 */
using UnityEngine;

internal interface IEndingAchievementApi { bool GetAchievement(string name, out bool achieved); bool SetAchievement(string name); bool StoreStats(); }
