/*
 * Asset holding per-action timing and reward data, found by id through a dictionary built on the
 * first GetData call.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class ActionTimeData
{
    public string id;
    public int timeCost;
    public float baseChance;
    public float decayPerUse;
    [Min(1), Tooltip("Enjoyment history added after one reward attempt. One unit recovers each morning.")]
    public int usagePerUse = 1;
    /// <summary>
    /// A serialized 0 or negative value still counts as one use.
    /// </summary>
    public int UsagePerUse => Mathf.Max(1, usagePerUse);
}

[CreateAssetMenu(menuName = "Databases/Action Time Database")]
public class ActionTimeDatabase : ScriptableObject
{
    public List<ActionTimeData> entries;
    private Dictionary<string, ActionTimeData> _lookup;
    public ActionTimeData GetData(string id)
    {
        // The lookup is built once, so later edits to entries go unseen. With duplicate ids the
        // last entry wins, and an unknown id returns null.
        if (_lookup == null) BuildLookup();
        return _lookup.TryGetValue(id, out var data) ? data : null;
    }
    private void BuildLookup()
    {
        _lookup = new Dictionary<string, ActionTimeData>();
        foreach (var entry in entries) _lookup[entry.id] = entry;
    }
}
