/*
 * Runs the game-over ending. Begin locks gameplay systems, switches music and visuals to their
 * game-over state, then calls StartCountdown after a reveal or fade. StartCountdown allows limited
 * movement for freeRoamDuration seconds of unpaused real time. When that time runs out,
 * BeginApproach picks the nearest usable ending point and walks the player there with
 * DummyMovement if the path is clear. OnArrived then hands the chosen PlayableDirector to
 * GameOverCutscene. TestCutscene enters the same path with a preselected Director and skips the
 * countdown.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Serialization;

/// <summary>Wakes the player, locks input, then runs the cutscene at the nearest placed point.</summary>
[DisallowMultipleComponent]
public class GameOverController : MonoBehaviour {
    /// <summary>
    /// StartCountdown clamps negative values to zero, so zero starts the approach on the next frame
    /// that is not paused.
    /// </summary>
    [SerializeField, Min(0f), Header("Ending")] float freeRoamDuration = 30f;

    /// <summary>
    /// A point counts only if GetComponentInParent finds an active, enabled Director with an asset.
    /// That Director becomes the cutscene, so a point on the Director itself also works.
    /// </summary>
    [Tooltip("Approach anchors under each cutscene Director, matching the actor's first pose. A Director root is also supported.")]
    [SerializeField] Transform[] endingPoints;
    /// <summary>
    /// Fallback used when the chosen point has no usable Director of its own, or when no point is
    /// found.
    /// </summary>
    [SerializeField] PlayableDirector cutsceneDirector;
    [SerializeField] GameOverCutscene cutscenePresentation;
    /// <summary>
    /// A blank name skips the Animator call. FormerlySerializedAs keeps values saved under the old
    /// field name.
    /// </summary>
    [SerializeField, FormerlySerializedAs("faceLayerName")] string faceBoolParameter = "blFaceGameOver";
    [SerializeField] DummyMovement approachMovement;

    /// <summary>
    /// ResolvePlayerReferences fills unset references from the player object and keeps any that are
    /// already assigned.
    /// </summary>
    [Header("Player")]
    [SerializeField] PlayerController playerController;
    [SerializeField] PlayerData playerData;
    [SerializeField] PlayerInteractActive playerInteraction;
    [SerializeField] PlayerInteract interactionScanner;

    [Header("Presentation")]
    [SerializeField] UIManager uiManager;
    [SerializeField] DepressionVisuals depressionVisuals;
    [SerializeField] DepressionMusic depressionMusic;
    [SerializeField] AlcoholScreenEffect alcoholScreenEffect;
    [SerializeField] GameObject[] hiddenObjects;
    [SerializeField] Animator faceAnimator;
    [SerializeField] GameObject facePhoto;

    [Header("Gameplay")]
    [SerializeField] EnvironmentEventManager environmentEvents;
    [SerializeField] FatigueManager fatigueManager;

    bool _countingDown;
    float _remainingTime;
    PlayerVisual _playerVisual;
    /// <summary>
    /// _testDirector is non-null only after TestCutscene. While it is set, the morning reveal, the
    /// countdown and the walk are all skipped.
    /// </summary>
    PlayableDirector _activeDirector;
    PlayableDirector _testDirector;
    /// <summary>
    /// Temporary walk target. BeginApproach creates it, and ClearApproachTarget destroys it on
    /// arrival or when this component is disabled.
    /// </summary>
    Transform _approachTarget;
    /// <summary>True once the game-over sequence has begun.</summary>
    public bool IsActive { get; private set; }

    /// <summary>Public reaction to the depression effect reaching its terminal state.</summary>
    public void Begin() {
        // Makes Begin run once; repeated calls return here.
        if (IsActive) return;
        IsActive = true;
        InputManager.EnterGameOverMode();
        ResolvePlayerReferences();
        if (fatigueManager != null) {
            fatigueManager.CancelPending();
            fatigueManager.enabled = false;
        }
        if (environmentEvents != null) {
            environmentEvents.EndDay();
            environmentEvents.enabled = false;
        }

        if (uiManager != null) uiManager.EnterGameOver();
        if (hiddenObjects != null) {
            foreach (var obj in hiddenObjects)
                if (obj != null) obj.SetActive(false);
        }
        if (playerInteraction != null) {
            playerInteraction.SetUseEventsSuspended(true);
            playerInteraction.DropHeldItemInstant();
            playerInteraction.enabled = false;
        }
        if (interactionScanner != null) interactionScanner.gameObject.SetActive(false);
        if (playerData != null) {
            playerData.currentPose = PlayerPose.Standing;
            playerData.currentInteractionType = InteractionType.Default;
            playerData.isInteracting = false;
            playerData.interactTarget = null;
        }
        // Keep the controller live during the free roam; InputManager's movement flag still gates it.
        if (playerController != null) playerController.enabled = true;
        if (alcoholScreenEffect != null) alcoholScreenEffect.enabled = false;

        if (depressionMusic != null) depressionMusic.EnterGameOver();
        if (depressionVisuals != null) depressionVisuals.EnterGameOver();

        if (facePhoto != null) facePhoto.SetActive(true);
        if (faceAnimator != null && !string.IsNullOrWhiteSpace(faceBoolParameter)) faceAnimator.SetBool(faceBoolParameter, true);

        // A normal run reveals the morning through GameManager and starts the countdown from its
        // callback. A test run, or a scene without GameManager, uses UIManager.FadeScreen with the
        // same callback instead. With neither, the countdown starts at once.
        if (_testDirector == null && GameManager.Instance != null) {
            GameManager.Instance.RevealGameOverMorning(StartCountdown);
        } else if (uiManager != null) uiManager.FadeScreen(false, StartCountdown);
        else StartCountdown();
    }

    /// <summary>
    /// Prefers the SceneVariables player and falls back to the assigned controller's GameObject.
    /// _playerVisual is always read from the player rather than the Inspector, and stays null if no
    /// player is found.
    /// </summary>
    void ResolvePlayerReferences() {
        var player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        if (player == null && playerController != null) player = playerController.gameObject;
        if (player == null) return;

        if (playerController == null) playerController = player.GetComponent<PlayerController>();
        if (playerData == null) playerData = player.GetComponent<PlayerData>();
        if (playerInteraction == null) playerInteraction = player.GetComponent<PlayerInteractActive>();
        if (approachMovement == null) approachMovement = player.GetComponent<DummyMovement>();
        _playerVisual = player.GetComponent<PlayerVisual>();
    }

    void StartCountdown() {
        // Ignores callbacks that arrive after the component is disabled, or a second time. A test
        // run goes straight to the approach.
        if (!isActiveAndEnabled || _countingDown) return;
        if (_testDirector != null) {
            BeginApproach();
            return;
        }
        InputManager.SetGameOverMovement(true);
        _remainingTime = Mathf.Max(0f, freeRoamDuration);
        _countingDown = true;
    }

    void Update() {
        // Uses unscaled time but stops counting while timeScale is zero or the game is paused. For
        // example, 30 seconds at 60 frames per second takes about 1800 counted frames.
        if (!_countingDown || Time.timeScale <= 0f || PauseController.Instance != null && PauseController.Instance.IsPaused) return;
        _remainingTime -= Time.unscaledDeltaTime;
        if (_remainingTime <= 0f) BeginApproach();
    }

    /// <summary>
    /// Returns the nearest usable point, by horizontal squared distance, that also passes the
    /// clearance cast. If no point is clear, it returns the nearest usable point anyway; with no
    /// usable points it returns null.
    /// </summary>
    Transform FindNearestPoint(Vector3 position) {
        Transform best = null;
        var bestDistance = float.PositiveInfinity;
        Transform fallback = null;
        var fallbackDistance = float.PositiveInfinity;
        if (endingPoints == null) return null;

        // The physics casts during this search must see the current transforms.
        Physics.SyncTransforms();
        foreach (var point in endingPoints) {
            if (point == null) continue;
            var director = point.GetComponentInParent<PlayableDirector>();
            if (director == null || director.playableAsset == null || !director.isActiveAndEnabled) continue;
            // Height is ignored: an offset of (3, 5, 4) gives a squared distance of 25.
            var flatOffset = point.position - position;
            flatOffset.y = 0f;
            var distance = flatOffset.sqrMagnitude;
            if (distance < fallbackDistance) {
                fallback = point;
                fallbackDistance = distance;
            }
            if (distance >= bestDistance || !HasClearApproachToPoint(position, point)) continue;
            best = point;
            bestDistance = distance;
        }

        return best != null ? best : fallback;
    }

    static Vector3 ApproachPosition(Transform point, Vector3 playerPosition) {
        var destination = point.position;
        destination.y = playerPosition.y;
        return destination;
    }

    /// <summary>
    /// The cast is raised by the CharacterController center in world space. Its radius is the
    /// controller radius minus skin width, times the larger horizontal scale, and at least 0.01.
    /// For example, radius 0.5, skin 0.08 and scale 1 give 0.42.
    /// </summary>
    bool HasClearApproachToPoint(Vector3 position, Transform point) {
        var characterController = playerController.GetComponent<CharacterController>();
        var verticalOffset = characterController != null ? playerController.transform.TransformVector(characterController.center) : Vector3.up * 0.9f;
        var scale = playerController.transform.lossyScale;
        var radius = characterController != null ? Mathf.Max(0.01f, characterController.radius - characterController.skinWidth) * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) : 0.3f;
        return HasClearApproach(position + verticalOffset, ApproachPosition(point, position) + verticalOffset, radius);
    }

    bool HasClearApproach(Vector3 from, Vector3 to, float radius) {
        var travel = to - from;
        var distance = travel.magnitude;
        if (distance < 0.001f) return true;
        // Triggers are ignored, and the player's own colliders don't block; any other hit along
        // the path does.
        foreach (var hit in Physics.SphereCastAll(from, Mathf.Max(0.01f, radius), travel / distance, distance, -5, QueryTriggerInteraction.Ignore)) {
            if (!hit.collider.transform.IsChildOf(playerController.transform)) return false;
        }
        return true;
    }

    void BeginApproach() {
        _countingDown = false;
        var nearestPoint = playerController != null ? FindNearestPoint(playerController.transform.position) : null;
        _activeDirector = _testDirector != null ? _testDirector : ResolveCutscene(nearestPoint);

        if (cutscenePresentation == null && _activeDirector != null) cutscenePresentation = _activeDirector.GetComponentInParent<GameOverCutscene>();
        if (playerController == null || _activeDirector == null || _activeDirector.playableAsset == null || cutscenePresentation == null || approachMovement == null || !approachMovement.gameObject.activeInHierarchy) {
            Debug.LogError("Game-over ending requires a player, a PlayableDirector, GameOverCutscene and the player's DummyMovement.", this);
            return;
        }

        InputManager.SetGameOverMovement(false);
        InputManager.Controls.Global.Disable();
        playerController.enabled = false;
        if (_playerVisual != null) _playerVisual.enabled = false;

        // The walk is skipped when there is no point, in a test run, or when the path is blocked
        // from the current position. In those cases the cutscene starts at once.
        if (nearestPoint == null || _testDirector != null || !HasClearApproachToPoint(playerController.transform.position, nearestPoint)) {
            OnArrived();
            return;
        }
        ClearApproachTarget();
        _approachTarget = new GameObject("Game-over approach").transform;
        _approachTarget.SetPositionAndRotation(ApproachPosition(nearestPoint, playerController.transform.position), nearestPoint.rotation);

        approachMovement.enabled = true;
        // If DummyMovement refuses the move, the cutscene starts without the walk.
        if (!approachMovement.MoveTo(_approachTarget, OnArrived)) OnArrived();
    }

    /// <summary>
    /// Uses the point's parent Director when it is active, enabled and has an asset. In every other
    /// case, including a null point, it uses cutsceneDirector.
    /// </summary>
    PlayableDirector ResolveCutscene(Transform point) {
        var pointDirector = point != null ? point.GetComponentInParent<PlayableDirector>() : null;
        return pointDirector != null && pointDirector.playableAsset != null && pointDirector.isActiveAndEnabled ? pointDirector : cutsceneDirector;
    }

    /// <summary>Runs the ending with the selected Director, skipping the free-roam countdown.</summary>
    internal void TestCutscene(PlayableDirector selected) {
        // Runs only in Play mode, before the sequence has begun, and with a Director able to play.
        if (!Application.isPlaying || IsActive || selected == null || selected.playableAsset == null || !selected.isActiveAndEnabled) return;
        _testDirector = selected;
        Begin();
    }

    void OnArrived() {
        if (!isActiveAndEnabled) return;
        approachMovement.enabled = false;
        ClearApproachTarget();
        PlayCutscene();
    }

    void ClearApproachTarget() {
        if (_approachTarget == null) return;
        Destroy(_approachTarget.gameObject);
        _approachTarget = null;
    }

    /// <summary>
    /// Stops a walk in progress and removes its target. The countdown is dropped and does not
    /// resume when the component is enabled again.
    /// </summary>
    void OnDisable() {
        _countingDown = false;
        if (_approachTarget != null && approachMovement != null) approachMovement.StopMovement();
        ClearApproachTarget();
    }

    void PlayCutscene() {
        if (!isActiveAndEnabled) return;
        if (_playerVisual != null) _playerVisual.SetMeshVisibility(false);
        if (facePhoto != null) facePhoto.SetActive(false);

        playerController.Teleport(_activeDirector.transform.position, _activeDirector.transform.rotation);
        var playerCollider = playerController.GetComponent<CharacterController>();
        if (playerCollider != null) playerCollider.enabled = false;

        var camera = CameraManager.Instance;
        if (camera != null) {
            camera.enabled = false;
            if (camera.currentCamera != null) camera.currentCamera.SetActive(false);
        }

        cutscenePresentation.UseDirector(_activeDirector);
        // Hold keeps the final frame after the timeline ends instead of releasing the bound
        // objects. Evaluate applies frame zero immediately.
        _activeDirector.extrapolationMode = DirectorWrapMode.Hold;
        _activeDirector.time = 0d;
        _activeDirector.Play();
        _activeDirector.Evaluate();
    }
}
