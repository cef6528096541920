/*
 * A party version of the talking-neighbors event. Start hides the guests, rewinds the guest order
 * and starts looping music at zero volume. Each Update fades the music up to the volume it had at
 * start and, at random intervals, sends one idle guest walking from its start point to its end
 * point. Stop and interruption stop the music, restore its volume and hide the guests. Interacting
 * does not finish the event, and the reaction chance is this component's own.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class NeighborPartyEvent : TalkingNeighborsEvent
{
    [Serializable]
    sealed class PassingGuest
    {
        public DummyMovement movement;
        public SideCharacterAppearance appearance;
        public Transform startPoint;
        public Transform endPoint;
    }

    [Header("Party")]
    [SerializeField, Range(0f, 1f)] float reactionChance = 0.5f;
    [SerializeField, Min(0f)] float musicFadeSeconds = 1.2f;
    [SerializeField] AudioSource musicSource;
    [SerializeField] Vector2 passingInterval = new Vector2(4f, 7f);
    [SerializeField] PassingGuest[] passingGuests = Array.Empty<PassingGuest>();

    /// <summary>
    /// _musicVolume is the source volume captured at start; it is the fade target and is restored
    /// on stop.
    /// </summary>
    float _musicVolume, _passingTimeLeft;
    int _nextGuest;

    protected override bool FinishAfterInteraction => false;
    protected override float InteractionReactionChance => reactionChance;
    protected override bool ReactBeforeDeparture => false;

    protected override void OnEventStarted()
    {
        _nextGuest = 0;
        _passingTimeLeft = NextInterval();
        HidePassingGuests();
        if (musicSource != null)
        {
            _musicVolume = musicSource.volume;
            musicSource.volume = 0f;
            musicSource.loop = true;
            musicSource.Play();
        }
        base.OnEventStarted();
    }

    protected override void Update()
    {
        base.Update();
        if (!IsRunning || Time.deltaTime <= 0f)
            return;
        // The fade covers the full volume in musicFadeSeconds: a volume of 0.8 over 1.2 seconds
        // rises about 0.67 per second, and a fade of zero jumps straight to full.
        if (musicSource != null)
            musicSource.volume = musicFadeSeconds <= 0f
                ? _musicVolume
                : Mathf.MoveTowards(
                    musicSource.volume,
                    _musicVolume,
                    _musicVolume * Time.deltaTime / musicFadeSeconds);
        _passingTimeLeft -= Time.deltaTime;
        if (_passingTimeLeft > 0f)
            return;
        _passingTimeLeft = NextInterval();
        SendNextGuest();
    }

    /// <summary>
    /// Intervals last at least 0.5 seconds, and a maximum below the minimum is raised to it; (4, 7)
    /// gives 4 to 7 seconds.
    /// </summary>
    float NextInterval()
    {
        float minimum = Mathf.Max(0.5f, passingInterval.x);
        return UnityEngine.Random.Range(minimum, Mathf.Max(minimum, passingInterval.y));
    }

    void SendNextGuest()
    {
        if (passingGuests == null || passingGuests.Length == 0)
            return;
        // Round-robin from _nextGuest that tries each guest at most once. It skips incomplete
        // entries and guests still active from an earlier walk, and sends at most one guest per
        // call.
        for (int checkedGuests = 0; checkedGuests < passingGuests.Length; checkedGuests++)
        {
            var guest = passingGuests[_nextGuest];
            _nextGuest = (_nextGuest + 1) % passingGuests.Length;
            if (guest?.movement == null || guest.startPoint == null || guest.endPoint == null
                || guest.movement.gameObject.activeSelf)
                continue;
            guest.movement.transform.SetPositionAndRotation(
                guest.startPoint.position,
                guest.startPoint.rotation);
            guest.movement.gameObject.SetActive(true);
            if (guest.appearance != null)
                guest.appearance.RandomizeAppearance();
            // The guest hides itself on arrival; if the walk cannot start, it is hidden again at
            // once.
            if (!guest.movement.MoveTo(
                    guest.endPoint,
                    () => guest.movement.gameObject.SetActive(false)))
                guest.movement.gameObject.SetActive(false);
            return;
        }
    }

    protected override void OnEventStopped() { StopParty(); base.OnEventStopped(); }
    protected override void OnEventInterrupted() { StopParty(); base.OnEventInterrupted(); }

    void StopParty()
    {
        if (musicSource != null)
        {
            musicSource.Stop();
            musicSource.volume = _musicVolume;
        }
        HidePassingGuests();
    }

    void HidePassingGuests()
    {
        if (passingGuests == null)
            return;
        foreach (var guest in passingGuests)
        {
            if (guest?.movement == null)
                continue;
            // Only active guests have their movement stopped, but every guest is deactivated.
            if (guest.movement.gameObject.activeSelf)
                guest.movement.StopMovement();
            guest.movement.gameObject.SetActive(false);
        }
    }
}
