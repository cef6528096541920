/*
 * Base class for carryable items that can be sent back to a home socket when the GameManager
 * raises a room-cleanup event for their scene. The item's Rigidbody settings and tag are recorded
 * on first enable. ReturnToHome releases the item from the player, moves it and its body onto the
 * socket pose, and restores those recorded settings. The event subscription lasts only from
 * OnEnable to OnDisable, so derived overrides must call the base methods.
 */
using UnityEngine;

public abstract class PickupableItem : MonoBehaviour
{
    [Header("Return on room cleanup")]
    [field: SerializeField] public bool ReturnOnCleanup { get; private set; }
    [field: SerializeField] public Transform HomeSocket { get; private set; }
    [Tooltip("Optional scene hierarchy path for purchased items, whose prefab cannot reference a scene socket.")]
    [SerializeField] private string homeSocketPath;

    private Rigidbody _body;
    private bool _homePhysicsSaved;
    private bool _homeKinematic;
    private bool _homeGravity;
    private RigidbodyInterpolation _homeInterpolation;
    private string _homeTag;

    protected virtual void OnEnable()
    {
        SaveHomePhysics();
        GameManager.OnRoomCleanupRequested += OnRoomCleanup;
    }

    protected virtual void OnDisable()
    {
        GameManager.OnRoomCleanupRequested -= OnRoomCleanup;
    }

    private void SaveHomePhysics()
    {
        // Only the first call records anything, so later enables keep the values from the first
        // one.
        if (_homePhysicsSaved)
            return;
        _body = GetComponent<Rigidbody>();
        _homeTag = gameObject.tag;
        if (_body != null)
        {
            _homeKinematic = _body.isKinematic;
            _homeGravity = _body.useGravity;
            _homeInterpolation = _body.interpolation;
        }
        _homePhysicsSaved = true;
    }

    private void OnRoomCleanup(GameManager manager)
    {
        // Only react to the cleanup of the room this object belongs to.
        if (manager != null && manager.gameObject.scene == gameObject.scene)
            ReturnToHome();
    }

    public bool ReturnToHome()
    {
        var gm = GameManager.Instance;
        if (ReturnOnCleanup && HomeSocket == null && !string.IsNullOrEmpty(homeSocketPath))
        {
            // Resolve the path under the first root object whose name matches
            // the first path segment; no other root is tried.
            int slash = homeSocketPath.IndexOf('/');
            // For "Shelf/Slot/A", the root named "Shelf" is picked and Find resolves "Slot/A"
            // below it; a path without a slash uses the root itself. With no match HomeSocket
            // stays null and the return fails.
            string rootName = slash < 0 ? homeSocketPath : homeSocketPath.Substring(0, slash);
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
            {
                if (root.name != rootName)
                    continue;
                HomeSocket = slash < 0 ? root.transform : root.transform.Find(homeSocketPath.Substring(slash + 1));
                break;
            }
        }
        // Every condition must hold. A socket inside the item's own hierarchy is refused, because
        // moving the item would move the socket with it.
        if (!ReturnOnCleanup || !isActiveAndEnabled || !gameObject.activeInHierarchy ||
            gm == null || !gm.CanTidyRoom || gm.gameObject.scene != gameObject.scene ||
            HomeSocket == null || HomeSocket.gameObject.scene != gameObject.scene ||
            HomeSocket.IsChildOf(transform))
            return false;

        SaveHomePhysics();

        // Release the item from the player's hands before reparenting it.
        var player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        if (player != null && player.TryGetComponent(out PlayerInteractActive interact))
            interact.ReleaseHeldItemForReplacement(gameObject);

        if (_body != null)
        {
            if (ItemReturnZone.Instance != null)
                ItemReturnZone.Instance.CancelPendingReturn(_body);
            ItemPlacementUtility.StopMotion(_body);
            // Interpolation is switched off for the teleport and set back to the recorded value
            // below.
            _body.interpolation = RigidbodyInterpolation.None;
        }

        // Unparenting keeps the world pose; then both the transform and the Rigidbody pose are set
        // to the socket's.
        transform.SetParent(null, true);
        transform.SetPositionAndRotation(HomeSocket.position, HomeSocket.rotation);
        gameObject.tag = _homeTag;

        if (_body != null)
        {
            _body.position = HomeSocket.position;
            _body.rotation = HomeSocket.rotation;
            _body.isKinematic = _homeKinematic;
            _body.useGravity = _homeGravity;
            // Preserve the designer's chosen interpolation.
            _body.interpolation = _homeInterpolation;
        }
        return true;
    }
}
