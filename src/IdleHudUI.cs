/*
 * Fades a set of CanvasGroups out once the player has stayed idle in free gameplay for idleDelay
 * seconds, and fades them back in on activity. Each LateUpdate refreshes the cached player
 * components from SceneVariables and checks for horizontal movement, move input and any action
 * flagged by the input handlers. It then either resets or advances an unscaled idle timer.
 * _visibility moves toward 0 or 1 at a rate set by the fade durations and is shaped with
 * SmoothStep before being written as alpha. Enabling or disabling the component restores full
 * alpha and clears the timer.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
public class IdleHudUI : MonoBehaviour
{
    [Header("Idle fade")]
    [SerializeField] private CanvasGroup[] idleGroups;
    [SerializeField, Min(0.1f)] private float idleDelay = 15f;
    [SerializeField, Min(0f)] private float fadeOutDuration = 1.5f;
    [SerializeField, Min(0f)] private float fadeInDuration = 0.15f;

    private bool _gameplayActionPerformed;
    private float _visibility = 1f;
    private GameObject _player;
    private PlayerData _playerData;
    private PlayerController _movement;
    private PlayerInteractActive _interaction;
    private CharacterController _motor;
    private Vector3 _lastPosition;

    public bool IsIdle { get; private set; }
    public float IdleSeconds { get; private set; }

    private void OnEnable()
    {
        ResetIdle();
        _visibility = 1f;
        ApplyAlpha(1f);
        // These handlers only raise a flag. The next LateUpdate reads the flag as activity and
        // then clears it.
        InputManager.Controls.Player.Use.performed += OnGameplayAction;
        InputManager.Controls.Player.Drop.performed += OnGameplayAction;
        InputManager.Controls.Player.Smartphone.performed += OnGameplayAction;
        InputManager.Controls.Global.Pause.performed += OnGameplayAction;
    }

    private void OnDisable()
    {
        InputManager.Controls.Player.Use.performed -= OnGameplayAction;
        InputManager.Controls.Player.Drop.performed -= OnGameplayAction;
        InputManager.Controls.Player.Smartphone.performed -= OnGameplayAction;
        InputManager.Controls.Global.Pause.performed -= OnGameplayAction;
        _gameplayActionPerformed = false;
        ResetIdle();
        _visibility = 1f;
        ApplyAlpha(1f);
    }

    private void OnGameplayAction(InputAction.CallbackContext context)
    {
        _gameplayActionPerformed = true;
    }

    private void LateUpdate()
    {
        RefreshPlayer();
        bool playerMoved = false;
        if (_player != null)
        {
            Vector3 delta = _player.transform.position - _lastPosition;
            // Only X and Z count, so height changes never reset idleness. The squared threshold is
            // about 0.001 units. _lastPosition updates only when movement passes that threshold,
            // so a slow drift builds up until it does.
            playerMoved = delta.x * delta.x + delta.z * delta.z > 0.000001f;
            if (playerMoved) _lastPosition = _player.transform.position;
        }

        bool freeGameplay = IsPlayerFree();
        bool inputMoved = freeGameplay &&
            InputManager.Controls.Player.Move.ReadValue<Vector2>().sqrMagnitude > 0.0001f;
        // Any state that is not free gameplay resets the timer, so the HUD stays visible during
        // game over, day transitions, pauses, calls and minigames.
        if (!freeGameplay || playerMoved || inputMoved || _gameplayActionPerformed) ResetIdle();
        else
        {
            IdleSeconds += Time.unscaledDeltaTime;
            IsIdle = IdleSeconds >= idleDelay;
        }
        _gameplayActionPerformed = false;

        float targetVisibility = IsIdle ? 0f : 1f;
        float duration = IsIdle ? fadeOutDuration : fadeInDuration;
        // A step of deltaTime/duration means a full change from 0 to 1 takes the fade duration.
        // For example, a 1.5s fade-out at 60 fps moves about 0.011 per frame. A zero duration
        // snaps at once.
        _visibility = duration <= 0f
            ? targetVisibility
            : Mathf.MoveTowards(_visibility, targetVisibility, Time.unscaledDeltaTime / duration);
        // SmoothStep eases the start and end of the alpha change.
        ApplyAlpha(Mathf.SmoothStep(0f, 1f, _visibility));
    }

    private void RefreshPlayer()
    {
        GameObject sceneVariablesPlayer =
            SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        // Components are fetched again only when the player object changes, which avoids calling
        // GetComponent every frame. A new player also restarts the timer.
        if (_player == sceneVariablesPlayer) return;

        _player = sceneVariablesPlayer;
        _playerData = sceneVariablesPlayer != null ? sceneVariablesPlayer.GetComponent<PlayerData>() : null;
        _movement = sceneVariablesPlayer != null ? sceneVariablesPlayer.GetComponent<PlayerController>() : null;
        _interaction = sceneVariablesPlayer != null ? sceneVariablesPlayer.GetComponent<PlayerInteractActive>() : null;
        _motor = sceneVariablesPlayer != null ? sceneVariablesPlayer.GetComponent<CharacterController>() : null;
        if (sceneVariablesPlayer != null) _lastPosition = sceneVariablesPlayer.transform.position;
        ResetIdle();
    }

    private bool IsPlayerFree()
    {
        GameManager gameManager = GameManager.Instance;
        if (gameManager == null || gameManager.IsGameOverActive || gameManager.IsDayTransitionActive ||
            Time.timeScale <= 0f || PhoneCallManager.HasActivity) return false;
        if (MiniGameManager.Instance != null && MiniGameManager.Instance.IsPlaying) return false;
        // If any cached component is missing or disabled, the player counts as not free, so the
        // timer never runs.
        if (_playerData == null || _movement == null || _interaction == null || _motor == null ||
            !_movement.isActiveAndEnabled || !_interaction.isActiveAndEnabled || !_motor.enabled ||
            _playerData.currentPose != PlayerPose.Standing || _playerData.isInteracting ||
            _interaction.IsUsingItem) return false;

        // An enabled SmartPhone or MiniGames action map, or a disabled Move or Use action, means
        // the player is not in free gameplay.
        return InputManager.Controls.Player.Move.enabled && InputManager.Controls.Player.Use.enabled &&
            !InputManager.Controls.SmartPhone.Get().enabled &&
            !InputManager.Controls.MiniGames.Get().enabled;
    }

    private void ResetIdle()
    {
        IdleSeconds = 0f;
        IsIdle = false;
    }

    private void ApplyAlpha(float alpha)
    {
        if (idleGroups == null) return;
        foreach (CanvasGroup group in idleGroups)
            if (group != null) group.alpha = alpha;
    }
}
