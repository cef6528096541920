using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// A sealed supply crate. The first upward-facing solid landing after it was
/// carried and dropped destroys it and spawns paper debris plus a seed pack.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public sealed class WorkBox : PickupableItem, IInteractable, IPickupable
{
    [SerializeField][Range(0, 12)] private int paperCount = 5;
    [SerializeField] private GameObject paperTrashPrefab;
    [SerializeField] private GameObject seedPackPrefab;
    [SerializeField] private ParticleSystem burstPrefab;
    [SerializeField] private LayerMask landingLayers = Physics.DefaultRaycastLayers;
    // Stand clear of low walls/seams, while still accepting a slightly tilted
    // floor collider as the first real landing.
    [SerializeField][Range(0f, 1f)] private float minimumUpNormal = 0.6f;

    public InteractionType reqInteractType => InteractionType.Default;
    public GameObject mainObject => gameObject;
    public float needInteractPoints => 1f;
    public float baseScore => 0f;
    public Material instancedMaterial { get; private set; }
    public bool HasSoloUse => false;
    public string AnimationTrigger => string.Empty;
    public HoldType HoldType => HoldType.Big;
    public HoldSocket HoldSoc => HoldSocket.Big;
    public InteractionType usingInteractType => InteractionType.None;

    private Rigidbody _workBoxBody;
    // Whether the box is currently parented under the player.
    private bool _held;
    // True once the box has been released by the player; cleared while held.
    private bool _armed;
    /// <summary>
    /// Once opened, held-state tracking and all further landings are ignored.
    /// </summary>
    private bool _opened;

    private void Awake()
    {
        _workBoxBody = GetComponent<Rigidbody>();
        var renderer = GetComponent<Renderer>();
        if (renderer != null)
            instancedMaterial = renderer.material;
        // Initial held state is taken from the spawn parent, so a box that spawns already held
        // arms itself on its first release.
        RefreshHeldState();
    }

    public InteractionResult Interact(GameObject interactedObj = null) =>
        _opened ? default : new InteractionResult { success = true };

    public InteractionResult Using(string eventName) => default;

    private void OnTransformParentChanged()
    {
        RefreshHeldState();
    }

    private void RefreshHeldState()
    {
        if (_opened)
            return;

        var player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        // Holding means being anywhere under the player hierarchy. Leaving it after having been
        // held arms the box.
        bool held = player != null && transform.IsChildOf(player.transform);
        if (held)
        {
            _armed = false;
            if (_workBoxBody != null)
                ItemReturnZone.Instance?.CancelPendingReturn(_workBoxBody);
        }
        else if (_held)
        {
            _armed = true;
        }
        _held = held;
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Held state is refreshed here too, because a release can reach a collision before
        // OnTransformParentChanged has updated it.
        RefreshHeldState();
        if (_opened || !_armed || _held || _workBoxBody == null || _workBoxBody.isKinematic)
            return;

        var hit = collision.collider;
        var player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        // Only a static solid collider on a landing layer, outside the player,
        // can open the box; the first upward-facing contact opens it.
        if (hit == null || hit.isTrigger || hit.attachedRigidbody != null ||
            (player != null && hit.transform.IsChildOf(player.transform)) ||
            (landingLayers.value & (1 << hit.gameObject.layer)) == 0)
            return;
        for (int i = 0; i < collision.contactCount; i++)
        {
            var contact = collision.GetContact(i);
            // 0.6 is the cosine of about 53°, so slopes up to roughly that tilt count as a
            // landing.
            if (Vector3.Dot(contact.normal, Vector3.up) < minimumUpNormal)
                continue;
            OpenOnLanding(contact.point);
            return;
        }
    }

    private void OpenOnLanding(Vector3 contact)
    {
        // Resolve both item prefabs before recording the one-shot open. A null
        // reference should leave the box reusable.
        if (_opened || paperTrashPrefab == null || seedPackPrefab == null)
            return;
        // Both prefabs are resolved through the save registry before _opened is set. With the
        // default count of 5, papers are spawned 0.32 out from the burst center, 72° apart.
        SaveAssets.Id(paperTrashPrefab);
        SaveAssets.Id(seedPackPrefab);
        _opened = true;
        _armed = false;
        ItemReturnZone.Instance?.CancelPendingReturn(_workBoxBody);

        Vector3 center = contact + Vector3.up * 0.25f;
        // The box is deactivated before spawning, so the new items do not collide with it.
        gameObject.SetActive(false);
        if (burstPrefab != null)
        {
            var burst = Instantiate(burstPrefab, center, Quaternion.identity);
            // The burst and the spawned items are moved into the box's scene, so they belong to
            // its room instead of the active scene.
            SceneManager.MoveGameObjectToScene(burst.gameObject, gameObject.scene);
            burst.Play(true);
            burst.GetComponent<CharacterAudio>()?.PlayCharacterSound("Burst");
            Destroy(burst.gameObject, 4f);
        }

        // The ring radius is 0.048 per paper with a minimum of 0.32. Twelve papers give 0.576.
        float radius = Mathf.Max(0.32f, paperCount * 0.048f);
        for (int i = 0; i < paperCount; i++)
        {
            float angle = i * Mathf.PI * 2f / Mathf.Max(1, paperCount);
            Vector3 outward = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Spawn(paperTrashPrefab, center + outward * radius, Random.rotation,
                outward * 1.1f + Vector3.up * 1.7f);
        }

        Spawn(seedPackPrefab, center + Vector3.up * 0.22f,
            Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), Vector3.up * 1.5f);

        Destroy(gameObject);
    }

    private void Spawn(GameObject prefab, Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        // Spawn through the save asset registry, then move the item into the room.
        var item = SaveAssets.Spawn(prefab, position, rotation, null);
        SceneManager.MoveGameObjectToScene(item, gameObject.scene);
        item.SetActive(true);
        if (!item.TryGetComponent(out Rigidbody body))
            return;
        body.isKinematic = false;
        body.useGravity = true;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.linearVelocity = velocity;
        body.angularVelocity = Random.insideUnitSphere * 4f;
    }

    /// <summary>
    /// Only the armed flag is saved. An opened box no longer exists, so on restore it is always
    /// unopened and not held.
    /// </summary>
    public void CaptureWorld(WorldSaveState.Item state) => state.workBoxArmed = _armed;
    public void RestoreWorld(WorldSaveState.Item state)
    {
        _armed = state.workBoxArmed;
        _held = false;
        _opened = false;
        RefreshHeldState();
    }

    private void OnDestroy()
    {
        if (instancedMaterial != null)
            Destroy(instancedMaterial, 0.5f);
    }
}
