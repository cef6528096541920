using UnityEngine;

/// <summary>
/// Plays a short eye blink on the face material while the player is neutrally standing, without
/// interrupting face expressions driven by the Animator.
/// </summary>
[DisallowMultipleComponent]
public sealed class PlayerIdleBlink : MonoBehaviour
{
    [SerializeField] private Animator animator;
    [SerializeField] private Renderer face;
    [SerializeField] private PlayerData playerData;
    [Tooltip("Random pause between blinks, in gameplay seconds.")]
    [SerializeField] private Vector2 blinkInterval = new Vector2(3f, 7f);
    [Tooltip("How long the eyes stay closed, in gameplay seconds.")]
    [SerializeField] private Vector2 blinkDuration = new Vector2(0.1f, 0.15f);

    private MaterialPropertyBlock _properties;
    private RuntimeAnimatorController _controller;
    private int _faceLayer = -1;
    private static readonly int ExpressionId = Shader.PropertyToID("_CurrentRow");
    private static readonly int NeutralFaceState =
        Animator.StringToHash("Face Layer.New State");

    private void Reset() => ResolveReferences();

    private void Awake() => ResolveReferences();

    private void ResolveReferences()
    {
        if (animator == null) animator = GetComponent<Animator>();
        if (playerData == null) playerData = GetComponent<PlayerData>();
        if (face == null)
        {
            Transform tagged = transform.Find("Cat_Face");
            if (tagged != null) face = tagged.GetComponent<Renderer>();
        }
        if (_properties == null) _properties = new MaterialPropertyBlock();
    }

    // Restore before Update-driven Animator face transitions; otherwise the Animator can sample the
    // temporarily preserved neutral row one frame after this overlay was applied, stacking rows 1+2.
    private void Update() => RestoreExpression();

    // Animator writes its face row during Update. Evaluate the outcome once per rendered frame.
    private void LateUpdate() => Step(Time.deltaTime);

    private void Step(float deltaTime)
    {
        // If blinking is not allowed, any overlay is undone and eligibility resets, so returning
        // to idle waits a fresh random delay.
        if (!CanBlink(out int state))
        {
            RestoreExpression();
            _eligible = false;
            _closedRemaining = 0f;
            return;
        }

        // Do not ambush the player with an immediate blink after becoming neutral; leaving idle
        // and returning requires a fresh random idle delay.
        if (!_eligible || _idleState != state)
        {
            _eligible = true;
            _idleState = state;
            ScheduleNextBlink();
        }

        // A zero delta, as in a paused frame, keeps the schedule without advancing the timers.
        if (deltaTime <= 0f) return;

        if (_closedRemaining > 0f)
        {
            _closedRemaining -= deltaTime;
            if (_closedRemaining <= 0f)
            {
                ScheduleNextBlink();
                return;
            }
        }
        else
        {
            _wait -= deltaTime;
            if (_wait > 0f) return;
            // The bounds are ordered and floored at 0.02 seconds, so a zero or reversed duration
            // still gives a visible closed time.
            _closedRemaining = Random.Range(Mathf.Max(0.02f, blinkDuration.x),
                Mathf.Max(0.02f, Mathf.Max(blinkDuration.x, blinkDuration.y)));
        }
        // The overlay is applied again every closed frame because Update restores the row before
        // the Animator runs.
        face.GetPropertyBlock(_properties);
        float currentRow = _properties.HasFloat(ExpressionId)
            ? _properties.GetFloat(ExpressionId) : face.sharedMaterial.GetFloat(ExpressionId);
        // A blink animation or another blink owns the row already; never layer a second pose offset.
        if (!Mathf.Approximately(currentRow, 0f))
        {
            ScheduleNextBlink();
            return;
        }
        // Stores the row that is replaced. It is always 0 here, given the check above.
        _restoreColumn = currentRow;
        _properties.SetFloat(ExpressionId, 1f);
        face.SetPropertyBlock(_properties);
        _overlay = true;
    }

    private bool CanBlink(out int state)
    {
        state = 0;
        if (Time.timeScale <= 0f || animator == null || !animator.isActiveAndEnabled ||
            animator.runtimeAnimatorController == null || face == null ||
            !face.enabled || !face.gameObject.activeInHierarchy ||
            face.sharedMaterial == null || !face.sharedMaterial.HasProperty(ExpressionId) ||
            playerData == null || !playerData.isActiveAndEnabled || playerData.isInteracting ||
            playerData.currentPose != PlayerPose.Standing)
        {
            return false;
        }

        // A controller swap re-resolves the face layer index and restarts the idle delay.
        if (_controller != animator.runtimeAnimatorController)
        {
            _controller = animator.runtimeAnimatorController;
            _faceLayer = animator.GetLayerIndex("Face Layer");
            _eligible = false;
        }
        // Transitions on the base layer or face layer block blinking, so the state hashes read
        // below are stable.
        if (_faceLayer < 0 || animator.IsInTransition(0) || animator.IsInTransition(_faceLayer))
            return false;
        AnimatorStateInfo faceState = animator.GetCurrentAnimatorStateInfo(_faceLayer);
        if (faceState.fullPathHash != NeutralFaceState) return false;
        // Hungry, Interest, Angry and GameOver all use the shared face state but may rest on frame 1.
        foreach (int request in FaceRequests)
            if (animator.GetBool(request)) return false;

        AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
        // The base state hash is returned so that moving between idle states counts as leaving
        // idle.
        state = current.fullPathHash;
        foreach (int idle in IdleStates)
            if (state == idle) return true;
        return false;
    }

    private void RestoreExpression()
    {
        if (!_overlay) return;
        _overlay = false;
        if (face == null) return;
        // Do not overwrite a blink or equipment state the Animator applied while restoration waited
        // for its next Update pass.
        face.GetPropertyBlock(_properties);
        // Restores only if the row still shows this overlay's value of 1; any other value was
        // written by someone else.
        if (!_properties.HasFloat(ExpressionId) ||
            !Mathf.Approximately(_properties.GetFloat(ExpressionId), 1f))
            return;
        _properties.SetFloat(ExpressionId, _restoreColumn);
        face.SetPropertyBlock(_properties);
    }

    private void ScheduleNextBlink()
    {
        _closedRemaining = 0f;
        // The bounds are ordered and floored at 0.1 seconds, so a zero or reversed interval cannot
        // blink every frame.
        _wait = Random.Range(Mathf.Max(0.1f, blinkInterval.x),
            Mathf.Max(0.1f, Mathf.Max(blinkInterval.x, blinkInterval.y)));
    }

    private void OnDisable()
    {
        RestoreExpression();
        _eligible = false;
        _closedRemaining = 0f;
    }

    private float _restoreColumn;
    private bool _eligible;
    private bool _overlay;
    private int _idleState;
    private float _wait;
    private float _closedRemaining;
    private static readonly int[] FaceRequests =
    {
        Animator.StringToHash("blFaceHungry"), Animator.StringToHash("blFaceInterest"),
        Animator.StringToHash("blFaceAngry"), Animator.StringToHash("blFaceGameOver"),
    };
    private static readonly int[] IdleStates =
    {
        Animator.StringToHash("Base Layer.Armature|Idle"),
        Animator.StringToHash("Base Layer.HoldItem.Hold_BigItem"),
        Animator.StringToHash("Base Layer.HoldItem.Hold_Small"),
        Animator.StringToHash("Base Layer.HoldItem.Guitar_Hold"),
        Animator.StringToHash("Base Layer.HoldItem.Broom_Idle"),
        Animator.StringToHash("Base Layer.HoldItem.PaintCan_Idle"),
        Animator.StringToHash("Base Layer.HoldItem.Gantel_Hold"),
    };
}
