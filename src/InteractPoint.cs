using System;
using UnityEngine;

/// <summary>
/// Stateless activation target for Add/Remove and for furniture exchange.
/// Resources live in the parents; this component never models balance.
/// </summary>
public class InteractPoint : MonoBehaviour, IInteractable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; } // Mirrors the parent resource (.shkaf, .ticket...)
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1;
    [field: SerializeField] public GameObject mainObject { get; private set; }      // Visual target for fade (own child)
    [field: SerializeField] public float baseScore { get; private set; }           // Score value for interaction actions
    public Material instancedMaterial { get; private set; }
    [field: SerializeField, Tooltip("Receive the held object immediately, without its solo-use animation. The receiver owns the action's time cost.")]
    public bool DirectHeldItemUse { get; private set; }

    // Parent installs behavior. Returning success is enough for item-use
    // actions: that action spends the time. Items are consumed only when
    // the result explicitly requests it.
    private Func<InteractionResult> _onInteract;
    /// <summary>
    /// Null handlers make Interact return the default result, which means failure.
    /// </summary>
    private Func<GameObject, InteractionResult> _onItemInteract;

    public void Setup(Func<InteractionResult> onInteract = null,
                      Func<GameObject, InteractionResult> onItemInteract = null,
                      Action onProgress = null)
    {
        _onInteract = onInteract;
        _onItemInteract = onItemInteract;
        _onProgress = onProgress;
    }

    public void NotifyProgress()
    {
        _onProgress?.Invoke();
    }

    private void Awake()
    {
        // Standalone/advanced existing prefabs may still use mainObject as
        // the default visual target. Managed slots replace it after hiding
        // their other variants.
        if (instancedMaterial == null) { SetVisualTarget(mainObject); }
    }

    public void SetVisualTarget(GameObject visual)
    {
        mainObject = visual;
        var renderer = visual != null ? visual.GetComponentInChildren<Renderer>() : null;
        // Renderer.material creates a per-renderer copy, so fading one target does not change
        // other objects sharing the material.
        instancedMaterial = renderer != null ? renderer.material : null;
    }

    private Action _onProgress;
    public InteractionResult Interact(GameObject interactedObj = null)
    {
        if (interactedObj != null)
        {
            return _onItemInteract != null ? _onItemInteract(interactedObj) : default;
        }
        return _onInteract != null ? _onInteract() : default;
    }

    public void FadeInteract(bool fade)
    {
        // Untagging the visual while its post-interact popup opens avoids
        // ping-pong between overlapping candidates.
        if (fade) { gameObject.tag = "Untagged"; return; }
        gameObject.tag = "Interactable";
    }
}
