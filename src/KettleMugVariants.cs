using System;
using UnityEngine;

/// <summary>
/// Applies the mug variant installed in a furniture slot to the kettle.
/// The slot remembers the loaded IDs; this bridge only replaces the prefab
/// the kettle clones and the ready mesh it enables.
/// </summary>
[DisallowMultipleComponent]
public sealed class KettleMugVariants : MonoBehaviour
{
    [SerializeField] private FurnitureSlot slot;
    [SerializeField] private Kettle kettle;
    [Tooltip("Match the slot's variant IDs and starting order. Ready visuals include the coffee and steam.")]
    [SerializeField] private Variant[] variants = Array.Empty<Variant>();

    private void OnEnable()
    {
        if (slot != null) { slot.VariantChanged += ApplySelection; }
        ApplySelection();
    }

    private void OnDisable()
    {
        if (slot != null) { slot.VariantChanged -= ApplySelection; }
    }

    private void ApplySelection()
    {
        if (slot == null || kettle == null || variants == null || variants.Length == 0) { return; }
        string selectedId = slot.InstalledVariantId;
        Variant selected = string.IsNullOrEmpty(selectedId)
            ? variants[0]
            : Array.Find(variants, variant => variant != null && variant.variantId == selectedId);
        // An empty slot uses the first entry, which lines up with the slot's starting order.
        if (selected == null || !kettle.SetMugPresentation(selected.coffeePrefab, selected.readyVisual))
        {
            Debug.LogWarning($"Kettle mug variant is not configured: {selectedId}", this);
            return;
        }
        // Keep one ready mesh active at a time: hide every other variant's
        // ready visual.
        foreach (Variant variant in variants)
        {
            if (variant?.readyVisual != null && variant.readyVisual != selected.readyVisual)
            {
                variant.readyVisual.SetActive(false);
            }
        }
    }

    [Serializable]
    private sealed class Variant
    {
        public string variantId;
        public GameObject coffeePrefab;
        public GameObject readyVisual;
    }
}
