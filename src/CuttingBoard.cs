/*
 * Runs one cutting board through Empty, Ingredient, Ready and Dirty. An accepted raw ingredient is
 * parked on the board, the cook point turns it into the recipe result on the spawn point, and that
 * result spins with a glow until it is taken, which returns the board to Empty. There is no timer:
 * the cook point's callback produces the dish, and its progress callback plays crumbs and a chop
 * sound. SpoilForNewDay turns an uncut ingredient or an uncollected dish into a Dirty board that
 * the clean point resets. State, ingredient ids and the dish id round-trip through JSON in
 * CaptureSave and RestoreSave.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Empty board: player can drop a raw ingredient onto the add-food point.
// Ingredient board: player can use the cooking point to turn it into a dish.
// Ready board: the dish glows and spins until it is picked up.
public class CuttingBoard : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// Saved as its int value, 0 to 3 in declaration order, which RestoreSave checks.
    /// </summary>
    private enum State { Empty, Ingredient, Ready, Dirty }
    [Header("Preparation")]
    [SerializeField] private GameObject _containFood;
    [SerializeField] private GameObject _addFoodPoint;
    [SerializeField] private GameObject _cookPoint;
    [SerializeField] private Transform _spawnPoint;
    [SerializeField] private ParticleSystem cookingCrumbs;
    [SerializeField] private CharacterAudio characterAudio;
    /// <summary>
    /// Holds at most one ingredient, because AddIngridient clears it first.
    /// </summary>
    [SerializeField] private List<GameObject> _addedIngidients = new List<GameObject>();
    [SerializeField, Min(0f)] private float readyRotationSpeed = 18f;

    [Header("Ready food")]
    [SerializeField] private GameObject readyGlow;

    [Header("Spoiled food")]
    [Tooltip("Uses the standard empty-hand interaction; set its required points to 10.")]
    [SerializeField] private InteractPoint cleanPoint;
    [SerializeField] private GameObject rottenVisual;

    private State _state = State.Empty;
    private GameObject _readyMeal;

    /// <summary>
    /// True only while the board still owns the dish on the spawn point.
    /// </summary>
    public bool IsReady => _state == State.Ready && OwnsReadyMeal;
    public bool IsDirty => _state == State.Dirty;
    /// <summary>
    /// Blocked when disabled, during game over or during a day transition; allowed when no
    /// GameManager instance exists.
    /// </summary>
    private bool CanInteract =>
        isActiveAndEnabled
        && (GameManager.Instance == null
            || (!GameManager.Instance.IsGameOverActive && !GameManager.Instance.IsDayTransitionActive));
    /// <summary>
    /// The dish counts as the board's own only while it is a direct child of _spawnPoint, active
    /// and tagged Interactable.
    /// </summary>
    private bool OwnsReadyMeal =>
        _readyMeal != null && _spawnPoint != null && _readyMeal.transform.parent == _spawnPoint
        && _readyMeal.activeSelf && _readyMeal.CompareTag("Interactable");

    /// <summary>
    /// An ingredient is owned while active and anywhere under _containFood, since IsChildOf also
    /// accepts deeper descendants. An item that was moved away or hidden no longer counts, so
    /// DiscardIngredients and FindMatchingRecipe leave it alone.
    /// </summary>
    private bool OwnsIngredient(GameObject item)
    {
        return item != null && _containFood != null && item.activeSelf
            && item.transform.IsChildOf(_containFood.transform);
    }

    private void Awake()
    {
        if (_addedIngidients == null)
        {
            _addedIngidients = new List<GameObject>();
        }

        if (_addFoodPoint != null)
        {
            _addFoodPoint.GetComponent<InteractPoint>().Setup(null, AddIngridient);
        }
        if (_cookPoint != null)
        {
            // Cooking is passed as the main callback and PlayCookingFeedback as the onProgress
            // callback of the cook point's InteractPoint.
            _cookPoint.GetComponent<InteractPoint>().Setup(Cooking, onProgress: PlayCookingFeedback);
        }
        if (cleanPoint != null)
        {
            cleanPoint.Setup(Clean);
        }
    }

    private void OnEnable()
    {
        // Rebuilds every visual from the current state each time the board is enabled.
        RefreshPresentation();
    }

    private void OnDisable()
    {
        // Hides the glow and clears crumbs without touching _state.
        if (readyGlow != null)
            readyGlow.SetActive(false);
        if (cookingCrumbs != null)
            cookingCrumbs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private void Update()
    {
        // Checked each frame so a taken dish frees the board; the dish is spun only while it is
        // still owned.
        ReleaseServedMeal();
        if (IsReady && CanInteract)
            _readyMeal.transform.Rotate(0f, readyRotationSpeed * Time.deltaTime, 0f, Space.World);
    }

    private InteractionResult AddIngridient(GameObject ingredient)
    {
        // Releases a taken dish first so the board can accept a new ingredient in the same call.
        ReleaseServedMeal();

        // Besides the FoodItem and Rigidbody, the ingredient needs a CuttingBoard recipe with a
        // usable result, or it is refused and nothing changes.
        if (!CanInteract || _state != State.Empty || ingredient == null ||
            _containFood == null || _containFood.transform.childCount == 0 || _spawnPoint == null ||
            !ingredient.TryGetComponent(out FoodItem foodItem) ||
            !ingredient.TryGetComponent(out Rigidbody rigidbody) ||
            FindRecipe(foodItem.ingredient) == null)
        {
            return default;
        }

        _addedIngidients.Clear();
        _addedIngidients.Add(ingredient);

        // Parented to the first child of _containFood at zero local pose, then made kinematic and
        // untagged so it stays put and is no longer interactable.
        ingredient.transform.SetParent(_containFood.transform.GetChild(0), false);
        ingredient.transform.localPosition = Vector3.zero;
        ingredient.transform.localRotation = Quaternion.identity;
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        rigidbody.interpolation = RigidbodyInterpolation.None;
        ingredient.tag = "Untagged";
        _state = State.Ingredient;
        RefreshPresentation();
        return new InteractionResult { success = true, consumeHeldItem = true };
    }

    private Recipe FindRecipe(IngredientType ingredient)
    {
        CookingDatabase database = SceneVariables.Instance != null ? SceneVariables.Instance.cookingDatabase : null;
        if (database == null || database.recipes == null)
            return null;

        foreach (Recipe recipe in database.recipes)
        {
            // Only single-ingredient CuttingBoard recipes whose result has both IPickupable and a
            // Rigidbody qualify, and the first one in database order wins.
            if (recipe != null && recipe.stations == StationType.CuttingBoard &&
                recipe.ingredient != null && recipe.ingredient.Count == 1 &&
                recipe.ingredient[0] == ingredient && recipe.result != null &&
                recipe.result.GetComponent<IPickupable>() != null &&
                recipe.result.GetComponent<Rigidbody>() != null)
            {
                return recipe;
            }
        }

        return null;
    }

    private Recipe FindMatchingRecipe()
    {
        // Null unless exactly one ingredient is held and it is still owned by the board.
        return _addedIngidients.Count == 1 && OwnsIngredient(_addedIngidients[0]) &&
               _addedIngidients[0].TryGetComponent(out FoodItem foodItem)
            ? FindRecipe(foodItem.ingredient)
            : null;
    }

    private InteractionResult Cooking()
    {
        // Only a board in the Ingredient state can be cut, and the recipe is checked again in case
        // the ingredient or the database changed since it was added.
        if (!CanInteract || _state != State.Ingredient)
            return default;

        Recipe recipe = FindMatchingRecipe();
        if (recipe == null)
            return default;

        // Spawned under _spawnPoint and then made kinematic, tagged Interactable and activated,
        // which are exactly the conditions OwnsReadyMeal checks.
        GameObject readyMeal = SaveAssets.Spawn(recipe.result,
            _spawnPoint.position, _spawnPoint.rotation, _spawnPoint);
        Rigidbody body = readyMeal.GetComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        body.interpolation = RigidbodyInterpolation.None;
        readyMeal.tag = "Interactable";
        readyMeal.SetActive(true);

        // The ingredient is removed only once the dish is in place.
        DiscardIngredients();
        _readyMeal = readyMeal;
        _state = State.Ready;
        RefreshPresentation();
        if (characterAudio != null)
            characterAudio.PlayCharacterSound("Ready");
        GameManager.Instance?.RecordPreparedMeal(readyMeal);
        // Time is charged only after a successful cut.
        GameManager.Instance?.SpendTime("CookCuttingBoard", 0f, 1f);
        return new InteractionResult { success = true };
    }

    private void PlayCookingFeedback()
    {
        // Feedback plays only while a cut could still succeed, using the same checks Cooking
        // makes.
        if (!CanInteract || _state != State.Ingredient || FindMatchingRecipe() == null)
            return;

        if (cookingCrumbs != null)
        {
            // Stopped and cleared before Play so each progress step restarts the burst.
            cookingCrumbs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            cookingCrumbs.Play(true);
        }
        if (characterAudio != null)
            characterAudio.PlayCharacterSound("Chop");
    }

    private void ReleaseServedMeal()
    {
        // A Ready board whose dish was taken forgets it and returns to Empty; the dish itself is
        // left alone.
        if (_state != State.Ready || OwnsReadyMeal)
            return;

        _readyMeal = null;
        _state = State.Empty;
        RefreshPresentation();
    }

    /// <summary>
    /// An uncut ingredient or an uncollected dish is destroyed and the board turns Dirty. Empty and
    /// Dirty boards are unchanged, and a dish already taken is released first so it is not
    /// destroyed.
    /// </summary>
    public void SpoilForNewDay()
    {
        ReleaseServedMeal();
        if (_state != State.Ingredient && _state != State.Ready)
            return;

        DiscardIngredients();
        if (OwnsReadyMeal)
            Discard(_readyMeal);

        _readyMeal = null;
        _state = State.Dirty;
        RefreshPresentation();
        if (cookingCrumbs != null)
            cookingCrumbs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private void DiscardIngredients()
    {
        foreach (GameObject ingredient in _addedIngidients)
        {
            // Items that have left the board are skipped and not destroyed, yet the list is still
            // emptied.
            if (OwnsIngredient(ingredient))
                Discard(ingredient);
        }
        _addedIngidients.Clear();
    }

    private static void Discard(GameObject item)
    {
        if (item == null)
            return;

        item.SetActive(false);
        // Hidden first because Destroy is deferred to the end of the frame; outside play mode
        // Destroy cannot be used, so DestroyImmediate runs instead.
        if (Application.isPlaying)
            Destroy(item);
        else
            DestroyImmediate(item);
    }

    private InteractionResult Clean()
    {
        // Cleaning only turns a Dirty board back to Empty.
        if (!CanInteract || !IsDirty)
            return default;

        _state = State.Empty;
        RefreshPresentation();
        return new InteractionResult { success = true };
    }

    /// <summary>
    /// The add, cook and clean points follow Empty, Ingredient and Dirty respectively, so at most
    /// one of them is active at a time.
    /// </summary>
    private void RefreshPresentation()
    {
        if (_addFoodPoint != null)
            _addFoodPoint.SetActive(_state == State.Empty);
        if (_cookPoint != null)
            _cookPoint.SetActive(_state == State.Ingredient);
        if (cleanPoint != null)
            cleanPoint.gameObject.SetActive(IsDirty);
        if (rottenVisual != null)
            rottenVisual.SetActive(IsDirty);
        if (readyGlow != null)
            readyGlow.SetActive(IsReady);
    }

    [Serializable]
    private sealed class SaveData
    {
        /// <summary>
        /// CaptureSave writes 1; a snapshot without this field deserializes as 0 and is converted
        /// in RestoreSave.
        /// </summary>
        public int version;
        public int state;
        public string readyMeal;
        public List<string> ingredients = new List<string>();
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 120;

    public string CaptureSave()
    {
        // Released first so a taken dish is saved as an Empty board.
        ReleaseServedMeal();
        SaveData data = new SaveData
        {
            version = 1,
            state = (int)_state,
            readyMeal = OwnsReadyMeal ? WorldSaveState.ItemId(_readyMeal) : ""
        };
        if (_addedIngidients != null)
        {
            foreach (GameObject ingredient in _addedIngidients)
            {
                // Destroyed entries are skipped.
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
        // Null data, newer versions and out-of-range states throw before the board changes.
        if (data == null || data.version > 1 || data.state < 0 || data.state > (int)State.Dirty)
        {
            throw new InvalidOperationException("Invalid cutting board snapshot.");
        }
        if (_addedIngidients == null)
        {
            _addedIngidients = new List<GameObject>();
        }

        _addedIngidients.Clear();
        // Each saved id must resolve to a live item, or the restore throws with that id.
        foreach (string itemId in data.ingredients ?? new List<string>())
        {
            GameObject ingredient = WorldSaveState.FindItem(itemId);
            if (ingredient == null)
            {
                throw new InvalidOperationException("Missing saved ingredient: " + itemId);
            }

            _addedIngidients.Add(ingredient);
        }
        // Validated below only when the saved state is Ready.
        _readyMeal = WorldSaveState.FindItem(data.readyMeal);

        _state = (State)data.state;
        // Version 0 snapshots: an owned ingredient with a matching recipe puts the board in
        // Ingredient, and otherwise every ingredient is dropped back into the world with gravity
        // and the board is left Empty.
        if (data.version == 0)
        {
            if (FindMatchingRecipe() != null)
            {
                _state = State.Ingredient;
            }
            else
            {
                foreach (GameObject ingredient in _addedIngidients)
                {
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
            // Version 1 snapshots must match the world: an Ingredient board needs a recipe for its
            // owned ingredient, and a Ready board needs its dish on the spawn point.
            if (_state == State.Ingredient && FindMatchingRecipe() == null)
                throw new InvalidOperationException("Saved cutting board recipe is unavailable.");
            if (_state == State.Ready && !OwnsReadyMeal)
                throw new InvalidOperationException("Saved cutting board result is unavailable.");
        }

        RefreshPresentation();
    }
}
