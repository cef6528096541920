/*
 * Keeps a placed camera close to its authored local rotation while easing it toward a point above
 * the player. Each frame the player direction is turned into yaw and pitch offsets from the home
 * pose. Only the part of the difference that falls outside the dead zone moves the desired angles,
 * which are then clamped to the limits. The camera approaches them with frame-rate-independent
 * exponential smoothing. After the component is enabled, the first valid target snaps the camera
 * instead of smoothing toward it.
 */
using UnityEngine;

// Turns the placed camera toward the player slowly and only beyond its dead zone, so its composition
// remains a deliberate room framing. The movement is two bounded angles around the authored pose.
[DisallowMultipleComponent]
public class CameraSoftFollow : MonoBehaviour
{
    [SerializeField] private Vector3 targetOffset = new Vector3(0f, 1f, 0f);
    [SerializeField, Range(0f, 30f)] private float horizontalLimit = 8f;
    [SerializeField, Range(0f, 30f)] private float verticalLimit = 5f;
    /// <summary>
    /// Blend per frame is 1 − e^(−k·dt): with k = 3 at 60 fps, that is about 0.049.
    /// </summary>
    [SerializeField, Min(0.01f)] private float followSmoothness = 3f;

    [Header("Free movement zone (half-size in degrees)")]
    [SerializeField, Range(0f, 30f)] private float horizontalDeadZone = 4f;
    [SerializeField, Range(0f, 30f)] private float verticalDeadZone = 3f;

    private Quaternion _homeLocalRotation;
    private Vector3 _homeLocalEuler;
    private Vector2 _lookAngles;
    private bool _needsInitialAim;

    private void Awake()
    {
        _homeLocalRotation = transform.localRotation;
        // The home pose is captured once; ApplyRotation always rebuilds the rotation from it
        // rather than adding onto the current rotation.
        _homeLocalEuler = transform.localEulerAngles;
    }

    private void OnEnable()
    {
        _needsInitialAim = true;
        // If no player exists yet, the flag stays set and Update snaps on the first frame a target
        // is found.
        if (TryGetTargetAngles(out Vector2 targetAngles)) SnapToTarget(targetAngles);
    }

    private void Update()
    {
        // When paused, the camera holds still.
        if (Time.timeScale <= 0f) return;
        if (!TryGetTargetAngles(out Vector2 targetAngles)) return;
        if (_needsInitialAim)
        {
            SnapToTarget(targetAngles);
            return;
        }

        // Example: look 0, target 6 and a dead zone of 4 give a desired angle of 2. A target of 3
        // gives a desired angle of 0, so the camera stays put.
        Vector2 difference = targetAngles - _lookAngles;
        Vector2 desired = new Vector2(
            Mathf.Clamp(_lookAngles.x + OutsideZone(difference.x, horizontalDeadZone), -horizontalLimit, horizontalLimit),
            Mathf.Clamp(_lookAngles.y + OutsideZone(difference.y, verticalDeadZone), -verticalLimit, verticalLimit));
        float blend = 1f - Mathf.Exp(-followSmoothness * Time.deltaTime);
        _lookAngles = Vector2.Lerp(_lookAngles, desired, blend);
        ApplyRotation();
    }

    private bool TryGetTargetAngles(out Vector2 angles)
    {
        angles = Vector2.zero;
        if (SceneVariables.Instance == null || SceneVariables.Instance.player == null) return false;

        Vector3 target = SceneVariables.Instance.player.transform.position + targetOffset;
        Vector3 direction = target - transform.position;
        // The direction is converted into parent space so it can be compared with local rotations.
        if (transform.parent != null)
            direction = Quaternion.Inverse(transform.parent.rotation) * direction;

        // The authored room pose supplies origin: positive yaw toward local +X, positive pitch toward +Y.
        if (Vector3.Dot(_homeLocalRotation * Vector3.forward, direction) <= 0.0001f) return false;

        float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        // The sign is negated so the pitch is in the same sense as a local Euler X angle.
        float pitch = -Mathf.Atan2(direction.y, Mathf.Sqrt(direction.x * direction.x + direction.z * direction.z)) * Mathf.Rad2Deg;
        angles = new Vector2(
            Mathf.DeltaAngle(_homeLocalEuler.y, yaw),
            Mathf.DeltaAngle(_homeLocalEuler.x, pitch));
        return true;
    }

    private void SnapToTarget(Vector2 angles)
    {
        _lookAngles = new Vector2(
            Mathf.Clamp(angles.x, -horizontalLimit, horizontalLimit),
            Mathf.Clamp(angles.y, -verticalLimit, verticalLimit));
        _needsInitialAim = false;
        ApplyRotation();
    }

    /// <summary>
    /// This returns only the excess beyond ±halfSize: a difference of 6 with a half-size of 4 gives
    /// 2, and a difference of −5 with 3 gives −2.
    /// </summary>
    private static float OutsideZone(float difference, float halfSize) =>
        difference - Mathf.Clamp(difference, -halfSize, halfSize);

    private void ApplyRotation()
    {
        transform.localRotation = Quaternion.Euler(
            _homeLocalEuler.x + _lookAngles.y,
            _homeLocalEuler.y + _lookAngles.x,
            _homeLocalEuler.z);
    }

    private void OnDisable() => _needsInitialAim = true;
}
