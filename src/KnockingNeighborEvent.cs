/*
 * Adds door-knock audio to the talking-neighbors event. The knock animation calls PlayKnock, which
 * plays only in play mode, while the activity is active and time is not paused. Start, stop and
 * interruption each silence knock sounds before running the base handling.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class KnockingNeighborEvent : TalkingNeighborsEvent
{
    [Header("Knocking sound")]
    [SerializeField] CharacterAudio knockAudio;
    [SerializeField] string knockSoundId = "DoorKnock";

    /// <summary>Called by the animation on the same frame as a knock impact.</summary>
    public void PlayKnock()
    {
        if (!Application.isPlaying || !IsActivityActive || Time.timeScale <= 0f)
            return;
        if (knockAudio != null)
            knockAudio.PlayCharacterSound(knockSoundId);
    }

    protected override void OnEventStarted()
    {
        StopKnocks();
        base.OnEventStarted();
    }
    protected override void OnEventStopped() { StopKnocks(); base.OnEventStopped(); }
    protected override void OnEventInterrupted() { StopKnocks(); base.OnEventInterrupted(); }

    void StopKnocks()
    {
        if (knockAudio != null)
            knockAudio.StopAllSounds();
    }
}
