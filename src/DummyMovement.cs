using System;
using UnityEngine;

/// <summary>
/// Walks a participant to a transform and turns only on the horizontal plane, avoiding
/// animator root-motion locomotion for cutscene-style ordinary NPC movement.
/// </summary>
[DisallowMultipleComponent]
public class DummyMovement : MonoBehaviour
{
    [SerializeField, Min(0.01f)] private float speed = 1.5f;
    [SerializeField, Min(1f)] private float turnSpeed = 540f;

    [Header("Squash")]
    [SerializeField, Min(0f)] private float frequency = 6f;
    [SerializeField, Range(0f, 0.3f)] private float amplitude = 0.05f;
    [SerializeField, Min(0.01f)] private float scaleSmoothness = 12f;

    [SerializeField] private Transform model;
    [SerializeField] private Animator animator;
    [Tooltip("Optional bool parameter; leave empty when using only squash movement.")]
    [SerializeField] private string movingParameter;

    public bool IsMoving { get; private set; }
    private Transform _destination;
    private Action _onArrived;
    private Vector3 _baseScale;
    private Vector3 _walkScale;
    private float _walkPhase;
    private float _distanceThisFrame;
    // Cached once from parameters that actually exist, avoiding Animator warnings and string hashing per frame.
    private int _movingHash;
    private bool _hasMovingParameter;

    private void Awake()
    {
        if (model != null) _walkScale = _baseScale = model.localScale;
        // Only a Bool parameter with this name is used, so a missing or mistyped parameter is
        // skipped silently.
        if (animator != null && !string.IsNullOrEmpty(movingParameter))
        {
            _movingHash = Animator.StringToHash(movingParameter);
            foreach (AnimatorControllerParameter p in animator.parameters)
            {
                if (p.nameHash == _movingHash && p.type == AnimatorControllerParameterType.Bool)
                    _hasMovingParameter = true;
            }
        }
    }

    /// <summary>Starts speed-based movement toward the destination; returns false when inactive or
    /// without a target.</summary>
    public bool MoveTo(Transform destination, Action onArrived = null)
    {
        if (!isActiveAndEnabled || destination == null) return false;
        _destination = destination;
        _onArrived   = onArrived;
        IsMoving     = true;
        if (_hasMovingParameter) animator.SetBool(_movingHash, true);
        return true;
    }

    public void TeleportTo(Transform point)
    {
        StopMovement();
        if (point != null) transform.SetPositionAndRotation(point.position, point.rotation);
    }

    private void Update()
    {
        AdvanceMovement(Time.deltaTime);
    }

    private void AdvanceMovement(float deltaTime)
    {
        _distanceThisFrame = 0f;
        if (!IsMoving || deltaTime <= 0f) return;

        if (_destination == null)
        {
            // The target can be destroyed while movement is pending.
            StopMovement();
            return;
        }

        Vector3 previous  = transform.position;
        transform.position = Vector3.MoveTowards(
            previous, _destination.position, Mathf.Max(0.01f, speed) * deltaTime);
        // Records the distance actually travelled this frame; it drives the squash phase in
        // LateUpdate.
        _distanceThisFrame = Vector3.Distance(previous, transform.position);

        Vector3 toTarget = _destination.position - previous;
        toTarget.y = 0f;
        // Closeness uses a squared distance of 1e-6, which means within 1 mm.
        bool closeToPosition = (transform.position - _destination.position).sqrMagnitude < 0.000001f;
        // Do not invent a fallback heading at source/target: those transforms may share a position
        // while still carrying different authored rotations for the handoff.
        Quaternion desired = closeToPosition
            ? _destination.rotation
            : toTarget.sqrMagnitude > 0.000001f ? Quaternion.LookRotation(toTarget) : transform.rotation;
        transform.rotation = Quaternion.RotateTowards(
            transform.rotation, desired, Mathf.Max(1f, turnSpeed) * deltaTime);

        // Require both the exact point and final facing.
        if (!closeToPosition || Quaternion.Angle(transform.rotation, _destination.rotation) > 0.1f) return;
        // Snaps to the exact pose, then clears state before the callback runs. This lets the
        // callback start a new MoveTo safely.
        transform.SetPositionAndRotation(_destination.position, _destination.rotation);
        IsMoving     = false;
        _destination = null;
        if (_hasMovingParameter) animator.SetBool(_movingHash, false);
        Action arrived = _onArrived;
        _onArrived   = null;
        arrived?.Invoke();
    }
    private void LateUpdate()
    {
        ApplyWalkScale(Time.deltaTime);
    }

    private void ApplyWalkScale(float deltaTime)
    {
        if (model == null || deltaTime <= 0f) return;

        // The phase advances with distance, not time, so the stride rate follows speed. At 1.5
        // speed and frequency 6, that is 9 radians per second.
        _walkPhase += _distanceThisFrame * frequency;
        float squash = _distanceThisFrame > 0f
            ? Mathf.Sin(_walkPhase) * amplitude
            : 0f;
        // Preserve volume as the model squashes while giving the stride a springy feel.
        Vector3 targetScale = Vector3.Scale(
            _baseScale,
            new Vector3(1f - squash * 0.6f, 1f + squash, 1f - squash * 0.6f));
        // Smooth both up and down so the end of a short step does not pop back to neutral scale.
        float weight = 1f - Mathf.Exp(-scaleSmoothness * deltaTime);
        _walkScale   = Vector3.Lerp(_walkScale, targetScale, weight);
        model.localScale = _walkScale;
    }

    /// <summary>Restores rest pose; safe when the object is inactive or already idle.</summary>
    public void StopMovement()
    {
        IsMoving = false;
        _destination = null;
        _onArrived   = null;
        _walkPhase = _distanceThisFrame = 0f;
        if (_hasMovingParameter && animator != null) animator.SetBool(_movingHash, false);
        _walkScale = _baseScale;
        if (model != null) model.localScale = _walkScale;
    }

    private void OnDisable() => StopMovement();
}
