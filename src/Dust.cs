/*
 * A pickupable item whose single "Use" event ends the day. GameManager is asked to finish the day
 * with a happiness reward and a wake-up effect. Only if the manager accepts does the item play its
 * sound and destroy itself. Use is refused during game over or a day transition. The material copy
 * made in Awake is destroyed, with a short delay, when the object goes away.
 */
using UnityEngine;

public class Dust : PickupableItem, IInteractable, IPickupable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }

    [Header("Consumption — one Use event")]
    [SerializeField, Min(0)] private int happinessReward = 6;
    [Tooltip("Applied after sleep, with its full configured duration.")]
    [SerializeField] private StatusEffectDefinition wakeUpEffect;
    [SerializeField] private CharacterAudio useAudio;
    [SerializeField] private string useSoundId;
    private bool _consumed;

    [field: SerializeField] public bool HasSoloUse { get; private set; } = true;
    [field: SerializeField] public string AnimationTrigger { get; private set; } = "trSEating_3";
    [field: SerializeField] public HoldType HoldType { get; private set; } = HoldType.Small;
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; } = InteractionType.None;

    private void Awake()
    {
        mainObject = gameObject;

        // Reading .material creates a per-object material copy, which OnDestroy frees. The
        // property stays null when no MeshRenderer is found among the children.
        MeshRenderer rend = GetComponentInChildren<MeshRenderer>(true);
        if (rend != null)
            instancedMaterial = rend.material;
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        // Once consumed, plain interaction also returns the default result.
        if (_consumed)
            return default;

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
        // The refused cases leave _consumed false, so the item stays usable once the game leaves
        // game over or the day transition.
        if (manager == null || manager.IsGameOverActive || manager.IsDayTransitionActive)
            return default;
        if (wakeUpEffect == null)
        {
            Debug.LogWarning("Dust: assign the withdrawal effect before consuming.", this);
            return default;
        }

        // Raised before the manager call so that no second consumption can start. It is rolled
        // back if TryFinishDayFromDust refuses, which leaves the item usable for a later attempt.
        _consumed = true;
        if (!manager.TryFinishDayFromDust(happinessReward, wakeUpEffect))
        {
            _consumed = false;
            return default;
        }
        // The sound plays only after the day finish succeeds, so a refused attempt stays silent.
        if (useAudio == null && SceneVariables.Instance != null && SceneVariables.Instance.player != null)
            useAudio = SceneVariables.Instance.player.GetComponentInChildren<CharacterAudio>();
        if (useAudio != null && !string.IsNullOrWhiteSpace(useSoundId))
            useAudio.PlayCharacterSound(useSoundId);

        transform.SetParent(null, true);
        gameObject.SetActive(false);
        Destroy(gameObject);
        return new InteractionResult
        {
            success = true,
            consumeHeldItem = true
        };
    }

    private void OnDestroy()
    {
        // Frees the material copy from Awake half a second later. The check skips this when no
        // MeshRenderer was found.
        if (instancedMaterial != null)
            Destroy(instancedMaterial, 0.5f);
    }
}
