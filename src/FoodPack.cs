/*
 * A carried pack whose remaining items are the active direct children of a contents root. Taking
 * one item needs two animation events. "Use" marks the pack as opening and plays a rummage sound.
 * "Finish" then hides the last active child, spawns a real item from the prefab and hands it to
 * the player. Each take throws the pack itself aside to the player's left. The final take instead
 * throws a newly spawned empty-trash object and destroys the pack. CaptureWorld and RestoreWorld
 * save and reload which children are still active.
 */
using UnityEngine;

public class FoodPack : PickupableItem, IInteractable, IPickupable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }

    [Header("Contents")]
    [SerializeField] private GameObject itemPrefab;

    [Tooltip("Each active direct child is one remaining item. Defaults to this object's children.")]
    [SerializeField] private Transform contentsRoot;
    [SerializeField] private GameObject emptyTrashPrefab;

    [Header("Rummaging")]
    [SerializeField] private CharacterAudio packAudio;
    [SerializeField] private string rummageSoundId = "FoodPackRummage";

    [Header("Throw left")]
    [SerializeField, Min(0f)] private float throwLeftForce = 1.4f;
    [SerializeField, Min(0f)] private float throwUpForce = 0.7f;
    [SerializeField, Min(0f)] private float throwSpin = 1.5f;

    /// <summary>
    /// _opening pairs each "Use" with its "Finish"; _empty blocks every event once the last item is
    /// gone.
    /// </summary>
    private bool _opening;
    private bool _empty;
    private Rigidbody _packBody;

    [field: SerializeField] public bool HasSoloUse { get; private set; } = true;
    [field: SerializeField] public string AnimationTrigger { get; private set; } = "trBOpen";
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; } = HoldSocket.Big;
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; } = InteractionType.None;

    public GameObject ItemPrefab => itemPrefab;
    /// <summary>
    /// Falls back to this object when contentsRoot is unassigned, so the pack's own children count
    /// as its contents.
    /// </summary>
    private Transform Contents => contentsRoot != null ? contentsRoot : transform;

    /// <summary>
    /// Counts only active direct children. A root with three children, one of them hidden, reports
    /// 2.
    /// </summary>
    public int RemainingItems
    {
        get
        {
            int count = 0;
            Transform contents = Contents;
            for (int i = 0; i < contents.childCount; i++)
                if (contents.GetChild(i).gameObject.activeSelf)
                    count++;
            return count;
        }
    }

    private void Awake()
    {
        mainObject = gameObject;
        Renderer rend = GetComponent<Renderer>();
        if (rend != null)
            instancedMaterial = rend.material;
        // TakeItem requires this body; without a Rigidbody on the pack, every "Finish" is rejected
        // with a warning.
        _packBody = GetComponent<Rigidbody>();
    }

    public InteractionResult Interact(GameObject interactedObj = null) =>
        new InteractionResult { success = true, consumeHeldItem = false, givePlayerItem = null };

    public InteractionResult Using(string eventName)
    {
        if (_empty)
            return default;

        switch (eventName)
        {
            case "Use":
                // A repeated "Use" before "Finish" is ignored, so the rummage sound plays once per
                // cycle.
                if (_opening)
                    return default;
                _opening = true;
                if (packAudio == null && SceneVariables.Instance != null && SceneVariables.Instance.player != null)
                    packAudio = SceneVariables.Instance.player.GetComponentInChildren<CharacterAudio>();
                if (packAudio != null && !string.IsNullOrWhiteSpace(rummageSoundId))
                    packAudio.PlayCharacterSound(rummageSoundId);
                // Opening returns the default result, so the pack stays in hand until "Finish".
                return default;

            case "Finish":
                return TakeItem();

            default:
                return default;
        }
    }

    private InteractionResult TakeItem()
    {
        // A "Finish" without a preceding "Use" takes nothing.
        if (!_opening)
            return default;
        // Cleared before validation, so a failed "Finish" needs a new "Use" before the next
        // attempt.
        _opening = false;

        Transform item = null;
        Transform contents = Contents;
        // Scans from the last child backwards, so items are taken in reverse hierarchy order.
        for (int i = contents.childCount - 1; i >= 0; i--)
            if (contents.GetChild(i).gameObject.activeSelf)
            {
                item = contents.GetChild(i);
                break;
            }

        // Evaluated while the chosen child is still active, so a count of 1 means this take
        // empties the pack.
        bool last = RemainingItems == 1;
        // The trash prefab is required only when this take is the last.
        if (item == null || _packBody == null || itemPrefab == null ||
            itemPrefab.GetComponent<IPickupable>() == null || itemPrefab.GetComponent<Rigidbody>() == null ||
            (last && (emptyTrashPrefab == null || emptyTrashPrefab.GetComponent<Rigidbody>() == null)))
        {
            Debug.LogWarning("FoodPack: assign visible contents, an item prefab with IPickupable/root Rigidbody and an empty trash prefab with a root Rigidbody.", this);
            return default;
        }

        // The spawned copy is placed at the pack's pose and activated explicitly before it is
        // handed over as givePlayerItem.
        GameObject rewarded = SaveAssets.Spawn(itemPrefab, transform.position, transform.rotation);
        rewarded.SetActive(true);
        item.gameObject.SetActive(false);

        if (last)
        {
            _empty = true;
            GameObject trash = SaveAssets.Spawn(emptyTrashPrefab, transform.position, transform.rotation);
            trash.SetActive(true);
            ThrowLeft(trash, true);
            // The emptied pack is unparented, hidden and destroyed in the same way as the
            // consumables; the thrown trash stays behind in its place.
            transform.SetParent(null, true);
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
        else
            ThrowLeft(gameObject, false);

        // consumeHeldItem takes the pack out of the hand in both branches, while givePlayerItem
        // passes on the newly spawned item.
        return new InteractionResult { success = true, consumeHeldItem = true, givePlayerItem = rewarded };
    }

    private void ThrowLeft(GameObject item, bool isTrash)
    {
        GameObject player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        // player.transform.right is negated in the impulse below, so the throw goes to the
        // player's left; with no player it goes toward world -X.
        Vector3 left = player != null ? player.transform.right : Vector3.right;

        item.transform.SetParent(null, true);
        // Trash gets the Trash tag; a pack that still holds items is tagged Interactable again.
        item.tag = isTrash ? "Trash" : "Interactable";
        // TakeItem has already checked that the pack and the trash prefab each have a root
        // Rigidbody, so this lookup returns a body.
        Rigidbody body = item.GetComponent<Rigidbody>();
        body.isKinematic = false;
        body.useGravity = true;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        // Velocities are zeroed so the impulse starts from rest. With the defaults the impulse is
        // 1.4 to the left and 0.7 up, and the resulting velocity is that impulse divided by the
        // body's mass.
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.AddForce(left * -throwLeftForce + Vector3.up * throwUpForce, ForceMode.Impulse);
        body.AddTorque(Random.onUnitSphere * throwSpin, ForceMode.Impulse);
    }

    public void CaptureWorld(WorldSaveState.Item state)
    {
        // Stores one flag per direct child, hidden or not, in hierarchy order.
        state.contents = new bool[Contents.childCount];
        for (int i = 0; i < state.contents.Length; i++)
            state.contents[i] = Contents.GetChild(i).gameObject.activeSelf;
    }

    public void RestoreWorld(WorldSaveState.Item state)
    {
        // The restore matches flags to children by index, so the child count must be the same. A
        // save with 4 flags against a pack with 5 children throws.
        if (state.contents == null || state.contents.Length != Contents.childCount)
            throw new System.InvalidOperationException("Food pack contents changed since this save.");
        for (int i = 0; i < state.contents.Length; i++)
            Contents.GetChild(i).gameObject.SetActive(state.contents[i]);
        // Cancels any rummage in progress and reopens the pack, even when every restored flag is
        // false.
        _opening = false;
        _empty = false;
    }
}
