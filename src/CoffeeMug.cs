/*
 * Tracks whether the mug is held by checking whether it sits under the player's transform,
 * refreshed in Awake, on parent changes and on every collision. Letting go of a held mug arms the
 * spill; picking it up disarms it and cancels any pending ItemReturnZone return. The first
 * qualifying collision while armed spawns the trash and spill through SpawnTrash and then calls
 * RemoveMug, which is also the Finish path after a drink. _removed stops any later interaction,
 * use or collision from acting on a mug that is being destroyed.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

// Vending-machine coffee. Use drinks it and applies the configured effect;
// Finish removes the mug. Dropping it arms a destructive first landing: the
// broken mug becomes trash, a separate cleanable coffee stain is deposited at
// the contact point, and the mug is removed.
[RequireComponent(typeof(Rigidbody))]
public class CoffeeMug : PickupableItem, IInteractable, IPickupable {
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1;
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public bool HasSoloUse { get; private set; } = true;
    [field: SerializeField] public string AnimationTrigger { get; private set; } = "trSDrink2";
    [field: SerializeField] public HoldType HoldType { get; private set; } = HoldType.Small;
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; } = InteractionType.None;

    [Header("Drink")]
    [Tooltip("The effect asset supplies the duration and modifiers.")]
    [SerializeField] private StatusEffectDefinition statusEffect;
    [Tooltip("Extra awake minutes when tired, before the shared diminishing recovery multiplier.")]
    [SerializeField, Min(0f)] private float awakeEnergyMinutes = 60f;
    [Tooltip("Prefer audio on the player so removing the mug does not cut the sound off.")]
    [SerializeField] private CharacterAudio drinkAudio;
    [SerializeField] private string drinkingSoundId = "AlcoholDrink";

    [Header("First landing after being held")]
    [Tooltip("Optional broken mug. Leaving this empty still allows the coffee to spill.")]
    [SerializeField] private GameObject trashPrefab;
    [Tooltip("Separate cleanable spill prefab; its local up axis follows the surface normal.")]
    [SerializeField] private GameObject spillPrefab;
    [Tooltip("Static surfaces on which a dropped mug can break; player and other rigidbodies are ignored.")]
    [SerializeField] private LayerMask spillSurfaceLayers = ~(1 << 2);
    /// <summary>
    /// Distance the spill is lifted off the surface along the contact normal; negative values are
    /// treated as 0.
    /// </summary>
    [SerializeField, Min(0f)] private float surfaceOffset = 0.005f;

    private Rigidbody _mugBody;
    /// <summary>
    /// _held is the last known held state, kept to detect the change from held to free; _spillArmed
    /// is true only between letting go and the next qualifying landing; _drank allows a single
    /// drink; _removed marks the mug as being destroyed.
    /// </summary>
    private bool _held, _spillArmed, _drank, _removed;

    private void Awake() {
        mainObject = gameObject;
        _mugBody = GetComponent<Rigidbody>();
        // Includes inactive children; if no MeshRenderer is found, instancedMaterial stays null
        // and OnDestroy skips it.
        MeshRenderer mug = GetComponentInChildren<MeshRenderer>(true);
        if (mug != null)
            instancedMaterial = mug.material;
        // Seeds _held, so a mug that starts under the player counts as held and a free mug starts
        // unarmed.
        RefreshHeldState();
    }

    public InteractionResult Interact(GameObject interactedObj = null) {
        return _removed
            ? new InteractionResult()
            : new InteractionResult { success = true };
    }

    public InteractionResult Using(string eventName) {
        if (_removed)
            return new InteractionResult();

        if (eventName == "Use") {
            // The mug can be drunk only once; a second Use does nothing.
            if (_drank)
                return new InteractionResult();

            GameManager game = GameManager.Instance;
            // When any check fails, _drank stays false and nothing is played, so the Use can be
            // retried.
            if (game == null || game.IsGameOverActive || game.StatusEffects == null || statusEffect == null)
                return new InteractionResult();

            _drank = true;
            GameObject player = GetPlayer();
            if (drinkAudio == null && player != null)
                drinkAudio = player.GetComponentInChildren<CharacterAudio>();
            if (drinkAudio != null && !string.IsNullOrWhiteSpace(drinkingSoundId))
                drinkAudio.PlayCharacterSound(drinkingSoundId);
            // The effect asset supplies its own duration here, while Alcohol passes one
            // explicitly.
            game.ApplyStatusEffect(statusEffect);
            game.AddAwakeEnergyIfTired(awakeEnergyMinutes);
            SceneVariables.Instance.MarkTodayAction("DrinkCoffee");
            // The mug is removed on Finish.
        } else if (eventName == "Finish" && _drank) {
            RemoveMug();
            return new InteractionResult { success = true, consumeHeldItem = true };
        }

        return new InteractionResult();
    }

    private static GameObject GetPlayer() {
        return SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
    }

    /// <summary>
    /// Unity calls this whenever the parent changes, which is how pickup and release are noticed.
    /// </summary>
    private void OnTransformParentChanged() { RefreshHeldState(); }

    private void RefreshHeldState() {
        if (_removed)
            return;

        GameObject player = GetPlayer();
        // Held means anywhere under the player's hierarchy, not only at the hold socket.
        bool held = player != null && transform.IsChildOf(player.transform);
        if (held) {
            // Cancelling the pending return stops ItemReturnZone from acting on a mug the player
            // has taken back.
            _spillArmed = false;
            if (_mugBody != null && ItemReturnZone.Instance != null)
                ItemReturnZone.Instance.CancelPendingReturn(_mugBody);
        } else if (_held) {
            // Do not break the implicit movement from picking it up; arm the
            // next dynamic landing as the intended drop event.
            _spillArmed = true;
        }
        _held = held;
    }

    private void OnCollisionEnter(Collision collision) {
        // Refreshed first so that a collision in the same frame as a release is judged with the
        // current held state.
        RefreshHeldState();
        // Kinematic mugs are skipped, so only a mug moving under physics can break.
        if (_removed || !_spillArmed || _held || _mugBody == null || _mugBody.isKinematic ||
            collision.contactCount == 0)
            return;

        Collider other = collision.collider;
        GameObject player = GetPlayer();
        // Only static, non-trigger colliders on spillSurfaceLayers count; the player's own
        // colliders and anything with a Rigidbody never break the mug and leave the spill armed.
        if (other == null || other.isTrigger || other.attachedRigidbody != null ||
            (spillSurfaceLayers.value & (1 << other.gameObject.layer)) == 0 ||
            (player != null && other.transform.IsChildOf(player.transform)))
            return;

        ContactPoint contact = collision.GetContact(0);
        Vector3 normal = contact.normal.normalized;
        // A zero-length normal stays zero after normalizing, so this rejects degenerate contacts
        // while any unit normal passes.
        if (normal.sqrMagnitude < 0.5f)
            return;

        // Set before spawning so that later collision callbacks on this mug return early.
        _removed = true;
        _spillArmed = false;
        if (trashPrefab != null)
            SpawnTrash(trashPrefab, transform.position, transform.rotation);
        if (spillPrefab != null) {
            // Aligns the spill's local up with the surface normal after spinning it by a random
            // yaw, so the yaw turns it around that normal.
            Quaternion spillRotation = Quaternion.FromToRotation(Vector3.up, normal) *
                                       Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            // Example: a contact at (0, 0, 0) on a floor with normal (0, 1, 0) and surfaceOffset
            // 0.005 places the spill at (0, 0.005, 0).
            SpawnTrash(spillPrefab, contact.point + normal * Mathf.Max(0f, surfaceOffset), spillRotation);
        }
        RemoveMug();
    }

    private void SpawnTrash(GameObject prefab, Vector3 position, Quaternion rotation) {
        GameObject trash = SaveAssets.Spawn(prefab, position, rotation, null);
        // Spawned with no parent, then moved into the mug's own scene so that it belongs to the
        // same scene as the mug.
        SceneManager.MoveGameObjectToScene(trash, gameObject.scene);
        // The Trash tag lets the Broom's tag check sweep both the broken mug and the spill.
        trash.tag = "Trash";
        trash.SetActive(true);
    }

    private void RemoveMug() {
        _removed = true;
        _spillArmed = false;
        if (_mugBody != null && ItemReturnZone.Instance != null)
            ItemReturnZone.Instance.CancelPendingReturn(_mugBody);
        // Detaches with its world pose kept and hides at once, since Destroy takes effect at the
        // end of the frame; RefreshHeldState ignores the resulting parent change because _removed
        // is already set.
        transform.SetParent(null, true);
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    private void OnDestroy() {
        // Destroys the per-object material created in Awake half a second after the mug itself.
        if (instancedMaterial != null)
            Destroy(instancedMaterial, 0.5f);
    }

    public void CaptureWorld(WorldSaveState.Item state) {
        state.spillArmed = _spillArmed;
        state.drank = _drank;
    }

    public void RestoreWorld(WorldSaveState.Item state) {
        _spillArmed = state.spillArmed;
        _drank = state.drank;
        // _held is cleared and recomputed on the next parent change or collision; a restored armed
        // state breaks the mug on its next qualifying landing.
        _removed = false;
        _held = false;
    }
}
