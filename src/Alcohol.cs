/*
 * Tracks a drink through three steps with _useCount: the first Use plays the opening sound and
 * particles, the second Use runs Drink, and Finish spawns the empty container, throws it and
 * destroys this object. ConsumeInContext runs Drink and FinishDrink back to back, charging time to
 * a caller-given action, and can start from the unopened or the opened state. Drink does the
 * game-side work through GameManager: time, the main and optional secondary status, and a
 * happiness roll. _useCount is written to saves, and RestoreWorld clears _consumed.
 */
using System;
using UnityEngine;

// Beer, wine and vodka all use this one player-carryable component. On the
// first Use an optional opening effect plays; on the next Use the drink is
// applied. Finish throws the empty container backward.
public class Alcohol : PickupableItem, IInteractable, IPickupable {
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1;
    [field: SerializeField] public float baseScore { get; private set; }
    /// <summary>
    /// Set in Awake from the object's own renderer; Renderer.material gives this object its own
    /// material instance, and the property stays null when there is no renderer.
    /// </summary>
    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }

    [Header("Drink")]
    [Tooltip("Use the SAME status asset for beer, wine and vodka. HappinessSuccessChance = 50.")]
    [SerializeField] private StatusEffectDefinition alcoholEffect;
    [SerializeField] private ParticleSystem foodParticles;
    [Tooltip("Optional effect played on the first Use, for example foam when opening a beer can.")]
    [SerializeField] private ParticleSystem openingParticles;
    /// <summary>
    /// Base minutes handed to GameManager.GetAlcoholDuration together with actionId; the returned
    /// value is how long the main status is applied.
    /// </summary>
    [SerializeField, Min(1)] private int durationMinutes = 60;
    /// <summary>
    /// Must be DrinkBeer, DrinkWine or DrinkVodka for CanConsumeInContext to allow the combined
    /// path; it is also the id charged for time, recorded and used for the happiness roll.
    /// </summary>
    [SerializeField] private string actionId = "DrinkBeer";

    [Header("Optional secondary status")]
    [SerializeField] private StatusEffectDefinition secondaryStatusEffect;
    /// <summary>
    /// 0 disables the secondary status and 1 applies it every time without a random roll.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float secondaryEffectChance;
    [SerializeField, Min(1)] private int secondaryEffectDurationMinutes = 15;

    [Header("Audio")]
    [Tooltip("Use audio on the player or another always-active object so consuming the drink doesn't cut it off.")]
    [SerializeField] private CharacterAudio drinkAudio;
    [SerializeField] private string openingSoundId = "AlcoholOpenBeer";
    [SerializeField] private string drinkingSoundId = "AlcoholDrink";

    [Header("Empty container — thrown on Finish")]
    [SerializeField] private GameObject trashPrefab;
    /// <summary>
    /// The inspector labels this as backward force; FinishDrink negates it, so a value of 1.2
    /// pushes the container 1.2 impulse units against the player's facing.
    /// </summary>
    [SerializeField, Min(0f), InspectorName("Throw Backward Force")] private float throwForwardForce = 1.2f;
    [SerializeField, Min(0f)] private float throwUpForce = 0.8f;
    [SerializeField, Min(0f)] private float throwSpin = 1.5f;

    /// <summary>
    /// Set only by FinishDrink once the container is thrown; it blocks any further Using or
    /// ConsumeInContext on this object before Destroy takes effect.
    /// </summary>
    private bool _consumed;
    /// <summary>
    /// 0 unopened, 1 opened, 2 drunk; FinishDrink needs 2, and this is the value written to saves.
    /// </summary>
    private int _useCount;

    private void Awake() {
        mainObject = gameObject;
        Renderer ownRenderer = mainObject.GetComponent<Renderer>();
        if (ownRenderer != null)
            instancedMaterial = ownRenderer.material;
    }

    /// <summary>
    /// Interacting never changes the drink's state; it always reports success and hands nothing
    /// over.
    /// </summary>
    public InteractionResult Interact(GameObject interactedObj = null) {
        return new InteractionResult() { success = true, consumeHeldItem = false, givePlayerItem = null };
    }

    // Runs the drink and finish steps as one atomic event.
    public bool ConsumeInContext(string timeActionId, float chanceMultiplier) {
        if (!CanConsumeInContext || string.IsNullOrWhiteSpace(timeActionId))
            return false;
        if (!Drink(timeActionId, chanceMultiplier))
            return false;
        FinishDrink();
        return true;
    }

    /// <summary>
    /// Checks up front everything Drink and FinishDrink need, including the trash prefab's root
    /// Rigidbody, so the combined path either runs fully or does nothing. _useCount below 2 lets it
    /// skip the opening Use.
    /// </summary>
    public bool CanConsumeInContext =>
        !_consumed && _useCount < 2 && isActiveAndEnabled && usingInteractType == InteractionType.AlcoholDrink &&
        (actionId == "DrinkBeer" || actionId == "DrinkWine" || actionId == "DrinkVodka") &&
        alcoholEffect != null && trashPrefab != null && trashPrefab.GetComponent<Rigidbody>() != null;

    public InteractionResult Using(string eventName) {
        if (_consumed)
            return new InteractionResult();

        switch (eventName) {
            case "Use":
                // The first Use only opens the drink; no game state changes.
                if (_useCount == 0) {
                    _useCount = 1;
                    PlaySound(openingSoundId);
                    if (openingParticles != null)
                        openingParticles.Play();
                } else if (_useCount == 1) {
                    Drink();
                }
                break;
            case "Finish":
                // Finish before the drink is drunk gets an empty result from FinishDrink and
                // leaves the drink usable.
                return FinishDrink();
        }
        return new InteractionResult();
    }

    private void PlaySound(string id) {
        // Looks up the player's CharacterAudio once and caches it in drinkAudio, so the sound
        // plays from an object that outlives this one.
        if (drinkAudio == null && SceneVariables.Instance != null && SceneVariables.Instance.player != null)
            drinkAudio = SceneVariables.Instance.player.GetComponentInChildren<CharacterAudio>();
        if (drinkAudio != null && !string.IsNullOrWhiteSpace(id))
            drinkAudio.PlayCharacterSound(id);
    }

    private bool Drink(string timeActionId = null, float chanceMultiplier = 1f) {
        GameManager game = GameManager.Instance;
        // All checks come before _useCount changes, so a failed Drink leaves nothing behind but
        // the warning.
        if (game == null || game.StatusEffects == null || alcoholEffect == null || trashPrefab == null ||
            trashPrefab.GetComponent<Rigidbody>() == null) {
            Debug.LogWarning("Alcohol: assign a shared status and a trash prefab with a root Rigidbody.", this);
            return false;
        }
        // Marking the drink as drunk here unlocks FinishDrink; none of the steps below report
        // failure.
        _useCount = 2;
        PlaySound(drinkingSoundId);
        if (foodParticles != null)
            foodParticles.Play();

        int duration = game.GetAlcoholDuration(actionId, durationMinutes);
        if (!string.IsNullOrWhiteSpace(timeActionId)) {
            // Record the drink but charge the supplied action's time.
            game.RecordActionWithoutTime(actionId);
            game.SpendTime(timeActionId, 0f, 1f);
        } else if (!string.IsNullOrWhiteSpace(actionId)) {
            // Normal use charges the drink's own action time.
            game.SpendTime(actionId, 0f, 1f);
        }
        game.ApplyStatusEffect(alcoholEffect, duration);
        // A chance of 1 or more skips the roll, because Random.value can return exactly 1 and
        // would fail the less-than test; with 0.25, the status applies whenever the roll is below
        // 0.25.
        if (secondaryStatusEffect != null && secondaryEffectChance > 0f &&
            (secondaryEffectChance >= 1f || UnityEngine.Random.value < secondaryEffectChance))
            game.ApplyStatusEffect(secondaryStatusEffect, Mathf.Max(1, secondaryEffectDurationMinutes));
        // chanceMultiplier is 1 for a normal Use and the caller's value from ConsumeInContext; the
        // roll is skipped for the EatAntidepressants id.
        if (!string.IsNullOrWhiteSpace(actionId) && actionId != "EatAntidepressants")
            game.TryGetHappyById(actionId, chanceMultiplier);
        return true;
    }

    private InteractionResult FinishDrink() {
        // Only a drunk drink that has not yet been consumed can be finished.
        if (_consumed || _useCount < 2 || trashPrefab == null)
            return new InteractionResult();

        _consumed = true;
        // Spawned at the drink's pose with no parent so it falls freely; reaching _useCount 2
        // through Drink has already checked that the prefab has a root Rigidbody.
        GameObject trash = SaveAssets.Spawn(trashPrefab, transform.position, transform.rotation, null);
        trash.SetActive(true);
        Rigidbody trashBody = trash.GetComponent<Rigidbody>();
        // Forces the spawned body to be dynamic even if the prefab is kinematic.
        trashBody.isKinematic = false;
        trashBody.useGravity = true;
        trashBody.interpolation = RigidbodyInterpolation.Interpolate;
        GameObject player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        Vector3 away = player != null ? player.transform.forward : Vector3.forward;
        // Example: player facing (0, 0, 1), throwForwardForce 1.2 and throwUpForce 0.8 give an
        // impulse of (0, 0.8, -1.2), up and behind the player. Without a player, it is thrown
        // along negative world Z.
        trashBody.AddForce(away * -throwForwardForce + Vector3.up * throwUpForce, ForceMode.Impulse);
        // Adds spin of magnitude throwSpin around a random axis.
        trashBody.AddTorque(UnityEngine.Random.onUnitSphere * throwSpin, ForceMode.Impulse);

        // Detaches from whatever holds it and keeps its world pose, then hides it at once, because
        // Destroy only takes effect at the end of the frame.
        transform.SetParent(null, true);
        gameObject.SetActive(false);
        Destroy(gameObject);
        // consumeHeldItem tells the caller that the held item is used up.
        return new InteractionResult() { success = true, consumeHeldItem = true };
    }

    public void CaptureWorld(WorldSaveState.Item state) { state.alcoholUseCount = _useCount; }

    public void RestoreWorld(WorldSaveState.Item state) {
        // A restored count of 2 lets the next Finish throw the container; _consumed is always
        // cleared so the restored drink can act again.
        _useCount = state.alcoholUseCount;
        _consumed = false;
    }
}
