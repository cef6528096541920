/*
 * Turns assets into stable string ids and back, so save data can refer to assets by id. Both
 * tables are built lazily from the SaveAssetCatalog in Resources on first use, and cleared at
 * subsystem registration so each play session reloads them. A null asset or empty id yields "" or
 * null, while anything absent from the catalog throws. Spawn instantiates a prefab and registers
 * the instance with WorldSaveState under the prefab's id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class SaveAssets
{
    private static Dictionary<string, UnityEngine.Object> _byId;
    private static Dictionary<UnityEngine.Object, string> _byAsset;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        _byId = null;
        _byAsset = null;
    }

    private static void Initialize()
    {
        if (_byId != null)
            return;

        var catalog = Resources.Load<SaveAssetCatalog>("SaveAssetCatalog");
        if (catalog == null)
            throw new InvalidOperationException("Save asset catalog is missing. Run Tools/Saving/Rebuild asset catalog.");

        _byId = new Dictionary<string, UnityEngine.Object>();
        _byAsset = new Dictionary<UnityEngine.Object, string>();
        foreach (var entry in catalog.entries)
        {
            // Entries with no asset or an empty id are skipped, and duplicates overwrite earlier
            // ones, so the last entry wins in each table.
            if (entry.asset == null || string.IsNullOrEmpty(entry.id))
                continue;
            _byId[entry.id] = entry.asset;
            _byAsset[entry.asset] = entry.id;
        }
    }

    public static string Id(UnityEngine.Object asset)
    {
        if (asset == null)
            return "";
        Initialize();
        if (_byAsset.TryGetValue(asset, out string id))
            return id;
        throw new InvalidOperationException($"Asset is absent from the save catalog: {asset.name}");
    }

    public static T Get<T>(string id) where T : UnityEngine.Object
    {
        if (string.IsNullOrEmpty(id))
            return null;
        Initialize();
        // A catalogued asset of the wrong type throws the same error as a missing id.
        if (_byId.TryGetValue(id, out UnityEngine.Object asset) && asset is T typed)
            return typed;
        throw new InvalidOperationException($"A saved asset is unavailable: {id}");
    }

    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null)
    {
        // The id is resolved before Instantiate, so an uncatalogued prefab throws without creating
        // an instance.
        string prefabId = Id(prefab);
        var instance = UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
        WorldSaveState.RegisterSpawn(instance, prefabId);
        return instance;
    }
}
