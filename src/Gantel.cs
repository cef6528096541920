/*
 * Lets the player work out with a held dumbbell. A Use event either finishes at once, when the
 * player is tired or household mini-games auto-complete, or starts a workout mini-game from the
 * serialized prefab. While the mini-game runs, the item's renderers are hidden and further Use
 * events are ignored. The mini-game manager receives RestoreHeldVisual as its callback, which
 * returns each renderer to its recorded state and clears the playing flag.
 */
using UnityEngine;

public class Gantel : PickupableItem, IInteractable, IPickupable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [SerializeField] private GameObject miniGamePrefab;
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; }

    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public bool HasSoloUse { get; private set; } = true;
    [field: SerializeField] public string AnimationTrigger { get; private set; } = "";
    [field: SerializeField] public HoldType HoldType { get; private set; } = HoldType.Gantel;
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; }
    [field: SerializeField] public InteractionType usingInteractType { get; private set; } = InteractionType.None;
    [SerializeField] private string tooTiredMessage = "Too tired";

    private bool _isPlaying;
    private Renderer[] _renderers;
    private bool[] _rendererVisibility;

    private void Awake()
    {
        mainObject = gameObject;
        var meshRenderer = GetComponentInChildren<MeshRenderer>(true);
        if (meshRenderer != null)
            instancedMaterial = meshRenderer.material;
        _renderers = GetComponentsInChildren<Renderer>(true);
        // One slot per renderer found above, filled with that renderer's enabled state just before
        // it is hidden.
        _rendererVisibility = new bool[_renderers.Length];
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        return new InteractionResult { success = true };
    }

    public InteractionResult Using(string eventName)
    {
        if (eventName != "Use" || _isPlaying)
            return default;

        var scene = SceneVariables.Instance;
        if (scene == null || scene.player == null || GameManager.Instance == null)
            return default;

        // Tiredness is judged from the TiredEffect on the prefab's WorkoutMiniGame component,
        // without instantiating it; with no prefab or no component the player is never treated as
        // tired.
        var trainingGame = miniGamePrefab != null ? miniGamePrefab.GetComponent<WorkoutMiniGame>() : null;
        var statusEffects = GameManager.Instance.StatusEffects;
        bool playerIsTired = trainingGame != null
            && trainingGame.TiredEffect != null
            && statusEffects != null
            && statusEffects.State.Contains(trainingGame.TiredEffect);

        if (playerIsTired || GameManager.Instance.AutoCompleteHouseholdMiniGames)
        {
            var interact = scene.player.GetComponent<PlayerInteractActive>();
            // On this early path the item leaves the player's hands and Use input is blocked for
            // 0.2 seconds. The result still reports success, though no mini-game starts.
            interact?.ReleaseHeldItemForReplacement(gameObject);
            InputManager.BlockUseFor(0.2f);
            if (playerIsTired)
            {
                // The localized text replaces the serialized message only while it still equals
                // the default "Too tired"; any other value is shown as written.
                GameManager.Instance.ShowNotification(tooTiredMessage == "Too tired"
                    ? GameLocalization.Text("gameplay.thought.too_tired")
                    : tooTiredMessage);
            }
            return new InteractionResult { success = true };
        }

        if (miniGamePrefab == null || MiniGameManager.Instance == null ||
            MiniGameManager.Instance.IsPlaying || trainingGame == null)
            return default;

        if (!MiniGameManager.Instance.CanStartMiniGame(miniGamePrefab, scene.player.transform.position, transform))
            return default;

        _isPlaying = true;

        // Temporarily hide the dumbbell while playing
        for (int i = 0; i < _renderers.Length; i++)
        {
            // Visibility is recorded before hiding, so renderers that were already disabled stay
            // disabled after RestoreHeldVisual.
            _rendererVisibility[i] = _renderers[i].enabled;
            _renderers[i].enabled = false;
        }

        MiniGameManager.Instance.StartMiniGame(miniGamePrefab, true,
            scene.player.transform.position, RestoreHeldVisual);

        return new InteractionResult { success = true };
    }

    private void RestoreHeldVisual()
    {
        // Unity's overloaded null check: if the callback arrives after this component was
        // destroyed, nothing is touched.
        if (this == null)
            return;
        for (int i = 0; i < _renderers.Length; i++)
        {
            if (_renderers[i] != null)
                _renderers[i].enabled = _rendererVisibility[i];
        }
        _isPlaying = false;
    }
}
