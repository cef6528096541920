/*
 * A plate of food that can be eaten in two ways. Through the held-item animation, "Use" starts the
 * particles and "Finish" consumes the plate. Through ConsumeMeal, the call first refuses during
 * game over or a day transition. Both paths end in FinishConsumption, which removes the object and
 * reports the meal to GameManager. ConsumeMeal also passes the caller's time action ID and chance
 * multiplier.
 */
using UnityEngine;

public class PlateFood : PickupableItem, IInteractable, IPickupable, IMealConsumable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }

    [SerializeField] private ParticleSystem foodParticles;

    private bool _consumed;
    [SerializeField] private string foodActionId = "EatHomemadeFood";
    [Tooltip("Optional stable dish ID for meal variety. Leave empty to use Food Action Id.")]
    [SerializeField] private string foodVarietyId;

    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }

    /// <summary>
    /// True until the plate has been consumed once.
    /// </summary>
    public bool CanConsumeMeal => !_consumed;

    public bool ConsumeMeal(string timeActionId, float chanceMultiplier)
    {
        if (!CanConsumeMeal)
            return false;

        GameManager gameManager = GameManager.Instance;
        if (gameManager == null || gameManager.IsGameOverActive || gameManager.IsDayTransitionActive)
            return false;

        // The result is false if FinishConsumption returned default because the plate was already
        // consumed.
        return FinishConsumption(timeActionId, chanceMultiplier).success;
    }

    private void Awake()
    {
        mainObject = gameObject;

        Renderer rend = mainObject.GetComponent<Renderer>();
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
        // Once consumed, every animation event returns the default result.
        if (_consumed)
            return default;

        switch (eventName)
        {
            case "Use":
                foodParticles.Play();
                return default;

            case "Finish":
                return FinishConsumption();

            default:
                return default;
        }
    }

    /// <summary>
    /// The animation path relies on these defaults: no time action ID and a multiplier of 1.
    /// </summary>
    private InteractionResult FinishConsumption(string timeActionId = null, float chanceMultiplier = 1f)
    {
        if (_consumed)
            return default;

        // Set first, so a repeated "Finish" or ConsumeMeal returns default.
        _consumed = true;

        transform.SetParent(null, true);

        gameObject.SetActive(false);
        // Destroy only takes effect at the end of the frame, so the FinishMeal call below still
        // runs with this component's fields.
        Destroy(gameObject);

        // foodVarietyId is passed even when it is empty; the field's tooltip says the action ID
        // then identifies the dish.
        GameManager.Instance.FinishMeal(foodActionId, foodVarietyId, timeActionId, chanceMultiplier);


        Debug.Log(name + " Finished");

        return new InteractionResult
        {
            success = true,
            consumeHeldItem = true,
            givePlayerItem = null
        };
    }
}
