/*
 * Adds a short, fading tremor to a cutscene dummy's upper body and head after PlayBreathTremor is
 * called. LateUpdate runs after animation and multiplies a small sine-based rotation onto each
 * bone, remembering the rotation it replaced. The next Update puts that rotation back before
 * animation runs again, so offsets never build up from frame to frame. The head follows the same
 * motion with a fixed time lag and its own amplitude.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class CutsceneBreathingTremor : MonoBehaviour
{
    [Tooltip("Optional override. When empty, uses this dummy's Armature/Root/Body_1/Body_2/Body_3.")]
    [SerializeField] private Transform upperBody;
    [Tooltip("Optional override. When empty, uses this dummy's Armature/Root/Head.")]
    [SerializeField] private Transform head;
    [SerializeField, Min(0.01f)] private float duration = 3.2f;
    [SerializeField, Min(0f)] private float frequency = 4.0f;
    [SerializeField, Min(0f)] private float bodyDegrees = 0.35f;
    [SerializeField, Min(0f)] private float headDegrees = 0.55f;
    private struct BonePose
    {
        /// <summary>
        /// applied lets Restore tell whether the bone still holds this offset.
        /// </summary>
        public Transform bone; public Quaternion before, applied; public bool hasOffset;
        public void Restore()
        {
            if (hasOffset && bone != null && bone.localRotation == applied)
                bone.localRotation = before;
            hasOffset = false;
        }
        public void Add(Vector3 angles)
        {
            if (bone == null) return;
            before = bone.localRotation;
            applied = before * Quaternion.Euler(angles);
            bone.localRotation = applied;
            hasOffset = true;
        }
    }

    private BonePose _bodyPose, _headPose;
    private float _elapsed; private bool _active;

    private void Awake()
    {
        if (upperBody == null) upperBody = transform.Find("Armature/Root/Body_1/Body_2/Body_3");
        if (head == null) head = transform.Find("Armature/Root/Head");
        _bodyPose.bone = upperBody;
        // A head resolving to the same transform as the body is dropped, so that bone is not
        // offset twice per frame.
        _headPose.bone = head != upperBody ? head : null;
    }

    public void PlayBreathTremor()
    {
        if (!Application.isPlaying || !isActiveAndEnabled) return;
        _elapsed = 0f; _active = true;
    }

    /// <summary>
    /// Undoing the offset here, before animation, means LateUpdate always offsets a pose without
    /// last frame's tremor.
    /// </summary>
    private void Update() { RestorePose(); }

    private void LateUpdate()
    {
        if (!_active) return;
        _elapsed += Time.deltaTime;
        float t = _elapsed / Mathf.Max(0.01f, duration);
        // With duration 3.2 the tremor stops once 3.2 s of frame time have built up; that final
        // frame adds no offset.
        if (t >= 1f) { _active = false; return; }

        // Smooth rise over the first 37.5% of the duration, then a smooth settle for the rest.
        float envelope = t < 0.375f
            ? Mathf.SmoothStep(0f, 1f, t / 0.375f)
            : Mathf.SmoothStep(1f, 0f, (t - 0.375f) / 0.625f);
        // frequency is in cycles per second; the slow extra sine shifts the phase by up to 0.45
        // radians so the shake is less regular.
        float phase = _elapsed * frequency * Mathf.PI * 2f;
        phase += 0.45f * Mathf.Sin(phase * 0.17f);
        _bodyPose.Add(Motion(phase) * (envelope * bodyDegrees));
        // Subtracting 0.03 * frequency * 2π equals evaluating the motion 0.03 s earlier, so the
        // head trails the body.
        _headPose.Add(Motion(phase - 0.03f * frequency * 2f * Mathf.PI) * (envelope * headDegrees));
    }

    /// <summary>
    /// Mostly rotation about x, with smaller y and z parts at slightly different rates; the caller
    /// scales it by envelope and degrees.
    /// </summary>
    private static Vector3 Motion(float phase)
        => new Vector3(Mathf.Sin(phase), Mathf.Sin(phase * 0.93f) * 0.2f,
            Mathf.Sin(phase * 1.17f) * 0.45f);

    // Reverts only its own last offset; a rotation changed by anything else is left alone.
    private void RestorePose() { _bodyPose.Restore(); _headPose.Restore(); }

    private void OnDisable()
    {
        _active = false;
        RestorePose();
    }
}
