/*
 * A held food or drink that is consumed through animation events or directly through ConsumeMeal.
 * "Use" events play sound and particles, and they can treat the first event as opening the
 * package. "Finish" runs FinishConsumption, which drops the optional trash, removes the object and
 * applies the outcome. Meal items report to GameManager.FinishMeal. Other items spend time, may
 * apply a status effect and awake energy, and grant happiness, but only outside game over and day
 * transitions. ConsumeMeal accepts meal items only.
 */
using UnityEngine;

public class SimpleFood : PickupableItem, IInteractable, IPickupable, IMealConsumable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }

    [SerializeField] private ParticleSystem foodParticles;

    private bool _consumed;

    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }
    [SerializeField] private string foodActionId = "EatSimpleFood";
    [Tooltip("Optional stable dish ID for meal variety. Leave empty to use Food Action Id; set different IDs for flavours sharing one action.")]
    [SerializeField] private string foodVarietyId;
    [Header("Optional opening and use feedback")]
    [Tooltip("The drink animation has two Use events: opening first, drinking second.")]
    [SerializeField] private bool firstUseOpens;
    [SerializeField] private ParticleSystem openingParticles;
    [Tooltip("Prefer audio on the player so consuming the item does not cut the sound off.")]
    [SerializeField] private CharacterAudio useAudio;
    [SerializeField] private string openingSoundId;
    [SerializeField] private string useSoundId;
    [Tooltip("Optional empty packaging, dropped when the consumption animation finishes.")]
    [SerializeField] private GameObject trashPrefab;

    [Tooltip("Meals satisfy hunger and count towards overeating. Disable for soft drinks.")]
    [SerializeField] private bool countsAsMeal = true;
    [SerializeField, Min(1)] private int effectDurationMinutes = 90;
    [Header("Optional drink effects")]
    [SerializeField] private StatusEffectDefinition consumptionEffect;
    [Tooltip("Restores awake energy only after fatigue starts. Uses the normal diminishing recovery multiplier.")]
    [SerializeField, Min(0f)] private float awakeEnergyMinutes;
    /// <summary>
    /// Counts "Use" events only when firstUseOpens is set: 0 before opening, 1 after opening and 2
    /// after the drinking event. Otherwise it stays 0.
    /// </summary>
    private int _useCount;

    public string FoodActionId => foodActionId;
    /// <summary>
    /// Items that are not meals, such as soft drinks, can never be consumed through ConsumeMeal,
    /// only through "Finish".
    /// </summary>
    public bool CanConsumeMeal => countsAsMeal && !_consumed;

    public bool ConsumeMeal(string timeActionId, float chanceMultiplier)
    {
        if (!CanConsumeMeal)
            return false;

        GameManager gameManager = GameManager.Instance;
        if (gameManager == null || gameManager.IsGameOverActive || gameManager.IsDayTransitionActive)
            return false;

        return FinishConsumption(timeActionId, chanceMultiplier).success;
    }

    private void Awake()
    {
        mainObject = gameObject;

        MeshRenderer rend = GetComponentInChildren<MeshRenderer>(true);
        if (rend != null)
            instancedMaterial = rend.material;
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        Debug.Log("UsedBox!");

        return new InteractionResult
        {
            success = true,
            consumeHeldItem = false,
            givePlayerItem = null
        };
    }

    public InteractionResult Using(string eventName)
    {
        if (_consumed)
            return default;

        switch (eventName)
        {
            case "Use":
                // After the opening and drinking events, further "Use" events are ignored until
                // "Finish".
                if (firstUseOpens && _useCount >= 2)
                    return default;
                // The post-increment compares the old value, so only the very first "Use" takes
                // the opening branch. A count of 0 opens and becomes 1; a count of 1 falls through
                // to drinking and becomes 2. With firstUseOpens off, the && stops the increment.
                if (firstUseOpens && _useCount++ == 0)
                {
                    PlaySound(openingSoundId);
                    if (openingParticles != null)
                        openingParticles.Play();
                    return default;
                }
                PlaySound(useSoundId);
                if (foodParticles != null)
                    foodParticles.Play();
                return default;

            case "Finish":
                return FinishConsumption();

            default:
                return default;
        }
    }

    private InteractionResult FinishConsumption(string timeActionId = null, float chanceMultiplier = 1f)
    {
        if (_consumed)
            return default;

        _consumed = true;

        // The trash spawns at the item's current pose, before the item is unparented and
        // destroyed.
        SpawnTrash();
        transform.SetParent(null, true);

        gameObject.SetActive(false);
        Destroy(gameObject);

        GameManager gameManager = GameManager.Instance;
        // Meal items call FinishMeal whenever a manager exists. The game-over and transition
        // checks apply only to the branch for items that are not meals.
        if (countsAsMeal)
            gameManager?.FinishMeal(foodActionId, foodVarietyId, timeActionId, chanceMultiplier);
        else if (gameManager != null && !gameManager.IsGameOverActive && !gameManager.IsDayTransitionActive)
        {
            // Both the time spending and the happiness use foodActionId.
            gameManager.SpendTime(foodActionId);
            if (consumptionEffect != null)
                gameManager.ApplyStatusEffect(consumptionEffect, effectDurationMinutes);
            if (awakeEnergyMinutes > 0f)
                gameManager.AddAwakeEnergyIfTired(awakeEnergyMinutes);
            gameManager.TryGetHappyById(foodActionId);
        }

        Debug.Log(name + " Finished");

        return new InteractionResult
        {
            success = true,
            consumeHeldItem = true,
            givePlayerItem = null
        };
    }

    private void PlaySound(string id)
    {
        // Blank IDs play nothing and skip the player lookup.
        if (string.IsNullOrWhiteSpace(id))
            return;
        // The player's CharacterAudio is looked up on first need and cached in useAudio for later
        // sounds.
        if (useAudio == null && SceneVariables.Instance != null && SceneVariables.Instance.player != null)
            useAudio = SceneVariables.Instance.player.GetComponentInChildren<CharacterAudio>();
        if (useAudio != null)
            useAudio.PlayCharacterSound(id);
    }

    private void SpawnTrash()
    {
        if (trashPrefab == null)
            return;

        GameObject trash = SaveAssets.Spawn(trashPrefab, transform.position, transform.rotation);
        trash.SetActive(true);
        // A Rigidbody on the trash, if there is one, gets physics turned on so the trash falls
        // from where the item was; without one, the trash stays where it spawned.
        if (trash.TryGetComponent(out Rigidbody body))
        {
            body.isKinematic = false;
            body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
        }
    }
}
