/*
 * A pickupable dose that is consumed once, on the first "Use" event passed to Using. That event
 * plays a sound, spends time for its action and applies a status effect, either for a timed dose
 * or for the definition's own lifetime. It can also grant happiness, and it then removes the
 * object from the scene. GameManager does all the stat changes; this component only checks its
 * setup and chooses which calls to make. Interact always succeeds without consuming anything, so
 * picking the item up and consuming it are separate steps.
 */
using UnityEngine;

public class Drug : PickupableItem, IInteractable, IPickupable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }

    [Header("Consumption — one Use event")]
    [SerializeField] private StatusEffectDefinition statusEffect;
    [SerializeField, Min(1)] private int durationMinutes = 180;
    [Tooltip("Use the definition lifetime (for example, until sleep) instead of a timed dose.")]
    [SerializeField] private bool useStatusLifetime;
    [SerializeField] private string actionId = "EatDrugs";
    [SerializeField] private bool grantHappiness = true;
    [Tooltip("Use audio on the player or another always-active object so consumption doesn't cut it off.")]
    [SerializeField] private CharacterAudio useAudio;
    [SerializeField] private string useSoundId;
    /// <summary>
    /// Set before any side effect, so a second "Use" that arrives while Destroy is still pending
    /// returns the default result instead of applying the effect twice.
    /// </summary>
    private bool _consumed;

    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }

    private void Awake()
    {
        mainObject = gameObject;

        // Also searches inactive children. Reading .material gives this renderer its own material
        // copy; the property stays null when no MeshRenderer exists.
        MeshRenderer rend = GetComponentInChildren<MeshRenderer>(true);
        if (rend != null)
            instancedMaterial = rend.material;
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        return new InteractionResult
        {
            success = true
        };
    }

    public InteractionResult Using(string eventName)
    {
        if (_consumed || eventName != "Use")
            return default;

        var manager = GameManager.Instance;
        // A missing setup logs a warning and leaves _consumed false, so a later "Use" can still
        // succeed once the setup is complete.
        if (manager == null || manager.StatusEffects == null || statusEffect == null)
        {
            Debug.LogWarning("Drug: assign a status effect and an active GameManager before consuming.", this);
            return default;
        }

        _consumed = true;

        // Falls back to the player's CharacterAudio and caches it in the field, so the sound is
        // not tied to this object, which is destroyed below.
        if (useAudio == null && SceneVariables.Instance != null && SceneVariables.Instance.player != null)
            useAudio = SceneVariables.Instance.player.GetComponentInChildren<CharacterAudio>();
        if (useAudio != null && !string.IsNullOrWhiteSpace(useSoundId))
            useAudio.PlayCharacterSound(useSoundId);

        if (!string.IsNullOrWhiteSpace(actionId))
            manager.SpendTime(actionId);

        // A timed dose is clamped to at least one minute; a duration of 0 becomes 1.
        if (useStatusLifetime)
            manager.ApplyStatusEffect(statusEffect);
        else
            manager.ApplyStatusEffect(statusEffect, Mathf.Max(1, durationMinutes));

        // Happiness reuses actionId, so an empty actionId skips both the time spending and the
        // happiness.
        if (grantHappiness && !string.IsNullOrWhiteSpace(actionId))
            manager.TryGetHappyById(actionId);

        // Unparents from the holder while keeping the world pose, and deactivates at once because
        // Destroy only takes effect at the end of the frame. The returned consumeHeldItem tells
        // the caller to clear the held slot.
        transform.SetParent(null, true);
        gameObject.SetActive(false);
        Destroy(gameObject);
        return new InteractionResult
        {
            success = true,
            consumeHeldItem = true
        };
    }
}
