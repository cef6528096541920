/*
 * Runs one pot through a four-state cycle. An accepted raw ingredient is parked inside the pot and
 * a countdown starts. TimeManager.MinutesAdvanced ticks that countdown down, and at zero the
 * recipe result is spawned on the spawn point as a spinning ready meal. Taking that meal away
 * returns the pot to Empty, while SpoilForNewDay turns an unfinished or uncollected pot Dirty
 * until it is cleaned. Every state change ends in RefreshPresentation, which sets interaction
 * points, animator, particles, glow and water tint from _state alone, and CaptureSave and
 * RestoreSave round-trip the state, remaining minutes and world item ids as JSON.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Empty pot: player drops a raw ingredient onto the add-food point.
// Cooking pot: an in-game timer counts down as game minutes advance.
// Dirty pot: player cleans it with the empty-hand dirt interaction.
public class CookingPot : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// Saved as its int value (Empty 0 through Dirty 3), so RestoreSave rejects numbers outside
    /// that range and reordering members changes what saved numbers mean.
    /// </summary>
    private enum State
    {
        Empty,
        Cooking,
        Ready,
        Dirty
    }

    [Header("Cooking")]
    [SerializeField] private GameObject _containFood;
    [SerializeField] private GameObject _addFoodPoint;
    [SerializeField] private Transform _spawnPoint;
    [SerializeField] private ParticleSystem _smokeParticle;
    /// <summary>
    /// Holds at most one ingredient, because AddIngridient clears it before adding.
    /// </summary>
    [SerializeField] private List<GameObject> _addedIngidients = new List<GameObject>();
    /// <summary>
    /// Countdown length in game minutes; AddIngridient also floors it at 1 when starting.
    /// </summary>
    [SerializeField, Min(1)] private int cookingMinutes = 15;

    [Header("Ready meal")]
    [SerializeField] private GameObject readyGlow;
    [SerializeField, Min(0f)] private float readyRotationSpeed = 18f;

    [Header("Dirty pot")]
    [Tooltip("Empty-hand interaction. Its InteractPoint controls the number of cleaning presses.")]
    [SerializeField] private InteractPoint cleanPoint;
    [SerializeField] private Renderer waterRenderer;
    [SerializeField] private Color dirtyWaterColor = new Color(0.27f, 0.24f, 0.09f);
    [SerializeField] private ParticleSystem dirtParticles;
    [SerializeField] private ParticleSystem cleanSplash;

    private State _state = State.Empty;
    private Animator _cookingAnimator;
    private GameObject _readyMeal;
    /// <summary>
    /// Both blocks are built by CacheWater; the clean one keeps the renderer's original values.
    /// </summary>
    private MaterialPropertyBlock _cleanWater;
    private MaterialPropertyBlock _dirtyWater;

    public bool IsCooking => _state == State.Cooking;
    /// <summary>
    /// A Ready state alone is not enough: the meal must still sit on the spawn point, so this is
    /// false between the meal being taken and the next ReleaseServedMeal call.
    /// </summary>
    public bool IsReady => _state == State.Ready && OwnsReadyMeal;
    public bool IsDirty => _state == State.Dirty;
    public int RemainingMinutes { get; private set; }
    /// <summary>
    /// Interaction and cooking are blocked while the component is disabled or during game over or a
    /// day transition; with no GameManager instance they are allowed.
    /// </summary>
    private bool CanInteract =>
        isActiveAndEnabled
        && (GameManager.Instance == null
            || (!GameManager.Instance.IsGameOverActive && !GameManager.Instance.IsDayTransitionActive));
    /// <summary>
    /// The meal counts as the pot's own only while it is a direct child of _spawnPoint, active and
    /// tagged Interactable; once any of these stops holding, ReleaseServedMeal treats it as served.
    /// </summary>
    private bool OwnsReadyMeal =>
        _readyMeal != null && _spawnPoint != null && _readyMeal.transform.parent == _spawnPoint
        && _readyMeal.activeSelf && _readyMeal.CompareTag("Interactable");

    private void Awake()
    {
        // Recreated so the later Clear, Add and foreach calls never meet a null list.
        if (_addedIngidients == null)
        {
            _addedIngidients = new List<GameObject>();
        }

        if (_addFoodPoint != null)
        {
            // AddIngridient is passed as the callback that receives a GameObject; GetComponent is
            // used without a check, so the add-food point must carry an InteractPoint.
            _addFoodPoint.GetComponent<InteractPoint>().Setup(null, AddIngridient);
        }

        if (cleanPoint != null)
        {
            cleanPoint.Setup(Clean);
        }

        if (_containFood != null)
        {
            _cookingAnimator = _containFood.GetComponent<Animator>();
        }

        // Builds the water blocks before OnEnable's first RefreshPresentation needs them.
        CacheWater();
    }

    private void OnEnable()
    {
        // Subscribed only while enabled, so time passing never reaches a disabled pot.
        TimeManager.MinutesAdvanced += OnMinutesAdvanced;
        RefreshPresentation();
    }

    private void OnDisable()
    {
        TimeManager.MinutesAdvanced -= OnMinutesAdvanced;
        // Effects are switched off without changing _state, so OnEnable's RefreshPresentation can
        // bring them back.
        SetParticles(_smokeParticle, false);
        SetParticles(dirtParticles, false);
        if (readyGlow != null)
        {
            readyGlow.SetActive(false);
        }
    }

    private InteractionResult AddIngridient(GameObject ingredient)
    {
        // Runs first so a pot whose meal was just taken is already Empty and can accept this
        // ingredient.
        ReleaseServedMeal();

        // The pot must be Empty, the object must be a FoodItem with a Rigidbody, and _containFood
        // needs a child to hold it; otherwise nothing changes.
        if (!CanInteract || _state != State.Empty || ingredient == null ||
            _containFood == null || _containFood.transform.childCount == 0 || _spawnPoint == null ||
            !ingredient.TryGetComponent(out FoodItem foodItem) ||
            !ingredient.TryGetComponent(out Rigidbody rigidbody))
        {
            return default;
        }

        Recipe recipe = FindRecipe(foodItem.ingredient);
        // The result prefab is checked here because OnMinutesAdvanced later reads its Rigidbody
        // without a null check; a refused ingredient is left untouched.
        if (recipe == null || recipe.result == null || recipe.result.GetComponent<IPickupable>() == null ||
            recipe.result.GetComponent<Rigidbody>() == null)
            return default;

        _addedIngidients.Clear();
        _addedIngidients.Add(ingredient);

        // Parented with worldPositionStays false and then zeroed, so it sits exactly on the origin
        // of _containFood's first child.
        ingredient.transform.SetParent(_containFood.transform.GetChild(0), false);
        ingredient.transform.localPosition = Vector3.zero;
        ingredient.transform.localRotation = Quaternion.identity;

        // Kinematic and untagged so it neither falls out nor counts as interactable while cooking.
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        rigidbody.interpolation = RigidbodyInterpolation.None;
        ingredient.tag = "Untagged";

        _state = State.Cooking;
        // With the default 15, the pot needs 15 advanced minutes before the meal appears.
        RemainingMinutes = Mathf.Max(1, cookingMinutes);
        RefreshPresentation();

        // Success with consumeHeldItem set, since the ingredient now belongs to the pot.
        return new InteractionResult { success = true, consumeHeldItem = true };
    }

    private Recipe FindRecipe(IngredientType ingredient)
    {
        CookingDatabase database = SceneVariables.Instance != null ? SceneVariables.Instance.cookingDatabase : null;
        if (database == null || database.recipes == null)
            return null;

        // Only single-ingredient Pot recipes qualify, and the first match in database order wins,
        // so later duplicates for the same ingredient are ignored.
        foreach (Recipe recipe in database.recipes)
        {
            if (recipe != null && recipe.stations == StationType.Pot &&
                recipe.ingredient != null && recipe.ingredient.Count == 1 && recipe.ingredient[0] == ingredient)
                return recipe;
        }

        return null;
    }

    private Recipe FindMatchingRecipe()
    {
        // Only one live ingredient can match; an empty list or a destroyed object yields null.
        if (_addedIngidients.Count != 1 || _addedIngidients[0] == null)
            return null;

        FoodItem foodItem = _addedIngidients[0].GetComponent<FoodItem>();
        return foodItem != null ? FindRecipe(foodItem.ingredient) : null;
    }

    private void OnMinutesAdvanced(int minutes)
    {
        // Time passing during game over, a day transition, or while Empty, Ready or Dirty has no
        // effect.
        if (!CanInteract || _state != State.Cooking || minutes <= 0)
            return;

        // Clamped at zero: with 5 minutes left and an advance of 10, RemainingMinutes becomes 0
        // and the meal is produced at once.
        RemainingMinutes = Mathf.Max(0, RemainingMinutes - minutes);
        if (RemainingMinutes > 0)
            return;

        Recipe recipe = FindMatchingRecipe();
        // If the recipe is gone from the database or the ingredient was lost, the pot spoils
        // instead of producing a meal.
        if (recipe == null || recipe.result == null)
        {
            SpoilForNewDay();
            return;
        }

        GameObject readyMeal = SaveAssets.Spawn(recipe.result,
            _spawnPoint.position, _spawnPoint.rotation, _spawnPoint);
        Rigidbody body = readyMeal.GetComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        // The Interactable tag and active flag are conditions of OwnsReadyMeal, so from here on
        // the pot recognises the meal as its own.
        readyMeal.tag = "Interactable";
        readyMeal.SetActive(true);

        // The ingredient is destroyed and the meal stored before the state becomes Ready and the
        // visuals refresh.
        DiscardIngredients();
        _readyMeal = readyMeal;
        _state = State.Ready;
        RefreshPresentation();

        if (SceneVariables.Instance != null)
            SceneVariables.Instance.MarkTodayAction("CookPot");
        GameManager.Instance?.RecordPreparedMeal(readyMeal);
    }

    private void Update()
    {
        // Polls each frame for the meal having been taken, then spins it only while it is still
        // owned.
        ReleaseServedMeal();
        if (IsReady && CanInteract)
            _readyMeal.transform.Rotate(0f, readyRotationSpeed * Time.deltaTime, 0f, Space.World);
    }

    private void ReleaseServedMeal()
    {
        // Only a Ready pot that has lost its meal is affected; the taken meal is not destroyed,
        // the pot just forgets it and becomes Empty.
        if (_state != State.Ready || OwnsReadyMeal)
            return;

        _readyMeal = null;
        _state = State.Empty;
        RefreshPresentation();
    }

    /// <summary>
    /// A Cooking pot loses its ingredient and a Ready pot its uncollected meal, both ending Dirty
    /// with no minutes left. Empty and Dirty pots are unchanged, and a meal already taken is
    /// released first so it is not destroyed.
    /// </summary>
    public void SpoilForNewDay()
    {
        ReleaseServedMeal();
        if (_state != State.Cooking && _state != State.Ready)
            return;

        DiscardIngredients();
        if (OwnsReadyMeal)
            Discard(_readyMeal);

        _readyMeal = null;
        RemainingMinutes = 0;
        _state = State.Dirty;
        RefreshPresentation();
    }

    private void DiscardIngredients()
    {
        foreach (GameObject ingredient in _addedIngidients)
        {
            Discard(ingredient);
        }
        _addedIngidients.Clear();
    }

    private static void Discard(GameObject item)
    {
        if (item == null)
            return;

        // Deactivated first because Destroy only takes effect after the current frame; hiding it
        // now also makes OwnsReadyMeal false at once.
        item.SetActive(false);
        Destroy(item);
    }

    private InteractionResult Clean()
    {
        // Only a Dirty pot can be cleaned, and cleaning leads straight back to Empty.
        if (!CanInteract || !IsDirty)
            return default;

        _state = State.Empty;
        RefreshPresentation();
        if (cleanSplash != null)
        {
            // Stopped and cleared before Play so repeated cleans restart the splash from the
            // beginning.
            cleanSplash.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            cleanSplash.Play(true);
        }
        return new InteractionResult { success = true };
    }

    private void CacheWater()
    {
        // Builds the blocks once; later calls return as soon as they exist, and nothing is built
        // without a water renderer.
        if (waterRenderer == null || _cleanWater != null)
            return;

        _cleanWater = new MaterialPropertyBlock();
        _dirtyWater = new MaterialPropertyBlock();
        // Both blocks start as copies of the renderer's current block; only the dirty one is then
        // changed.
        waterRenderer.GetPropertyBlock(_cleanWater);
        waterRenderer.GetPropertyBlock(_dirtyWater);
        // A white base map lets dirtyWaterColor show as a flat tint instead of multiplying an
        // existing texture.
        _dirtyWater.SetTexture("_BaseMap", Texture2D.whiteTexture);
        _dirtyWater.SetColor("_BaseColor", dirtyWaterColor);
    }

    /// <summary>
    /// Every visual is derived from _state alone, so calling this again after any change gives the
    /// same result.
    /// </summary>
    private void RefreshPresentation()
    {
        if (_addFoodPoint != null)
            _addFoodPoint.SetActive(_state == State.Empty);
        if (cleanPoint != null)
            cleanPoint.gameObject.SetActive(IsDirty);
        if (_cookingAnimator != null)
            _cookingAnimator.SetBool("blCook", IsCooking);

        SetParticles(_smokeParticle, IsCooking);
        SetParticles(dirtParticles, IsDirty);

        if (readyGlow != null)
            readyGlow.SetActive(IsReady);

        // Builds the blocks if they do not exist yet; otherwise it returns at once.
        CacheWater();
        if (waterRenderer != null)
            waterRenderer.SetPropertyBlock(IsDirty ? _dirtyWater : _cleanWater);
    }

    private static void SetParticles(ParticleSystem particles, bool play)
    {
        if (particles == null)
            return;

        // Plays only when asked and when the particle object is active in the hierarchy, and a
        // system already playing is left alone so repeated refreshes do not restart it. In every
        // other case it is stopped and cleared.
        if (play && particles.gameObject.activeInHierarchy)
        {
            if (!particles.isPlaying)
                particles.Play(true);
        }
        else
        {
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    [Serializable]
    private sealed class SaveData
    {
        /// <summary>
        /// CaptureSave writes 1; a snapshot with no version field reads back as 0 under JsonUtility
        /// and takes the conversion path in RestoreSave.
        /// </summary>
        public int version;
        public int state;
        public int minutes;
        /// <summary>
        /// World item id of the owned meal, or an empty string when the pot owns none.
        /// </summary>
        public string readyMeal;
        public List<string> ingredients = new List<string>();
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 120;

    public string CaptureSave()
    {
        // Released first so a meal already taken is saved as an Empty pot rather than as a Ready
        // one pointing at a moved item.
        ReleaseServedMeal();
        SaveData data = new SaveData
        {
            version = 1,
            state = (int)_state,
            minutes = RemainingMinutes,
            readyMeal = OwnsReadyMeal ? WorldSaveState.ItemId(_readyMeal) : ""
        };
        if (_addedIngidients != null)
        {
            foreach (GameObject ingredient in _addedIngidients)
            {
                // Destroyed entries are skipped, so the saved list can be shorter than the live
                // one.
                if (ingredient != null)
                {
                    data.ingredients.Add(WorldSaveState.ItemId(ingredient));
                }
            }
        }
        return JsonUtility.ToJson(data);
    }

    public void RestoreSave(string json)
    {
        SaveData data = JsonUtility.FromJson<SaveData>(json);
        // Null data, versions newer than 1 and state numbers outside 0 to 3 throw before anything
        // on the pot changes.
        if (data == null || data.version > 1 || data.state < 0 || data.state > (int)State.Dirty)
        {
            throw new InvalidOperationException("Invalid cooking pot snapshot.");
        }
        if (_addedIngidients == null)
        {
            _addedIngidients = new List<GameObject>();
        }

        _addedIngidients.Clear();
        // Each saved id must resolve to a live item; one missing id throws, leaving the list
        // partly filled and _state unchanged.
        foreach (string itemId in data.ingredients ?? new List<string>())
        {
            GameObject ingredient = WorldSaveState.FindItem(itemId);
            if (ingredient == null)
            {
                throw new InvalidOperationException("Missing saved ingredient: " + itemId);
            }
            _addedIngidients.Add(ingredient);
        }
        // Looked up for any state, but checked below only for a Ready pot.
        _readyMeal = WorldSaveState.FindItem(data.readyMeal);

        _state = (State)data.state;
        // Negative saved minutes are clamped to 0.
        RemainingMinutes = Mathf.Max(0, data.minutes);
        // Version 0 snapshots ignore the saved state: a matching single ingredient restarts
        // cooking from the full cookingMinutes, while anything else is returned to the world and
        // the pot is left Empty.
        if (data.version == 0)
        {
            if (FindMatchingRecipe() != null)
            {
                _state = State.Cooking;
                RemainingMinutes = Mathf.Max(1, cookingMinutes);
            }
            else
            {
                foreach (GameObject ingredient in _addedIngidients)
                {
                    // Unparented with its world position kept, re-tagged and given gravity, so it
                    // drops from where it sat.
                    ingredient.transform.SetParent(null, true);
                    ingredient.tag = "Interactable";
                    if (ingredient.TryGetComponent(out Rigidbody body))
                    {
                        body.isKinematic = false;
                        body.useGravity = true;
                    }                    
                }
                _addedIngidients.Clear();
                _state = State.Empty;
            }
        }
        else
        {
            // Version 1 snapshots must match the live world: a Cooking pot without a recipe or a
            // Ready pot without its meal throws.
            if (_state == State.Cooking && FindMatchingRecipe() == null)
                throw new InvalidOperationException("Saved cooking recipe is unavailable.");
            if (_state == State.Ready && !OwnsReadyMeal)
                throw new InvalidOperationException("Saved ready meal is unavailable.");
        }

        RefreshPresentation();
    }
}
