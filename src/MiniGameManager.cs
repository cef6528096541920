/*
 * Runs one mini-game at a time, with _currentMiniGame marking the running game. CanStartMiniGame
 * checks the prefab's space requirements at the target spot. StartMiniGame instantiates the game,
 * switches input and UI into mini-game mode and fades in a background. The game's completion
 * callback then runs FinishMiniGame before the caller's onComplete. When the game manager's
 * auto-complete option is on, the space check and play are skipped, and the game is resolved at
 * once.
 */
using UnityEngine;
using PrimeTween;
using UnityEngine.UI;

public class MiniGameManager : MonoBehaviour
{
    [SerializeField] private Transform miniGameWorldContainer;
    [SerializeField] private Transform miniGameUIContainer;
    [SerializeField] private PlayerVisual playerVisual;
    [SerializeField] private UIManager uIManager;
    [SerializeField] private Image minigameBackground;
    GameObject _currentMiniGame;
    private Tween _backgroundTween;
    float _nextSpaceNotification;

    public bool IsPlaying => _currentMiniGame != null;
    public static MiniGameManager Instance;

    private void Awake()
    {
        // A second instance destroys its whole GameObject.
        if (Instance != null && Instance != this) { Destroy(this.gameObject); return; }
        Instance = this;
    }

    public bool CanStartMiniGame(GameObject miniGamePrefab, Vector3 targetPosition, Transform heldItem)
    {
        if (IsPlaying || miniGamePrefab == null || GameManager.Instance == null) return false;
        IMiniGame requirements = miniGamePrefab.GetComponent<IMiniGame>();
        if (requirements == null) return false;
        if (GameManager.Instance.AutoCompleteHouseholdMiniGames) return true;
        // Builds the world rotation and scale the prefab will have once parented under the world
        // container, so the space check tests the same pose that StartMiniGame creates.
        Quaternion rotation = miniGamePrefab.transform.localRotation;
        Vector3 scale = miniGamePrefab.transform.localScale;
        if (miniGameWorldContainer != null)
        {
            rotation = miniGameWorldContainer.rotation * rotation;
            scale = Vector3.Scale(miniGameWorldContainer.lossyScale, scale);
        }
        Transform player = SceneVariables.Instance != null && SceneVariables.Instance.player != null ? SceneVariables.Instance.player.transform : null;
        // Makes physics queries see transforms moved earlier this frame.
        Physics.SyncTransforms();
        // A prefab without SpaceRequirements can never pass this check.
        if (requirements.SpaceRequirements != null && requirements.SpaceRequirements.IsFree(
            targetPosition, rotation, scale, player, heldItem))
            return true;
        // Limits the hint to once per second of unscaled time. Example: calls at 10.0 and 10.4
        // show it once; a call at 11.0 shows it again.
        if (Time.unscaledTime >= _nextSpaceNotification)
        {
            _nextSpaceNotification = Time.unscaledTime + 1f;
            GameManager.Instance.ShowNotification(GameLocalization.Text("gameplay.thought.not_enough_room"));
        }
        return false;
    }

    public void StartMiniGame(GameObject miniGamePrefab, bool hidePlayer, Vector3 targetPosition, System.Action onComplete, System.Action<IMiniGame> configure = null)
    {
        if (GameManager.Instance.AutoCompleteHouseholdMiniGames)
        {
            // Auto-complete path: a throwaway instance is made only when configure is given, so
            // configuration changes that copy and not the prefab asset. Without configure, the
            // prefab's own component is completed directly.
            GameObject probe = configure != null ? Object.Instantiate(miniGamePrefab, targetPosition, miniGamePrefab.transform.rotation, miniGameWorldContainer) : null;
            IMiniGame probeGame = (probe != null ? probe : miniGamePrefab).GetComponent<IMiniGame>();
            if (configure != null) configure(probeGame);
            probeGame.CompleteWithoutPlaying(targetPosition);
            if (probe != null) Destroy(probe);
            onComplete?.Invoke();
            return;
        }

        if (hidePlayer)
        {
            playerVisual.SetMeshVisibility(false);
        }

        _currentMiniGame = Instantiate(miniGamePrefab, miniGameWorldContainer);
        _currentMiniGame.transform.position = targetPosition;
        IMiniGame game = _currentMiniGame.GetComponent<IMiniGame>();
        if (configure != null) configure(game);
        InputManager.StartMiniGame();
        uIManager.InGameUIVisible(false, 0.2f, 0.5f);

        // Stops a fade-out that is still running, so two alpha tweens don't fight over the
        // background.
        if (_backgroundTween.isAlive)
        {
            _backgroundTween.Stop();
        }

        _backgroundTween = Tween.Alpha(minigameBackground, 0.85f, 0.5f, Ease.OutSine);
        _currentMiniGame.SetActive(true);
        // Cleanup runs before onComplete, so the caller already sees IsPlaying as false.
        game.StartGame(miniGameUIContainer, () =>
{
    FinishMiniGame();
    onComplete?.Invoke();
});
    }

    private void FinishMiniGame()
    {
        // Unity's destroyed check: the game's callback can fire after this manager is gone.
        if (this == null) return;

        if (_backgroundTween.isAlive)
        {
            _backgroundTween.Stop();
        }

        // On game over the background is made transparent at once, and the in-game UI is not
        // restored.
        bool gameOver = GameManager.Instance != null && GameManager.Instance.IsGameOverActive;

        if (minigameBackground != null)
        {
            // A tween is used only if the background is active; otherwise alpha is set directly.
            if (!gameOver && minigameBackground.gameObject.activeInHierarchy)
            {
                _backgroundTween = Tween.Alpha(minigameBackground, 0f, 0.5f, Ease.InSine);
            }
            else
            {
                Color c = minigameBackground.color;
                c.a = 0f;
                minigameBackground.color = c;
            }
        }

        if (!gameOver && uIManager != null)
        {
            uIManager.InGameUIVisible(true, 0.2f, 0.5f);
        }

        // The field is cleared before the deferred Destroy, so IsPlaying turns false at once.
        GameObject completedMiniGame = _currentMiniGame;
        _currentMiniGame = null;
        if (completedMiniGame != null) Destroy(completedMiniGame);

        if (playerVisual != null)
        {
            playerVisual.SetMeshVisibility(true);
        }
        InputManager.StopMiniGame(false);
    }
}
