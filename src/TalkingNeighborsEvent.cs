/*
 * Stages a hallway event in which neighbor characters walk from their arrival points to their
 * conversation points, chat, and later walk to their exit points. A private Phase value drives
 * this: OnEventStarted and ReturnToConversation set the walking in motion, and Update polls
 * AllArrived to enter Talking. Update also runs the Reacting turn-and-wait timer and, while
 * Leaving, calls FinishDeparture, which invokes the callback given to OnEventEnding. The player
 * interacts in two calls, Interact and then CompleteInteraction, with IsInteractionActive blocking
 * a second start. Completing either finishes the event or, when a subclass overrides
 * FinishAfterInteraction, may trigger a reaction followed by a return to talking. In both cases it
 * then spends the action's game time.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Two neighbors arrive in the hallway outside the apartment door, begin quietly chatting, and
/// eventually leave. The event finishes when they have left.
///
/// Each neighbor's Animator talk bool (blTalk_1 by default) is set true while speaking and false when idle.
///
/// Scene setup
/// -----------
/// 1. Attach this component to a GameObject in the hallway and assign the two neighbor
///    movement roots in the neighbors array.
/// 2. For each neighbor, set arrivalPoint, conversationPoint and exitPoint.
/// 3. Optionally assign a looping conversation AudioSource.
///
/// Progress interaction
/// --------------------
/// CanInteract is true while the neighbors are talking. Completing the interaction spends the
/// configured action's time and, by default, finishes the event: the neighbors turn toward the
/// peephole with an angry face, then walk to their exit points.
/// </summary>
[DisallowMultipleComponent]
public class TalkingNeighborsEvent : EnvironmentEvent,
    IEnvironmentEventProgressInteraction, IEnvironmentEventInteraction
{
    /// <summary>
    /// Per-neighbor setup; an empty animator or appearance is filled from the movement's children
    /// when the event starts.
    /// </summary>
    [Serializable]
    private class Neighbor
    {
        public DummyMovement movement;
        public Transform arrivalPoint;
        public Transform conversationPoint;
        public Transform exitPoint;
        public Animator animator;
        public SideCharacterAppearance appearance;
        /// <summary>
        /// Must name a bool parameter on the animator; otherwise SetTalking does nothing for this
        /// neighbor.
        /// </summary>
        public string talkParameter = "blTalk_1";

        /// <summary>
        /// Recomputed on every start, so SetBool is only called when the parameter is known to
        /// exist.
        /// </summary>
        [NonSerialized] public bool hasTalkParameter;
        [NonSerialized] public SideCharacterFaceController faceController;
    }

    /// <summary>
    /// Normal flow is Arriving, then Talking, then Reacting and Returning back to Talking as often
    /// as needed, then Reacting or Leaving, then Finished; an interruption jumps straight to
    /// Finished.
    /// </summary>
    private enum Phase
    {
        Arriving,
        Talking,
        Reacting,
        Returning,
        Leaving,
        Finished
    }

    [SerializeField] private Neighbor[] neighbors = Array.Empty<Neighbor>();

    [Tooltip("Add this action to the action database with a cost of 15 game minutes.")]
    [SerializeField] private string actionId = "AskNeighborsToLeave";

    [Header("Reaction before leaving")]
    [Tooltip("Real seconds spent looking at the player after turning toward the peephole.")]
    [SerializeField] private Vector2 reactionDuration = new Vector2(1f, 2f);
    /// <summary>
    /// Degrees per second passed to RotateTowards, with a floor of 1 applied again in
    /// UpdateReaction.
    /// </summary>
    [SerializeField, Min(1f)] private float reactionTurnSpeed = 360f;
    /// <summary>
    /// Column and line of the face cell passed to HoldFace or SetAnimatedFace during a reaction.
    /// </summary>
    [SerializeField, Min(0)] private int angryFaceColumn = 3;
    [SerializeField, Min(0)] private int angryFaceLine = 4;

    [SerializeField] private AudioSource conversationSource;
    [SerializeField] private UnityEvent onConversationStarted = new UnityEvent();
    [SerializeField] private UnityEvent onDepartureStarted = new UnityEvent();

    public bool IsInteractionActive { get; private set; }
    public event Action InteractionEnded;

    /// <summary>
    /// Only one interaction at a time, and only while the neighbors are actually talking.
    /// </summary>
    public bool CanInteract => IsRunning && isActiveAndEnabled && _phase == Phase.Talking && !IsInteractionActive;
    protected bool IsActivityActive => IsRunning && isActiveAndEnabled && _phase == Phase.Talking;
    /// <summary>
    /// Subclass hooks; the defaults make a completed interaction finish the event, and a reaction
    /// always runs before leaving.
    /// </summary>
    protected virtual bool FinishAfterInteraction => true;
    protected virtual float InteractionReactionChance => 1f;
    protected virtual bool ReactBeforeDeparture => true;

    private Phase _phase;
    /// <summary>
    /// Completion callback from OnEventEnding, kept until the neighbors reach their exits.
    /// </summary>
    private Action _departureFinished;
    private Vector3 _reactionLookPosition;
    /// <summary>
    /// Counts down only once every neighbor faces the look position.
    /// </summary>
    private float _reactionTimeLeft;

    /// <summary>
    /// Resets state from any earlier run, then teleports each neighbor to the arrival point and
    /// sends it toward the conversation point.
    /// </summary>
    protected override void OnEventStarted()
    {
        _phase = Phase.Arriving;
        IsInteractionActive = false;
        _departureFinished = null;
        if (conversationSource != null)
            conversationSource.Stop();

        if (neighbors != null)
        {
            foreach (Neighbor neighbor in neighbors)
            {
                if (neighbor?.movement == null)
                    continue;

                PrepareAppearanceAndAnimation(neighbor);
                // Clears an angry face held over from a previous run.
                if (neighbor.faceController != null)
                    neighbor.faceController.ReleaseFace();
                SetTalking(neighbor, false);
                neighbor.movement.TeleportTo(neighbor.arrivalPoint);
                neighbor.movement.MoveTo(neighbor.conversationPoint);
            }
        }

        base.OnEventStarted();
        // Starts talking at once if AllArrived already reports no one moving, for example when no
        // neighbors are configured.
        if (IsRunning && AllArrived())
            StartConversation();
    }

    protected virtual void Update()
    {
        // A zero delta, such as while time is paused, leaves every phase frozen.
        if (Time.deltaTime <= 0f)
            return;

        // Returning resumes the conversation through the same arrival check as Arriving.
        if (IsRunning && (_phase == Phase.Arriving || _phase == Phase.Returning) && AllArrived())
        {
            StartConversation();
            return;
        }

        // Reacting also runs while ending, because OnEventEnding can begin a reaction.
        if ((IsRunning || IsEnding) && _phase == Phase.Reacting)
        {
            UpdateReaction(Time.deltaTime);
            return;
        }

        if (IsEnding && _phase == Phase.Leaving && AllArrived())
            FinishDeparture();
    }

    /// <summary>
    /// The fallback search includes inactive children. Without a runtime controller, the parameter
    /// scan is skipped and hasTalkParameter stays false.
    /// </summary>
    private void PrepareAppearanceAndAnimation(Neighbor neighbor)
    {
        if (neighbor.animator == null)
            neighbor.animator = neighbor.movement.GetComponentInChildren<Animator>(true);
        if (neighbor.appearance == null)
            neighbor.appearance = neighbor.movement.GetComponentInChildren<SideCharacterAppearance>(true);
        if (neighbor.faceController == null && neighbor.appearance != null)
            neighbor.faceController = neighbor.appearance.GetComponent<SideCharacterFaceController>();

        neighbor.hasTalkParameter = false;
        if (neighbor.animator == null || neighbor.animator.runtimeAnimatorController == null)
            return;

        foreach (AnimatorControllerParameter parameter in neighbor.animator.parameters)
        {
            if (parameter.type == AnimatorControllerParameterType.Bool
                && parameter.name == neighbor.talkParameter)
            {
                neighbor.hasTalkParameter = true;
                break;
            }
        }

        if (!neighbor.hasTalkParameter)
        {
            Debug.LogWarning(
                "TalkingNeighbors: Animator is missing talk bool '" + neighbor.talkParameter + "'.",
                neighbor.animator);
        }
    }

    /// <summary>
    /// Static and null-tolerant, because OnEventInterrupted passes neighbors without checking them
    /// for null.
    /// </summary>
    private static void SetTalking(Neighbor neighbor, bool talking)
    {
        if (neighbor == null || neighbor.animator == null || !neighbor.hasTalkParameter)
            return;

        neighbor.animator.SetBool(neighbor.talkParameter, talking);
    }

    /// <summary>
    /// Null, movement-less and disabled neighbors count as arrived, so an empty array returns true.
    /// </summary>
    private bool AllArrived()
    {
        if (neighbors != null)
        {
            foreach (Neighbor neighbor in neighbors)
            {
                if (neighbor?.movement != null && neighbor.movement.isActiveAndEnabled
                    && neighbor.movement.IsMoving)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private void StartConversation()
    {
        _phase = Phase.Talking;
        if (neighbors != null)
        {
            foreach (Neighbor neighbor in neighbors)
                SetTalking(neighbor, true);
        }

        // Door noise and a looping conversation audio source start together with the talk
        // animation.
        SetDoorNoiseActive(true);
        if (conversationSource != null)
        {
            conversationSource.loop = true;
            conversationSource.Play();
        }

        onConversationStarted.Invoke();
    }

    public bool Interact()
    {
        if (!CanInteract)
            return false;

        IsInteractionActive = true;
        return true;
    }

    /// <summary>
    /// The manager and action id are read before Finish or CancelInteraction run; time is spent
    /// only after the event state has changed.
    /// </summary>
    public bool CompleteInteraction()
    {
        if (!IsRunning || !IsInteractionActive || _phase != Phase.Talking)
            return false;

        GameManager gameManager = GameManager.Instance;
        string completedAction = actionId;
        if (FinishAfterInteraction)
        {
            Finish();
        }
        else
        {
            CancelInteraction();
            // Example: a reaction chance of 0.3 starts a reaction when Random.value falls below
            // 0.3.
            if (IsRunning && UnityEngine.Random.value < Mathf.Clamp01(InteractionReactionChance))
                BeginReaction();
        }
        if (gameManager != null && !string.IsNullOrWhiteSpace(completedAction))
            gameManager.SpendTime(completedAction);
        return true;
    }

    /// <summary>
    /// Raises InteractionEnded only on the transition out of an active interaction, so repeated
    /// calls stay silent.
    /// </summary>
    public void CancelInteraction()
    {
        if (!IsInteractionActive)
            return;

        IsInteractionActive = false;
        InteractionEnded?.Invoke();
    }

    protected override void OnEventStopped()
    {
        CancelInteraction();
        if (conversationSource != null)
            conversationSource.Stop();
        base.OnEventStopped();
    }

    /// <summary>
    /// Stores the callback, which FinishDeparture invokes only after everyone has walked to an
    /// exit.
    /// </summary>
    protected override void OnEventEnding(Action completed)
    {
        _departureFinished = completed;
        if (ReactBeforeDeparture)
            BeginReaction();
        else
            BeginDeparture();
    }

    /// <summary>
    /// Looks toward the peephole view position if the peephole is found among the parents;
    /// otherwise toward the player, and failing that toward a point one unit behind this transform.
    /// </summary>
    private void BeginReaction()
    {
        _phase = Phase.Reacting;
        if (conversationSource != null)
            conversationSource.Stop();

        float minimum = Mathf.Max(0f, reactionDuration.x);
        _reactionTimeLeft = UnityEngine.Random.Range(minimum, Mathf.Max(minimum, reactionDuration.y));

        Peephole peephole = GetComponentInParent<Peephole>();
        GameObject player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        _reactionLookPosition = peephole != null
            ? peephole.ViewPosition
            : player != null
                ? player.transform.position
                : transform.position - transform.forward;

        if (neighbors != null)
        {
            foreach (Neighbor neighbor in neighbors)
            {
                if (neighbor?.movement == null)
                    continue;

                neighbor.movement.StopMovement();
                SetTalking(neighbor, false);
                // An active face controller holds the face; otherwise the appearance shows the
                // face directly.
                if (neighbor.faceController != null && neighbor.faceController.isActiveAndEnabled)
                    neighbor.faceController.HoldFace(angryFaceColumn, angryFaceLine);
                else if (neighbor.appearance != null)
                    neighbor.appearance.SetAnimatedFace(angryFaceColumn, angryFaceLine);
            }
        }
    }

    /// <summary>
    /// Example: at 360 degrees per second and 0.02 s frames, a neighbor turns 7.2 degrees per
    /// frame, so a 180-degree turn takes 25 frames before the timer starts counting.
    /// </summary>
    private void UpdateReaction(float deltaTime)
    {
        bool turnedTowardPlayer = true;
        if (neighbors != null)
        {
            foreach (Neighbor neighbor in neighbors)
            {
                if (neighbor?.movement == null || !neighbor.movement.isActiveAndEnabled)
                    continue;

                Transform neighborTransform = neighbor.movement.transform;
                Vector3 direction = _reactionLookPosition - neighborTransform.position;
                // Flattening the direction keeps the turn around the vertical axis, and a neighbor
                // standing on the look point is skipped rather than rotated.
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.0001f)
                    continue;

                Quaternion target = Quaternion.LookRotation(direction);
                neighborTransform.rotation = Quaternion.RotateTowards(
                    neighborTransform.rotation,
                    target,
                    Mathf.Max(1f, reactionTurnSpeed) * deltaTime);
                if (Quaternion.Angle(neighborTransform.rotation, target) > 0.1f)
                    turnedTowardPlayer = false;
            }
        }

        if (!turnedTowardPlayer)
            return;

        _reactionTimeLeft -= deltaTime;
        if (_reactionTimeLeft > 0f)
            return;

        // An ending event leaves after the reaction; a running one goes back to talking.
        if (IsEnding)
            BeginDeparture();
        else if (IsRunning)
            ReturnToConversation();
    }

    /// <summary>
    /// Update restarts the conversation once everyone is back, unless all have already arrived
    /// here.
    /// </summary>
    private void ReturnToConversation()
    {
        _phase = Phase.Returning;
        if (neighbors != null)
        {
            foreach (Neighbor neighbor in neighbors)
            {
                if (neighbor?.movement == null)
                    continue;

                if (neighbor.faceController != null)
                    neighbor.faceController.ReleaseFace();
                else if (neighbor.appearance != null)
                    neighbor.appearance.ClearAnimatedFace();
                neighbor.movement.MoveTo(neighbor.conversationPoint);
            }
        }

        if (AllArrived())
            StartConversation();
    }

    private void BeginDeparture()
    {
        _phase = Phase.Leaving;
        if (neighbors != null)
        {
            foreach (Neighbor neighbor in neighbors)
            {
                if (neighbor?.movement == null)
                    continue;

                SetTalking(neighbor, false);
                neighbor.movement.StopMovement();
                neighbor.movement.MoveTo(neighbor.exitPoint);
            }
        }

        onDepartureStarted.Invoke();
        // Completes in the same call if nobody has to move, since Update would otherwise wait for
        // arrival.
        if (IsEnding && AllArrived())
            FinishDeparture();
    }

    /// <summary>
    /// The callback is cleared before it is invoked, so it runs only once even if invoking it
    /// re-enters this code.
    /// </summary>
    private void FinishDeparture()
    {
        _phase = Phase.Finished;
        Action completed = _departureFinished;
        _departureFinished = null;
        completed?.Invoke();
    }

    /// <summary>
    /// No completion callback is invoked, and faces and audio are left as they are.
    /// </summary>
    protected override void OnEventInterrupted()
    {
        _phase = Phase.Finished;
        _departureFinished = null;
        if (neighbors != null)
        {
            foreach (Neighbor neighbor in neighbors)
            {
                SetTalking(neighbor, false);
                if (neighbor?.movement != null)
                    neighbor.movement.StopMovement();
            }
        }
    }
}
