/*
 * Drives the player's CharacterController from the Move input action. Input callbacks only store
 * the raw vector; Update is skipped while Time.timeScale is zero and branches on
 * PlayerData.currentPose. Standing moves the player relative to the camera with smoothed input and
 * acceleration, and turns them toward any interaction target. Bed roll turns with left and right
 * and travels along the player's own heading. Both paths add a fixed downward gravity velocity,
 * cap speed by GameManager's movement multiplier, and are reset by Teleport and OnDisable so stale
 * input does not carry over.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Smoothed bed-roll turn value, exposed read-only; it lerps toward move.x and is reset to zero
    /// on teleport and on disable.
    /// </summary>
    public float CurrentTurn => currentTurn;

    public float speed = 4f;
    public float gravity = -20f;
    /// <summary>
    /// Raw vector from the last Move callback; a cancel event reads zero.
    /// </summary>
    private Vector2 move;
    public GameObject currentCamera;

    // Camera-relative axes, refreshed each movement frame.
    private Vector3 camForward, camRight;
    /// <summary>
    /// Standing rates in speed units per second. With multiplier 1, going from 0 to speed 4 takes
    /// 0.4 s at 10/s, and stopping takes 0.08 s at 50/s.
    /// </summary>
    private float acceleration = 10f, decelaration = 50f;
    private float currentSpeed = 0f;
    /// <summary>
    /// Eased toward move in Update; this value, not move, drives standing movement.
    /// </summary>
    private Vector2 currentMove;
    private float currentMoveInput = 0f;
    private float currentTurn = 0f;
    private CharacterController _controller;
    private PlayerData _playerData;

    [Header("Bed Movement")]
    [SerializeField] private float bedrollSpeed = 1.5f;
    [SerializeField] private float bedrollAcceleration = 2f;
    [SerializeField] private float bedrollDeceleration = 1f;
    [SerializeField] private float bedrollTurnSpeed = 90f;

    /// <summary>Moves the player to the given position and rotation immediately and clears the
    /// smoothed input state so the new room/camera cannot inherit drift.</summary>
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        // Looked up here as well because Teleport can run before Start assigns it.
        if (_controller == null) _controller = GetComponent<CharacterController>();
        bool controllerWasEnabled = _controller != null && _controller.enabled;
        // An enabled CharacterController can overwrite a direct position change, so it is switched
        // off while the transform is set.
        if (controllerWasEnabled) _controller.enabled = false;
        transform.SetPositionAndRotation(position, rotation);
        move = Vector2.zero;
        currentMove = Vector2.zero;
        currentSpeed = 0f;
        currentMoveInput = 0f;
        currentTurn = 0f;
        if (controllerWasEnabled) _controller.enabled = true;
        // Refreshing and re-reading the camera makes the next movement use the new view's axes.
        if (CameraManager.Instance != null)
        {
            CameraManager.Instance.RefreshAfterTeleport();
            currentCamera = CameraManager.Instance.currentCamera;
        }
    }

    private void OnEnable()
    {
        // Subscribed only while the object is active in the scene.
        InputManager.Controls.Player.Move.performed += OnMove;
        InputManager.Controls.Player.Move.canceled   += OnMove;
    }

    private void OnDisable()
    {
        InputSystem_Actions.PlayerActions pa = InputManager.Controls.Player;
        pa.Move.performed -= OnMove;
        pa.Move.canceled   -= OnMove;
        // Remove held direct-input state that will never receive its release event while disabled.
        move = currentMove = Vector2.zero;
        currentSpeed = currentMoveInput = currentTurn = 0f;
    }

    public void OnMove(InputAction.CallbackContext context)
    {
        // The camera is captured only when input changes, so after a camera switch with input
        // held, the old axes stay in use until the next callback or teleport.
        currentCamera = CameraManager.Instance.currentCamera;
        move = context.ReadValue<Vector2>();
    }

    private void Start()
    {
        _controller   = GetComponent<CharacterController>();
        currentCamera = CameraManager.Instance.currentCamera;
        _playerData = gameObject.GetComponent<PlayerData>();
    }

    private void Update()
    {
        // Pause changes Time.timeScale without disabling PlayerController.
        if (Time.timeScale == 0f) return;

        // _playerData is set in Start; poses other than these two do nothing here.
        switch (_playerData.currentPose)
        {
            case PlayerPose.Standing:
                // Discard held input while the move action is disabled; its release event will not arrive.
                if (!InputManager.Controls.Player.Move.enabled)
                {
                    move = currentMove = Vector2.zero;
                    currentSpeed = 0f;
                }
                // Interacting blocks walking unless the phone-call exception is active.
                if (!_playerData.isInteracting || InputManager.CanMoveDuringPhoneCall)
                {
                    // At 60 fps, 15·dt covers 25% of the remaining gap to the raw input each
                    // frame.
                    currentMove = Vector2.Lerp(currentMove, move, 15f * Time.deltaTime);
                    MovePlayer();
                }
                if (!InputManager.CanMoveDuringPhoneCall) RotateToInteract();
                break;
            case PlayerPose.BedRoll:
                Bedroll();
                break;
        }
    }

    public void MovePlayer()
    {
        UpdateCamData();
        Vector3 dir = new Vector3(currentMove.x, 0f, currentMove.y);
        // Keeps diagonal input from moving faster: (1,1) has length 1.41 and becomes length 1.
        dir = Vector3.ClampMagnitude(dir, 1f);
        // Make the character move in camera direction instead of in the Y axis.
        dir = (camForward * dir.z + camRight * dir.x);

        if (dir.sqrMagnitude > 0.001f) {
            currentSpeed += acceleration * Time.deltaTime;
            // At 60 fps, a factor of 10·dt turns the player through about a sixth of the remaining
            // angle per frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), 10f * Time.deltaTime);
        }
        else currentSpeed -= decelaration * Time.deltaTime;

        // Top speed is scaled by the game's current movement multiplier.
        float playerSpeed = speed * GameManager.Instance.MovementSpeedMultiplier;
        // The clamp also keeps currentSpeed from going below zero after deceleration.
        currentSpeed = Mathf.Clamp(currentSpeed, 0f, playerSpeed);
        Vector3 velocity = dir * currentSpeed;
        // Vertical velocity is replaced by the fixed gravity value each frame rather than
        // accumulated, so with -20 the controller is pushed down 20 units per second.
        velocity.y = gravity; 
        _controller.Move(velocity * Time.deltaTime); 
    }

    private void Bedroll()
    {
        // Rotate player using left and right
        currentTurn = Mathf.Lerp(currentTurn, move.x, 5f * Time.deltaTime);
        // Forward and back input eases more slowly than turning, at 3 per second against 5.
        currentMoveInput = Mathf.Lerp(currentMoveInput, move.y, 3f * Time.deltaTime);
        transform.Rotate(Vector3.up, currentTurn * bedrollTurnSpeed * Time.deltaTime);

        // Speed grows with forward or back input beyond 0.1. The direction comes from
        // currentMoveInput, so pushing back moves the player backwards.
        if (Mathf.Abs(move.y) > 0.1f) currentSpeed += bedrollAcceleration * Time.deltaTime;
        else currentSpeed -= bedrollDeceleration * Time.deltaTime;
        currentSpeed = Mathf.Clamp(currentSpeed, 0f, bedrollSpeed * GameManager.Instance.MovementSpeedMultiplier);

        // Travel along the player's current heading.
        Vector3 velocity = transform.forward * currentSpeed * currentMoveInput;
        velocity.y = gravity;

        _controller.Move(velocity * Time.deltaTime);
    }

    public void UpdateCamData()
    {
        // Flattening and normalizing keeps movement level under a tilted camera; a camera looking
        // straight down leaves forward at zero.
        camForward = currentCamera.transform.forward;
        camRight = currentCamera.transform.right;
        camForward.y = 0f;
        camRight.y = 0f;
        camForward.Normalize();
        camRight.Normalize();
    }

    // Rotate the player to face what they're interacting with.
    private void RotateToInteract()
    {
        if (_playerData.interactTarget != null)
        {
            Vector3 targetDirection = (_playerData.interactTarget.transform.position - transform.position);
            targetDirection.y = 0f;
            if (targetDirection.sqrMagnitude > 0.001f)
            {
                Quaternion targetRotation = Quaternion.LookRotation(targetDirection);
                // The factor 0.3 + deltaTime closes slightly more than 30% of the angle every
                // frame, so the turn speed depends on the frame rate.
                transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, 0.3f + Time.deltaTime);
            }
        }
    }
}
