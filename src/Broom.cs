/*
 * Sweeps trash around a point on the broom: each Use shakes the camera, finds colliders within
 * cleanRadius of cleanPoint, and destroys every active SpecialTrash object or object tagged Trash
 * among them. Cleaning time and the cleaning effect are charged and played at most once per sweep,
 * and only when something was removed.
 */
using UnityEngine;

public class Broom : PickupableItem, IInteractable, IPickupable {
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1;
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; } = HoldSocket.Big;
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }

    [SerializeField] private Transform cleanPoint;
    /// <summary>
    /// Radius in world units of the sphere checked around cleanPoint; cleanPoint must be assigned,
    /// because CleanTrash reads it without a check.
    /// </summary>
    [SerializeField] private float cleanRadius = 1.5f;
    [SerializeField] private ParticleSystem cleaningVFX;

    private AudioSource _audioSource;

    private void Awake() {
        mainObject = this.gameObject;
        // Requires a Renderer on the broom itself; .material gives the broom its own material
        // instance.
        instancedMaterial = mainObject.GetComponent<Renderer>().material;

        _audioSource = GetComponent<AudioSource>();
    }

    public InteractionResult Interact(GameObject interactedObj = null) {
        return new InteractionResult() {
            success = true,
            consumeHeldItem = false,
            givePlayerItem = null,
        };
    }

    public InteractionResult Using(string eventName) {
        if (eventName == "Use") {
            CleanTrash();
            // Reports success on every Use, whether or not anything was swept.
            return new InteractionResult() { success = true };
        }

        return new InteractionResult();
    }

    private void CleanTrash() {
        CameraManager.Instance.ShakeCamera(0.01f, 0.3f);

        // Queries every layer, so the tag and component checks below do all of the filtering.
        Collider[] hits = Physics.OverlapSphere(cleanPoint.position, cleanRadius);
        bool cleanedAnything = false;
        foreach (Collider hit in hits) {
            if (hit == null || !hit.gameObject.activeInHierarchy) {
                continue;
            }

            // A collider anywhere under a SpecialTrash object removes that whole object, even if
            // it isn't tagged; otherwise, only a collider whose own object is tagged Trash counts.
            SpecialTrash specialTrash = hit.GetComponentInParent<SpecialTrash>();
            GameObject cleanedTarget = specialTrash != null
                ? specialTrash.gameObject
                : hit.CompareTag("Trash")
                    ? hit.gameObject
                    : null;
            // Several colliders of one SpecialTrash object can be in hits; once the first removes
            // it, the object is inactive and later colliders are skipped here.
            if (cleanedTarget == null || !cleanedTarget.activeInHierarchy) {
                continue;
            }

            // Mark as dead this frame and destroy.
            cleanedTarget.tag = "Untagged";
            // SetActive(false) makes the activeInHierarchy checks fail at once, since Destroy is
            // deferred to the end of the frame.
            cleanedTarget.SetActive(false);
            Object.Destroy(cleanedTarget);
            if (!cleanedAnything) {
                // Time and the effect happen only on the first removed object, so sweeping five
                // pieces costs the same as sweeping one.
                GameManager.Instance.SpendTime("BroomCleaning", 0f);
                cleanedAnything = true;
                cleaningVFX.Play();
            }
        }
    }
}
