/*
 * Lazily loads every Sprite in the "EndingTrophies" Resources folder into a dictionary keyed by
 * sprite name, then uses it to look up an ending's icon and to count how many catalog ids appear
 * in an unlocked list. The cache is built on first access of Icons and set back to null by Reset
 * at subsystem registration, so each play session rebuilds it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class EndingTrophyCatalog
{
    private static Dictionary<string, Sprite> icons;

    private static Dictionary<string, Sprite> Icons
    {
        get
        {
            if (icons != null) return icons;

            icons = new Dictionary<string, Sprite>(System.StringComparer.Ordinal);
            // Sprite names in the folder must be unique, because Add throws on a repeated key.
            foreach (Sprite sprite in Resources.LoadAll<Sprite>("EndingTrophies"))
                icons.Add(sprite.name, sprite);
            return icons;
        }
    }

    public static Sprite Icon(string endingId)
    {
        return endingId != null && Icons.TryGetValue(endingId, out Sprite sprite) ? sprite : null;
    }

    public static void CountUnlocked(IReadOnlyList<string> unlockedIds, out int unlocked, out int total)
    {
        Dictionary<string, Sprite> catalog = Icons;
        total = catalog.Count;
        unlocked = 0;
        if (unlockedIds == null) return;

        // Ids that are not in the catalog are ignored, and duplicates count once. For example,
        // unlocked ["a","a","x"] with catalog {a,b} gives unlocked 1 and total 2.
        HashSet<string> ids = new HashSet<string>(unlockedIds, System.StringComparer.Ordinal);
        foreach (string key in catalog.Keys)
            if (ids.Contains(key)) unlocked++;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        icons = null;
    }
}
