/*
 * Holds a pickup item's serialized interaction settings (required and in-use interaction types,
 * needed points, base score, hold type and socket, solo-use animation trigger) behind read-only
 * properties. Awake records its own GameObject and a child mesh material. Interact reports success
 * without consuming or granting an item, and Using returns a default result.
 */
using UnityEngine;
public class Product : PickupableItem, IInteractable, IPickupable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }

    void Awake()
    {
        mainObject = gameObject;
        MeshRenderer mr = GetComponentInChildren<MeshRenderer>(true);
        if (mr != null)
        {
            // Renderer.material returns an instance owned by this renderer, so edits made through
            // instancedMaterial do not touch other objects sharing the asset.
            instancedMaterial = mr.material;
        }
    }
    public InteractionResult Interact(GameObject interactedObj = null)
    {
        Debug.Log("UsedBox!");
        return new InteractionResult() { success = true, consumeHeldItem = false , givePlayerItem = null};
    }
    public InteractionResult Using(string eventName)
    {
        return new InteractionResult();
    }
}
