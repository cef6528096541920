/*
 * A scripted visit that walks the actor to the door, knocks twice, then turns aside and waits for
 * the player to look through the peephole, knocking once more as a reminder. If the player looks,
 * the actor turns to the viewer and stares before finishing; otherwise the event finishes when the
 * wait runs out. Knock sounds come from PlayKnock, which the animation calls and which only works
 * during KnockOnce. Witnessed fires at most once per start, and ending walks the actor to the exit
 * before signalling completion.
 */
using System.Collections;
using UnityEngine;

public sealed class SullivanNeighborEvent : EnvironmentEvent
{
    static readonly int Knock = Animator.StringToHash("blTalk_1");
    static readonly int Stare = Animator.StringToHash("blTalk_2");

    [Header("Actor")]
    [SerializeField] DummyMovement movement;
    [SerializeField] Animator animator;
    [SerializeField] SideCharacterFaceController face;
    [SerializeField] Transform arrivalPoint, doorPoint, exitPoint;

    [SerializeField] CharacterAudio knockAudio;
    [SerializeField] string knockSoundId = "DoorKnock";
    [SerializeField] AnimationClip singleKnock;

    [Header("Encounter — real seconds")]
    [SerializeField, Min(0f)] float knockGap = 2.8f;
    [SerializeField, Min(1f)] float reminderAfter = 22f;
    [SerializeField, Min(10f)] float waitForPlayer = 100f;
    [SerializeField, Min(0f)] float noticeDelay = 1.1f;
    [SerializeField, Min(0.1f)] float turnDuration = 2.8f, stareDuration = 5.5f;
    [SerializeField, Range(0, 9)] int stareColumn = 5;
    [SerializeField, Range(0, 4)] int stareLine = 4;

    [Header("Persistent trace — relative to the door socket")]
    [SerializeField] GameObject pawMarksPrefab;

    /// <summary>
    /// _arrived is set by the walk callback and polled by the coroutine; _knocking limits PlayKnock
    /// to the knock window.
    /// </summary>
    Peephole _peephole;
    bool _arrived, _knocking;
    Coroutine _routine;
    /// <summary>
    /// The ending callback, held until the walk to the exit ends; it is cleared when used or on
    /// interruption, so it runs at most once.
    /// </summary>
    System.Action _departed;

    public GameObject PawMarksPrefab => pawMarksPrefab;
    public bool WasWitnessed { get; private set; }
    public event System.Action Witnessed;

    protected override void OnEventStarted()
    {
        base.OnEventStarted();
        _peephole = GetComponentInParent<Peephole>();
        WasWitnessed = _arrived = false;
        if (movement == null || animator == null || face == null || _peephole == null
            || arrivalPoint == null || doorPoint == null || exitPoint == null)
        {
            Debug.LogError("Sullivan encounter is missing actor or door bindings.", this);
            Finish();
            return;
        }
        face.HoldFace(stareColumn, stareLine);
        _peephole.ViewingStarted += OnViewingStarted;
        // A player already looking when the event starts counts as a witness at once.
        if (_peephole.IsViewing)
            OnViewingStarted();
        animator.SetBool(Knock, false);
        animator.SetBool(Stare, false);
        movement.TeleportTo(arrivalPoint);
        // When the walk to the door cannot start, the event finishes right away.
        if (!movement.MoveTo(doorPoint, () => _arrived = true))
        {
            Finish();
            return;
        }
        _routine = StartCoroutine(Encounter());
    }

    IEnumerator Encounter()
    {
        while (!_arrived)
            yield return null;
        yield return new WaitForSeconds(0.7f);
        yield return KnockOnce();
        yield return new WaitForSeconds(knockGap);
        yield return KnockOnce();

        Quaternion waitingRotation = movement.transform.rotation * Quaternion.Euler(0f, 32f, 0f);
        yield return TurnTo(waitingRotation, 0.8f);
        float waited = 0f;
        bool reminded = false;
        // waited grows by frame time only; frames spent in the reminder turns and knock are not
        // added, so the reminder lengthens the total wait.
        while (!_peephole.IsViewing && waited < waitForPlayer)
        {
            waited += Time.deltaTime;
            if (!reminded && waited >= reminderAfter)
            {
                reminded = true;
                yield return TurnTo(doorPoint.rotation, 0.6f);
                yield return KnockOnce();
                yield return TurnTo(waitingRotation, 0.8f);
            }
            yield return null;
        }
        // Timed out without a viewer, so the event ends without the stare.
        if (!_peephole.IsViewing)
        {
            Finish();
            yield break;
        }

        yield return new WaitForSeconds(noticeDelay);
        animator.SetBool(Stare, true);
        // Flattened so the actor turns only about the vertical axis; a viewer almost directly
        // above or below skips the turn.
        Vector3 toPlayer = _peephole.ViewPosition - movement.transform.position;
        toPlayer.y = 0f;
        if (toPlayer.sqrMagnitude > 0.0001f)
            yield return TurnTo(Quaternion.LookRotation(toPlayer), turnDuration);
        float held = 0f;
        while (held < stareDuration)
        {
            held += Time.deltaTime;
            yield return null;
        }
        Finish();
    }

    /// <summary>
    /// Counts only while the event is running or ending, and only once per start.
    /// </summary>
    void OnViewingStarted()
    {
        if (WasWitnessed || (!IsRunning && !IsEnding))
            return;
        WasWitnessed = true;
        Witnessed?.Invoke();
    }

    /// <summary>
    /// Opens the window in which PlayKnock makes sound: the clip length plus 0.15 seconds, or 2.9
    /// seconds with no clip. Door noise is switched off when it closes.
    /// </summary>
    IEnumerator KnockOnce()
    {
        _knocking = true;
        animator.SetBool(Knock, true);
        yield return new WaitForSeconds((singleKnock != null ? singleKnock.length : 2.75f) + 0.15f);
        animator.SetBool(Knock, false);
        _knocking = false;
        SetDoorNoiseActive(false);
        yield return new WaitForSeconds(0.25f);
    }

    /// <summary>
    /// Switches door noise on, and KnockOnce switches it off; calls outside a knock, while the
    /// event is not running, or while paused are ignored.
    /// </summary>
    public void PlayKnock()
    {
        if (!IsRunning || !_knocking || Time.timeScale <= 0f)
            return;
        knockAudio?.PlayCharacterSound(knockSoundId);
        SetDoorNoiseActive(true);
    }

    /// <summary>
    /// Smooth-stepped rotation from the current facing; SmoothStep clamps its input, so the last
    /// frame lands exactly on the target.
    /// </summary>
    IEnumerator TurnTo(Quaternion target, float duration)
    {
        Quaternion start = movement.transform.rotation;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            movement.transform.rotation = Quaternion.Slerp(
                start,
                target,
                Mathf.SmoothStep(0f, 1f, elapsed / Mathf.Max(0.01f, duration)));
            yield return null;
        }
    }

    /// <summary>
    /// Stops the coroutine and clears animator flags and audio, so a stop in the middle of a knock
    /// leaves nothing playing.
    /// </summary>
    protected override void OnEventStopped()
    {
        if (_routine != null)
            StopCoroutine(_routine);
        _routine = null;
        _knocking = false;
        knockAudio?.StopAllSounds();
        if (animator != null)
        {
            animator.SetBool(Knock, false);
            animator.SetBool(Stare, false);
        }
        base.OnEventStopped();
    }

    /// <summary>
    /// Walks to the exit and signals completion on arrival, or at once when there is no movement or
    /// the walk cannot start.
    /// </summary>
    protected override void OnEventEnding(System.Action completed)
    {
        _departed = completed;
        if (movement == null || !movement.MoveTo(exitPoint, CompleteDeparture))
            CompleteDeparture();
    }

    void CompleteDeparture()
    {
        // Cleared before invoking, so a second arrival or direct call cannot complete twice.
        var departed = _departed;
        _departed = null;
        departed?.Invoke();
    }

    /// <summary>
    /// Interruption halts the walk and drops the pending completion, so it never fires.
    /// </summary>
    protected override void OnEventInterrupted()
    {
        movement?.StopMovement();
        _departed = null;
        base.OnEventInterrupted();
    }

    protected override void OnDisable()
    {
        if (_peephole != null)
            _peephole.ViewingStarted -= OnViewingStarted;
        base.OnDisable();
    }
}
