/*
 * Serializable asset of id-to-asset pairs that SaveAssets loads from Resources for its lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class SaveAssetCatalog : ScriptableObject
{
    [Serializable]
    public sealed class Entry
    {
        public string id;
        public UnityEngine.Object asset;
    }

    public List<Entry> entries = new();
}
