/*
 * Abstract carryable supply that is used up once. Interact succeeds until TryConsume runs, Using
 * does nothing, and subclasses supply the interaction type they are used with. TryConsume
 * detaches, hides and destroys the object.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public abstract class SupplyPack : PickupableItem, IInteractable, IPickupable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; } = 5f;

    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; } = HoldType.Small;
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }

    public bool HasSoloUse => false;
    public string AnimationTrigger => string.Empty;
    public abstract InteractionType usingInteractType { get; }

    private bool _consumed;

    protected void Awake()
    {
        mainObject = gameObject;
        var renderer = GetComponentInChildren<Renderer>(true);
        if (renderer != null)
            instancedMaterial = renderer.material;
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        return _consumed ? default : new InteractionResult { success = true };
    }

    public InteractionResult Using(string eventName)
    {
        return default;
    }

    public bool TryConsume()
    {
        // Returns false on a second call or while inactive, so callers can treat true as the
        // single successful consumption.
        if (_consumed || !isActiveAndEnabled)
            return false;
        _consumed = true;
        if (ItemReturnZone.Instance != null && TryGetComponent(out Rigidbody body))
            ItemReturnZone.Instance.CancelPendingReturn(body);
        transform.SetParent(null, true);
        // Deactivating hides the pack immediately, since Destroy only removes it at the end of the
        // frame.
        gameObject.SetActive(false);
        Destroy(gameObject);
        return true;
    }

    protected void OnDestroy()
    {
        // The renderer.material instance from Awake is released half a second after destruction.
        if (instancedMaterial != null)
            Destroy(instancedMaterial, 0.5f);
    }
}
