using PrimeTween;
using Project.Utilities;
using UnityEngine;
using UnityEngine.UI;

// <summary>Plays a meal eaten at the computer behind a short video and a fade.</summary>
public sealed class MealAtComputer : MonoBehaviour
{
    // <summary>Interaction point that starts the computer meal.</summary>
    [SerializeField] private InteractPoint mealPoint;
    // <summary>Opens and closes the computer for the presentation.</summary>
    [SerializeField] private PC_Model model;
    // <summary>Owns temporary video-player cancellation and focus navigation.</summary>
    [SerializeField] private PC_Main pc;
    // <summary>Socket that holds the food while it is eaten.</summary>
    [SerializeField] private Transform foodSocket;
    // <summary>Reaction-video window.</summary>
    [SerializeField] private GameObject youtubeWindow;
    // <summary>Full-screen fade surface.</summary>
    [SerializeField] private Image fadeUI;
    // <summary>Short delay before the fade begins.</summary>
    [SerializeField, Min(0f)] private float previewDuration = 1.2f;
    // <summary>Fade-in and fade-out duration.</summary>
    [SerializeField, Min(0.1f)] private float fadeDuration = 1.5f;
    // <summary>Time spent fully black while the physical food swaps.</summary>
    [SerializeField, Min(0f)] private float blackScreenHold = 1f;
    // <summary>Time action charged after a successful hidden meal.</summary>
    [SerializeField] private string timeActionId = "PC_Eat";
    // <summary>Extra craving pressure for this distracted eating pattern.</summary>
    [SerializeField, Min(0f)] private float chanceMultiplier = 2f;

    // <summary>Running presentation sequence.</summary>
    private Sequence _sequence;
    // <summary>Food being eaten behind the fade.</summary>
    private GameObject _food;
    // <summary>Consumption contract for the current food.</summary>
    private IMealConsumable _meal;
    // <summary>Player hand controller that owns the held-item reference.</summary>
    private PlayerInteractActive _hands;
    // <summary>All food colliders disabled while held in the meal socket.</summary>
    private Collider[] _colliders;
    // <summary>Original colliders states for safe cancellation.</summary>
    private bool[] _colliderStates;
    // <summary>Prevents overlapping meal sequences.</summary>
    private bool _running;
    // <summary>Marks that the simulation mutation already happened once.</summary>
    private bool _committed;
    // <summary>Whether the physical food swap already happened.</summary>
    private bool _revealing;

    private void Awake()
    {
        mealPoint.Setup(null, StartMeal, null);
    }

    /// <summary>Starts the computer meal when the held food can be eaten here.</summary>
    private InteractionResult StartMeal(GameObject food)
    {
        GameManager gameManager = GameManager.Instance;
        if (_running || gameManager == null
            || gameManager.IsGameOverActive || gameManager.IsDayTransitionActive
            || pc == null || pc.IsOpen || model == null || foodSocket == null || youtubeWindow == null || fadeUI == null)
            return default;

        if (food == null
            || !food.TryGetComponent(out IPickupable pickupable)
            || !InteractionRules.Matches(mealPoint.reqInteractType, pickupable.usingInteractType, true)
            || !food.TryGetComponent(out IMealConsumable meal)
            || !meal.CanConsumeMeal)
            return default;
        // <summary>Hands own the held-item reference, so the food moves into the socket through them.</summary>
        PlayerInteractActive hands = SceneVariables.Instance?.player?.GetComponent<PlayerInteractActive>();
        // The transfer is the last check that can fail, so nothing has been changed on this object
        // or the food before it succeeds.
        if (hands == null || !hands.TryTransferHeldItem(food, foodSocket))
            return default;

        _running = true;
        // Reset per meal because the flags from a previous meal may still hold their final values.
        _committed = false;
        _revealing = false;
        _food = food;
        _meal = meal;
        _hands = hands;
        // Includes inactive children so colliders switched off at this moment are still recorded
        // and restored to off later.
        _colliders = food.GetComponentsInChildren<Collider>(true);
        _colliderStates = new bool[_colliders.Length];
        for (int i = 0; i < _colliders.Length; i++)
        {
            _colliderStates[i] = _colliders[i].enabled;
            _colliders[i].enabled = false;
        }

        SetMealPointAvailable(false);
        model.OpenPC();
        // Registering CancelMeal means closing the app or the computer from input hands the food
        // back through this script.
        pc.BeginExternalApp(this, CancelMeal);
        youtubeWindow.SetActive(true);
        // Starts transparent so the first tween always fades up from zero, even if an earlier stop
        // left a partial alpha.
        SetFade(0f);
        // Timeline with the defaults: 1.2s delay, 1.5s fade in, swap, 1s black hold, 1.5s fade
        // out, then commit, 5.2s in total.
        _sequence = Sequence.Create()
            .ChainDelay(previewDuration)
            .Chain(Tween.Alpha(fadeUI, 1f, fadeDuration, Ease.InSine))
            // <summary>The physical food swaps while the screen is fully black.</summary>
            .ChainCallback(PrepareMealUnderFade)
            .ChainDelay(blackScreenHold)
            .Chain(Tween.Alpha(fadeUI, 0f, fadeDuration, Ease.OutSine))
            .ChainCallback(CommitMealAfterFade);
        // Reports the held item as consumed; the food is already parented to the socket, not in
        // the player's hands.
        return new InteractionResult { success = true, consumeHeldItem = true };
    }

    private void PrepareMealUnderFade()
    {
        // Each step re-checks state because the sequence can still fire after a cancel or a state
        // change partway through.
        if (!_running || _revealing || _food == null)
        {
            CancelMeal();
            return;
        }

        GameManager gameManager = GameManager.Instance;
        if (gameManager == null || gameManager.IsGameOverActive || gameManager.IsDayTransitionActive)
        {
            CancelMeal();
            return;
        }

        // Unregisters before ClosePC so closing the computer does not call CancelMeal and return
        // food that is about to be eaten.
        pc.UnregisterAppCancellation(this);
        pc.ClosePC();
        _revealing = true;
        _food.SetActive(false);
        // Blocks use for the rest of the presentation (black hold plus fade out, 2.5s with
        // defaults) after the computer has closed.
        InputManager.BlockUseFor(blackScreenHold + fadeDuration);
    }

    private void CommitMealAfterFade()
    {
        if (!_running || !_revealing || _committed || _food == null)
        {
            CancelMeal();
            return;
        }

        GameManager gameManager = GameManager.Instance;
        if (gameManager == null || gameManager.IsGameOverActive || gameManager.IsDayTransitionActive)
        {
            CancelMeal();
            return;
        }

        // Set before ConsumeMeal so a cancel reached during the call leaves the food alone instead
        // of handing it back.
        _committed = true;
        if (!_meal.ConsumeMeal(timeActionId, chanceMultiplier))
        {
            // A refused consumption counts as nothing eaten, so the cancel path below gives the
            // food back.
            _committed = false;
            CancelMeal();
            return;
        }

        // Clearing these before FinishPresentation keeps later cancels from touching food that has
        // now been eaten.
        _food = null;
        _meal = null;
        FinishPresentation();
    }

    private void CancelMeal()
    {
        // Idempotent: OnDisable, the computer's cancel hook and the sequence steps can all reach
        // this, and only the first call acts.
        if (!_running) return;
        _running = false;
        if (_sequence.isAlive) _sequence.Stop();
        if (pc != null) pc.UnregisterAppCancellation(this);
        // Food is restored only if consumption never went through; committed food stays hidden.
        if (!_committed && _food != null)
        {
            RestoreColliders();
            _food.transform.SetParent(null);
            _food.SetActive(true);
            // <summary>Closing the app returns the untouched food rather than punishing the interrupted player.</summary>
            if (_hands == null || !_hands.TryReceiveItem(_food))
            {
                // When the hands cannot take the food back, it is dropped into the world as a free
                // physics object the player can pick up.
                _food.tag = "Interactable";
                if (_food.TryGetComponent(out Rigidbody body))
                {
                    body.isKinematic = false;
                    body.useGravity = true;
                    body.interpolation = RigidbodyInterpolation.Interpolate;
                }
            }
        }
        // <summary>Give input back only while play is alive; the day-edge path already owns final PC teardown.</summary>
        GameManager gameManager = GameManager.Instance;
        // With restoreInput false, a day transition or game over leaves input mode to its own
        // teardown.
        if (pc != null && pc.IsOpen) pc.ClosePC(gameManager != null && !gameManager.IsDayTransitionActive && !gameManager.IsGameOverActive);
        FinishPresentation();
    }

    private void RestoreColliders()
    {
        if (_colliders == null) return;
        for (int i = 0; i < _colliders.Length; i++)
        {
            // <summary>`Component.enabled` is pseudo-null after destruction, so use Unity's null semantics.</summary>
            if (_colliders[i] != null) _colliders[i].enabled = _colliderStates[i];
        }
    }

    private void FinishPresentation()
    {
        _running = false;
        if (youtubeWindow != null) youtubeWindow.SetActive(false);
        SetFade(0f);
        // Re-enables the meal point on every exit path, success or cancel, so it is never left
        // faded out.
        SetMealPointAvailable(true);
        _food = null;
        _meal = null;
        _hands = null;
        _colliders = null;
        _colliderStates = null;
    }

    /// <summary>Sets the alpha of the fade surface.</summary>
    private void SetFade(float alpha)
    {
        if (fadeUI == null) return;
        Color color = fadeUI.color;
        color.a = alpha;
        fadeUI.color = color;
    }

    private void SetMealPointAvailable(bool available)
    {
        if (mealPoint == null) return;
        mealPoint.FadeInteract(!available);
        // <summary>Guard the role collider’s optional absence explicitly.</summary>
        if (mealPoint.TryGetComponent(out Collider collider)) collider.enabled = available;
    }

    /// <summary>
    /// Cancels any running meal if this component goes inactive, so the food is handed back and the
    /// computer closed.
    /// </summary>
    private void OnDisable()
    {
        CancelMeal();
    }
}
