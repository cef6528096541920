/*
 * Lets the player exchange which furniture variant a slot shows by handing it a matching box item,
 * and drops the old variant's box beside the slot so it can be carried away. Awake registers
 * Replace as the item callback on the replace point and shows the starting state. Replace checks
 * the held box, finds free room, spawns the old box, consumes the new one, then calls Show. Show
 * is the one place that switches visuals, sets _installed, retargets the interaction point and
 * raises VariantChanged. CaptureWorld and RestoreWorld persist only the installed variant ID,
 * keyed by the transform.
 */
using System;
using UnityEngine;

/// <summary>
/// Owns one furniture collider and its matching visual slots. Visuals are
/// hidden rather than unloaded.
/// The same mechanic drives furniture exchange and kettle mug boxes.
/// </summary>
[DisallowMultipleComponent]
public sealed class FurnitureSlot : MonoBehaviour
{
    [Tooltip("The first entry is the starting furniture unless Starts Empty is enabled. IDs come from the box prefabs.")]
    [SerializeField] private Variant[] variants = Array.Empty<Variant>();
    [SerializeField] private InteractPoint replacePoint;
    [Tooltip("Place in free space near the floor, where the old box should appear.")]
    [SerializeField] private Transform dropSocket;
    /// <summary>
    /// Horizontal toss speed. The direction is clamped to length 1, so a player 0.5 units away
    /// gives 0.9 instead of 1.8.
    /// </summary>
    [SerializeField, Min(0f)] private float tossSpeed = 1.8f;
    /// <summary>
    /// Upward velocity added regardless of where the player is.
    /// </summary>
    [SerializeField, Min(0f)] private float tossLift = 2f;

    [Tooltip("Optional renderer that matches the installed variant, even while hidden.")]
    [SerializeField] private Renderer materialTarget;
    [Tooltip("Retired saved IDs restore the starting state (empty or the first variant). Leave empty for normal slots.")]
    [SerializeField] private string[] legacyVariantIds = Array.Empty<string>();
    [Tooltip("Leave this slot empty on a new run, until its first item is installed.")]
    [SerializeField] private bool startsEmpty;
    [Tooltip("Stable interaction target while the slot is empty. Keep it outside the option visuals.")]
    [SerializeField] private GameObject emptyVisualTarget;

    [Header("Exchange feedback")]
    [Tooltip("Use the wardrobe puff as a template.")]
    [SerializeField] private ParticleSystem puffEffect;

    /// <summary>
    /// Raised by every Show call, including the starting state in Awake and restores, even when the
    /// shown variant did not change.
    /// </summary>
    public event Action VariantChanged;
    /// <summary>
    /// Null while the slot is empty.
    /// </summary>
    public string InstalledVariantId => _installed?.boxPrefab.VariantId;
    /// <summary>
    /// Drop positions are tried in this order: the socket itself, then one spacing to the socket's
    /// right, then one to its left.
    /// </summary>
    private static readonly int[] DropSides = { 0, 1, -1 };

    /// <summary>
    /// Null means the slot is empty. Replace refuses every item in that state unless startsEmpty is
    /// set.
    /// </summary>
    private Variant _installed;
    private ParticleSystem _puff;

    private void Awake()
    {
        if (replacePoint != null)
        {
            replacePoint.Setup(null, Replace, null);
        }
        // Keeps a variant already set by an earlier Show call instead of resetting it to the
        // starting state.
        if (_installed != null) { return; }
        // If startsEmpty is off and variants[0] is not configured, nothing is shown and _installed
        // stays null, so Replace rejects every box.
        if (startsEmpty) { Show(null); }
        else if (variants.Length > 0 && IsConfigured(variants[0])) { Show(variants[0]); }
    }

    /// <summary>
    /// The box prefab must be an asset, not a scene object, because it is cloned when this variant
    /// is dropped. A target material is required only when materialTarget is set.
    /// </summary>
    private bool IsConfigured(Variant variant)
    {
        return variant?.visual != null && variant.boxPrefab != null && replacePoint != null &&
               (materialTarget == null || variant.targetMaterial != null) &&
               !string.IsNullOrWhiteSpace(variant.boxPrefab.VariantId) &&
               variant.boxPrefab.usingInteractType == replacePoint.reqInteractType &&
               !variant.boxPrefab.gameObject.scene.IsValid();
    }
    /// <summary>
    /// Returns the earliest configured variant with this ID, so a duplicate ID always resolves to
    /// the first one. Returns null when nothing matches.
    /// </summary>
    private Variant FindVariant(string id)
    {
        return Array.Find(variants, v => IsConfigured(v) && v.boxPrefab.VariantId == id);
    }

    private InteractionResult Replace(GameObject item)
    {
        // A default result means failure, with nothing consumed.
        if (!isActiveAndEnabled || replacePoint == null ||
            (_installed == null && !startsEmpty) ||
            item == null || !item.TryGetComponent(out FurnitureBox replacement) ||
            replacement.usingInteractType != replacePoint.reqInteractType)
        {
            return default;
        }
        var target = FindVariant(replacement.VariantId);
        // Handing over the variant that is already installed fails, so the held box is kept.
        if (target == null || ReferenceEquals(target, _installed)) { return default; }

        GameObject dropped = null;
        if (_installed != null)
        {
            // The drop socket is needed only when an old box has to be dropped, so a first install
            // into an empty slot works without one.
            if (dropSocket == null) { return default; }
            GameObject previous = _installed.boxPrefab.gameObject;
            // The held box's Rigidbody is passed so the overlap test can ignore it.
            if (!TryFindDropPosition(
                    previous, replacement.GetComponent<Rigidbody>(), out Vector3 position))
            {
                return default;
            }
            // The old box is spawned before the new one is consumed. If there is no room, the
            // exchange stops and nothing has changed.
            dropped = SaveAssets.Spawn(previous, position, dropSocket.rotation);
        }

        if (!replacement.TryConsume())
        {
            // Removes the clone so no extra box is left when consumption fails. It is deactivated
            // first because Destroy takes effect only at the end of the frame.
            if (dropped != null) { dropped.SetActive(false); Destroy(dropped); }
            return default;
        }

        Show(target);
        if (dropped != null)
        {
            TossTowardPlayer(dropped.GetComponent<Rigidbody>());
        }
        PlayPuff();
        // consumeHeldItem asks the interactor to remove the box the player was holding.
        return new InteractionResult { success = true, consumeHeldItem = true };
    }

    private void TossTowardPlayer(Rigidbody body)
    {
        GameObject player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        // Points from the box to the player. With no player, the horizontal part is zero and the
        // box only rises.
        var away = player != null ? player.transform.position - body.position : Vector3.zero;
        // Flattened, so a height difference neither reduces horizontal speed nor pushes the box
        // down.
        away.y = 0f;
        body.linearVelocity = Vector3.ClampMagnitude(away, 1f) * tossSpeed +
                              Vector3.up * tossLift;
    }

    private void PlayPuff()
    {
        if (puffEffect == null) { return; }
        // Created once, parented to the slot and reused for later exchanges.
        if (_puff == null)
        {
            // The prefab is both template and world placement. Anchor between
            // the cabinet body and button instead of on the container origin.
            Vector3 position = Vector3.Lerp(transform.position, replacePoint.transform.position, 0.5f);
            _puff = Instantiate(puffEffect, position, puffEffect.transform.rotation, transform);
        }
        // Clearing first restarts the puff from scratch when exchanges happen quickly.
        _puff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _puff.Play(true);
    }

    private bool TryFindDropPosition(
        GameObject prefab, Rigidbody heldBody, out Vector3 position)
    {
        position = default;
        if (!ItemPlacementUtility.TryMeasure(prefab, dropSocket.rotation, out Bounds bounds))
        {
            return false;
        }
        // Spacing is the bounds diagonal plus a 0.1 margin. For example, extents (0.3, 0.4, 0)
        // have magnitude 0.5, so candidates are tried at 0, +1.1 and -1.1 along the socket's right
        // axis.
        float spacing = bounds.extents.magnitude * 2f + 0.1f;
        foreach (int side in DropSides)
        {
            position = dropSocket.position + dropSocket.right * (side * spacing);
            // The mask checks every layer except layer 2, Unity's built-in Ignore Raycast layer.
            if (ItemPlacementUtility.IsFree(bounds,
                    position, ~(1 << 2), 0.02f, heldBody))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null selection hides every visual and points the replace point at emptyVisualTarget. The
    /// material on materialTarget is left as it was.
    /// </summary>
    private void Show(Variant selected)
    {
        foreach (Variant variant in variants)
        {
            if (variant?.visual != null) { variant.visual.SetActive(variant == selected); }
        }
        // Assign instead of material.color: visuals may share one material.
        if (materialTarget != null && selected != null)
        {
            materialTarget.sharedMaterial = selected.targetMaterial;
        }
        _installed = selected;
        if (replacePoint != null)
        {
            // SetVisualTarget also re-reads the renderer material used for fading the new target.
            replacePoint.SetVisualTarget(selected != null ? selected.visual : emptyVisualTarget);
        }
        VariantChanged?.Invoke();
    }

    public SaveData CaptureWorld()
    {
        // variantId is null for an empty slot, which RestoreWorld treats as the empty state.
        return new SaveData { slot = SaveKeys.For(transform), variantId = _installed?.boxPrefab.VariantId };
    }

    /// <summary>
    /// Three cases. An empty ID restores the empty state only for startsEmpty slots and otherwise
    /// leaves the current visuals. A retired ID maps to the starting state. Any other unknown ID
    /// throws.
    /// </summary>
    public void RestoreWorld(SaveData data)
    {
        if (string.IsNullOrEmpty(data.variantId))
        {
            // Do not enable variants[0] just because prefab order changed.
            if (startsEmpty) { Show(null); }
            return;
        }
        var target = FindVariant(data.variantId);
        if (target == null && legacyVariantIds != null && Array.IndexOf(legacyVariantIds, data.variantId) >= 0)
        {
            // Deliberate migration: retired prefab IDs map to this slot's
            // explicit starting state, never to variants[0] blindly.
            if (startsEmpty) { Show(null); return; }
            if (variants.Length > 0 && IsConfigured(variants[0])) { target = variants[0]; }
        }
        // Throws instead of guessing, and also when a retired ID has no configured variants[0] to
        // fall back to.
        if (target == null) { throw new InvalidOperationException($"Missing saved furniture variant: {data.variantId}"); }
        Show(target);
    }

    /// <summary>
    /// Pairs the mesh shown in the slot with the box prefab dropped when it is replaced. The box's
    /// VariantId is the identity used for matching and saving.
    /// </summary>
    [Serializable]
    private sealed class Variant
    {
        public GameObject visual;
        public FurnitureBox boxPrefab;
        [Tooltip("Material for the optional target renderer, e.g. the blanket over the sleeping cat.")]
        public Material targetMaterial;
    }

    [Serializable]
    public sealed class SaveData
    {
        public string slot;
        public string variantId;
    }
}
