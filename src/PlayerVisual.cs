/*
 * Drives the player body's procedural walk scale, footstep sounds and bed-roll rotation from the
 * CharacterController velocity and the PlayerData pose. Update builds a target scale in Walk or
 * rotates the body in Bedroll. LateUpdate eases the body's local scale toward that target and
 * returns the scale fields to one while not standing, or while interacting unless
 * CanMoveDuringPhoneCall. It also toggles the smartphone object, which opens only if
 * PlayerInteractActive reports a pending opening, and the skinned meshes.
 */
using UnityEngine;

public class PlayerVisual : MonoBehaviour
{
    [SerializeField] CharacterController controller;
    [SerializeField] float maxSpeed = 4f;
    public float frequency = 6;
    public float amplitude = 0.05f;
    [SerializeField] Transform body;
    [SerializeField] GameObject _smartphone;
    Vector3 _walkScale = Vector3.one;
    [SerializeField] CharacterAudio characterAudio;
    Vector3 _targetWalkScale = Vector3.one;
    float walkTime;
    PlayerData _playerData;
    PlayerPose _lastPose;
    PlayerController _playerController;
    void Awake()
    {
        _playerController = gameObject.GetComponent<PlayerController>();
        _playerData = gameObject.GetComponent<PlayerData>();
        // Adds a PlayerIdleBlink component when none is present.
        if (!TryGetComponent(out PlayerIdleBlink blink)) gameObject.AddComponent<PlayerIdleBlink>();
    }

    void Update()
    {
        switch (_playerData.currentPose)
        {
            case PlayerPose.Standing:
                // Walking is skipped during an interaction unless phone-call movement is allowed.
                if (!_playerData.isInteracting || InputManager.CanMoveDuringPhoneCall)
                    Walk();
                break;
            case PlayerPose.BedRoll:
                Bedroll();
                break;
            default:
                break;
        }
        // Lets Bedroll detect the first frame of a new bed-roll pose.
        _lastPose = _playerData.currentPose;
    }
    void LateUpdate()
    {
        if (_playerData.currentPose != PlayerPose.Standing
            || (_playerData.isInteracting && !InputManager.CanMoveDuringPhoneCall))
        {
            _walkScale = _targetWalkScale = Vector3.one;
            return;
        }
        // The lerp factor is WalkScaleResponse × deltaTime; at 60 fps it is 0.2, closing a fifth
        // of the gap each frame.
        _walkScale = Vector3.Lerp(_walkScale, _targetWalkScale,
            WalkScaleResponse * Time.deltaTime);
        body.localScale = _walkScale;
    }
    void Walk()
    {
        // Speed counts as zero when the controller or Move input is disabled, which freezes the
        // walk phase.
        var speed = _playerController.isActiveAndEnabled
                    && controller.enabled
                    && InputManager.Controls.Player.Move.enabled
            ? new Vector3(controller.velocity.x, 0f, controller.velocity.z).magnitude
            : 0f;
        var ratio = speed / maxSpeed;
        var oldWalkTime = walkTime;

        walkTime += speed * frequency * Time.deltaTime;
        const float Period = Mathf.PI * 2f;
        const float Offset = Mathf.PI * 0.5f;
        // A step sounds each time walkTime + π/2 crosses a multiple of 2π, which is the trough of
        // the sine wave. For example, going from 4.6 to 4.8 crosses 3π/2 ≈ 4.712, and the step
        // index goes from 0 to 1.
        var oldStep = Mathf.FloorToInt((oldWalkTime + Offset) / Period);
        var newStep = Mathf.FloorToInt((walkTime + Offset) / Period);
        if (newStep > oldStep && speed > 0.05f && controller.isGrounded)
        {
            if (InputManager.Controls.Player.enabled && characterAudio != null)
                characterAudio.PlayCharacterSound("Step");
        }

        var wave = Mathf.Sin(walkTime);
        // At full speed with a wave of 1, the scale becomes (0.97, 1.05, 1): narrower as the body
        // grows taller.
        _targetWalkScale = new Vector3(
            1f - wave * WidthScale * ratio,
            1f + wave * amplitude * ratio,
            1f
        );
    }
    void Bedroll()
    {
        // The lying pose is set only on entering BedRoll, so later rotations accumulate.
        if (_lastPose != PlayerPose.BedRoll)
        {
            body.localRotation = Quaternion.Euler(new Vector3(0f, 0f, 90f));
            body.localPosition = new Vector3(0.5f, 0f, 0.2f);
            _lastPose = PlayerPose.BedRoll;
        }
        var flatVelocity = new Vector3(controller.velocity.x, 0f, controller.velocity.z);
        var forwardDirection = Vector3.Dot(flatVelocity, transform.forward);
        var rightSpin = Vector3.Dot(flatVelocity, transform.right);
        var turnValue = forwardDirection + rightSpin;

        // Below the threshold, the controller's current turn, weighted by 1.5, replaces the
        // velocity-based value.
        if (Mathf.Abs(turnValue) < MinimumBedrollTurn)
            turnValue = _playerController.CurrentTurn * AssistedBedrollTurnWeight;

        // Rotation is −turnValue × 180 × deltaTime degrees; for a turnValue of 0.5 at a deltaTime
        // of 0.02, that is −1.8 degrees.
        if (Mathf.Abs(turnValue) > MinimumBedrollTurn)
            body.Rotate(Vector3.up, -turnValue * BedrollTurnSpeed * Time.deltaTime, Space.Self);
    }

    public void ActivateSmartPhone()
    {
        var interact = GetComponent<PlayerInteractActive>();
        // When a PlayerInteractActive is present, the phone is shown only during its pending
        // opening.
        if (interact != null && !interact.IsOpeningSmartphone) return;
        _smartphone.SetActive(true);
    }

    public void DeActivateSmartPhone()
    {
        _smartphone.SetActive(false);
    }


    public void SetMeshVisibility(bool visible)
    {
        // Amaga/mostra totes les SkinnedMeshRenderer del player (mesh del cos)
        foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            smr.enabled = visible;
    }

    #region Walk Animation
    const float WalkScaleResponse = 12f;
    const float WidthScale = 0.03f;
    const float MinimumBedrollTurn = 0.01f;
    const float AssistedBedrollTurnWeight = 1.5f;
    const float BedrollTurnSpeed = 180f;
    #endregion
}
