/*
 * Runs a timed intro on a UI canvas. It fades in from black, throws paper prefabs onto a container
 * at a rising rate, and stamps some of them under a rate limit until an overload point. It then
 * fades the office ambience, drops a large final stamp on the last paper and fades back to black.
 * Play starts the Run coroutine, which either hands the screen to a PlayableDirector or releases
 * the presentation itself. While it runs, the component owns gameplay input, HUD visibility, the
 * player and the listener pause, and saves each prior value in fields so StartGame and
 * ReleasePresentation can restore them.
 */
using System.Collections;
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Scripted two-beat office intro: bureaucratic paperwork overload, then a hard
/// FIRED stamp before optionally handing off to a Timeline.
/// </summary>
[DefaultExecutionOrder(1000)]
[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup), typeof(AudioSource), typeof(CharacterAudio))]
public sealed class StartingCutscene : MonoBehaviour
{
    [Header("Existing UI")]
    [SerializeField] private RectTransform paperPrefab;
    [SerializeField] private RectTransform papersContainer;
    [SerializeField] private RectTransform previewPaper;
    [SerializeField] private RectTransform firedStamp;
    [SerializeField] private Sprite[] paperSprites;
    /// <summary>
    /// Its alpha, interactable and raycast flags are saved by PrepareGameplay and put back only by
    /// StartGame.
    /// </summary>
    [SerializeField] private CanvasGroup gameplayUI;

    [Header("Gameplay during the intro")]
    [SerializeField] private PlayerVisual playerVisual;
    [SerializeField] private PlayerController playerController;
    [Tooltip("Other HUD roots to hide until StartGame, without hiding this window or the screen fade.")]
    [SerializeField] private GameObject[] hiddenDuringIntro;

    [Header("Opening fade")]
    [Tooltip("Full-screen black image used for the opening and the transition to Next Cutscene.")]
    [SerializeField] private Image openingFade;
    /// <summary>
    /// If it has a playable asset, Run plays it after the ending fade; the skip and load paths stop
    /// it instead.
    /// </summary>
    [SerializeField] private PlayableDirector nextCutscene;
    [Tooltip("Scene objects used only by the intro. Removed after StartGame, the Timeline and the reveal have finished.")]
    [SerializeField] private GameObject[] destroyAfterIntro;

    [Header("Recorded sounds (optional)")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private CharacterAudio cutsceneAudio;
    [Tooltip("Dedicated looping office source. Assign its clip; disable Play On Awake.")]
    [SerializeField] private AudioSource officeAmbience;

    [SerializeField] private bool playOnStart = true;

    [Header("Skip")]
    [SerializeField, Min(0)] private float skipDelay = 1.5f;

    [SerializeField, Min(0.01f)] private float openingFadeDuration = 0.8f;

    [Header("Tempo (real seconds)")]
    [Tooltip("Time to show the empty table after the opening fade, before the first paper. Not included in Paperwork Duration.")]
    [SerializeField, Min(0)] private float initialDelay = 1f;
    /// <summary>
    /// Length in real seconds of the throwing loop, not counting initialDelay; Run clamps it to at
    /// least 1.
    /// </summary>
    [SerializeField, Min(1)] private float paperworkDuration = 18f;
    [Tooltip("X: initial interval between papers. Y: final interval.")]
    [SerializeField] private Vector2 paperIntervals = new Vector2(1.2f, 0.04f);
    /// <summary>
    /// Minimum real-time gap between stamp presses; papers that land inside the gap get no stamp.
    /// </summary>
    [SerializeField, Min(0.01f)] private float stampCycle = 0.55f;
    [SerializeField, Min(0)] private float stampDelay = 0.16f;
    [Tooltip("Initial size multiplier for both PROCESSED and FIRED before impact.")]
    [SerializeField, Min(1)] private float stampStartScale = 3f;
    [SerializeField, Min(0.01f)] private float stampPressDuration = 0.16f;

    [Header("Work overload")]
    [Tooltip("Fraction of Paperwork Duration before papers start accelerating and spreading wider. Independent of Stamp Stop At.")]
    [SerializeField, Range(0f, 0.95f)] private float accelerationStart = 0.15f;

    [Tooltip("Fraction of Paperwork Duration before the cat stops stamping. Independent of paper acceleration.")]
    [FormerlySerializedAs("overloadStart")]
    [SerializeField, Range(0f, 0.95f)] private float stampStopAt = 0.4f;

    [Tooltip("Horizontal landing spread multiplier at maximum speed.")]
    [SerializeField, Min(1)] private float overloadHorizontalSpread = 4f;

    [Header("Stamp impact")]
    [SerializeField, Min(0)] private float stampShakeStrength = 3f;
    [SerializeField, Min(0.01f)] private float stampShakeDuration = 0.12f;
    [SerializeField, Min(0)] private float firedShakeStrength = 12f;
    [SerializeField, Min(0.01f)] private float firedShakeDuration = 0.35f;

    [Header("Paper throw")]
    [Tooltip("X: first throw duration. Y: last throw duration.")]
    [SerializeField] private Vector2 throwDurations = new Vector2(0.5f, 0.2f);
    [SerializeField] private Vector2 throwOffset = new Vector2(-650f, 100f);
    [SerializeField] private Vector2 landingSpread = new Vector2(50f, 18f);
    [SerializeField, Range(0f, 30f)] private float rotationSpread = 8f;
    /// <summary>
    /// ThrowPaper destroys the oldest papers so that, counting the new one, at most this many
    /// exist.
    /// </summary>
    [SerializeField, Min(1)] private int maxVisiblePapers = 30;

    [Header("Final stamp")]
    [SerializeField, Min(0)] private float silenceBeforeFired = 0.7f;
    [SerializeField, Min(0)] private float firedHold = 1.3f;
    [SerializeField, Min(0.01f)] private float endingFadeDuration = 0.8f;

    [SerializeField] private string paperDropSoundId = "PaperDrop";
    [SerializeField] private string stampSoundId = "Stamp";
    [SerializeField] private string firedStampSoundId = "FiredStamp";
    [Tooltip("Office ambience fades out before Silence Before Fired begins.")]
    [SerializeField, Min(0)] private float officeFadeOutDuration = 1f;

    /// <summary>
    /// Per-paper bookkeeping: the instantiated root, its image and stamp children, the stamp's
    /// resting scale, and the three tween handles that may be running for it. IsFinal marks the
    /// last throw, which lands at the plain prefab pose and is never small-stamped.
    /// </summary>
    private sealed class Paper
    {
        public RectTransform Rect;
        public RectTransform Image;
        public RectTransform Stamp;
        public Vector3 StampScale;
        public bool IsFinal;
        public Sequence Flight;
        public Sequence PendingStamp;
        public Tween StampMotion;

        /// <summary>
        /// Run waits on this for every paper before the final stamp. A paper counts as busy while
        /// flying, while waiting out its stamp delay, or while pressing its stamp.
        /// </summary>
        public bool IsAnimating => Flight.isAlive || PendingStamp.isAlive || StampMotion.isAlive;

        /// <summary>
        /// Stops whichever of the three tweens are still alive, leaving the paper at its current
        /// pose.
        /// </summary>
        public void Stop()
        {
            if (Flight.isAlive)
                Flight.Stop();

            if (PendingStamp.isAlive)
                PendingStamp.Stop();

            if (StampMotion.isAlive)
                StampMotion.Stop();
        }
    }

    /// <summary>
    /// Ordered oldest first: ThrowPaper removes from index 0 and Run aims the final stamp at the
    /// last entry.
    /// </summary>
    private readonly List<Paper> _papers = new List<Paper>();
    private readonly List<Sprite> _sprites = new List<Sprite>();
    private readonly Dictionary<GameObject, bool> _hiddenObjectStates = new Dictionary<GameObject, bool>();
    private CanvasGroup _window;
    private Coroutine _routine;
    private Coroutine _cleanupRoutine;
    /// <summary>
    /// Most recent paper whose flight has completed. A pending stamp fires only if its paper is
    /// still this one, so a newer landing during the stamp delay cancels the older stamp.
    /// </summary>
    private Paper _lastLanded;
    private Tween _firedMotion;
    private Tween _openingFadeTween;
    private Tween _endingFadeTween;
    private Tween _officeFadeTween;
    private Tween _revealFadeTween;
    private Tween _skipFadeTween;
    private Coroutine _skipRoutine;

    private void Awake()
    {
        _window = GetComponent<CanvasGroup>();
        // The shake moves this component's own rect, and its starting local position is the rest
        // point StopStampShake returns to.
        _shakeTarget = (RectTransform)transform;
        _shakeBasePosition = _shakeTarget.localPosition;
        if (audioSource == null)
            audioSource = GetComponent<AudioSource>();
        if (cutsceneAudio == null)
            cutsceneAudio = GetComponent<CharacterAudio>();
        // The Fired stamp's authored scale is its landed size; Play resets to it and the final
        // press tweens back to it.
        if (firedStamp != null)
            _firedScale = firedStamp.localScale;

        // A loaded morning or a preview skips the intro entirely.
        if (MorningSave.IsLoading || SteamReviewMode.IsPreview)
        {
            // On this path the window is hidden, the Timeline is kept from auto-playing,
            // intro-only objects other than this one are removed, and the black fade is cleared.
            // Gameplay ownership is never taken here.
            _window.alpha = 0f;
            _window.blocksRaycasts = false;
            if (nextCutscene != null)
            {
                nextCutscene.playOnAwake = false;
                nextCutscene.Stop();
            }
            if (destroyAfterIntro != null)
                foreach (var item in destroyAfterIntro)
                    if (item != null && item != gameObject)
                    {
                        item.SetActive(false);
                        Destroy(item);
                    }
            if (openingFade != null)
            {
                var fullyRevealed = openingFade.color;
                fullyRevealed.a = 0f;
                openingFade.color = fullyRevealed;
                openingFade.raycastTarget = false;
            }
            // While the object stays inactive, Start does not run, so playOnStart has no effect on
            // this path.
            gameObject.SetActive(false);
            return;
        }

        // Hide and disable gameplay immediately.
        PrepareGameplay();
    }

    private void Start()
    {
        if (playOnStart)
            Play();
    }

    /// <summary>
    /// Polls Escape only while this component still owns gameplay, no skip is running and the skip
    /// delay has passed. Keyboard.current is null when no keyboard exists.
    /// </summary>
    private void Update()
    {
        if (!_ownsGameplay || _skipping || Time.unscaledTime < _skipAvailableAt)
            return;
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            _skipRoutine = StartCoroutine(SkipIntro());
    }

    /// <summary>
    /// Freezes the paperwork without clearing the papers, so they stay visible under the fade. It
    /// then fades to black in 0.2 s, stops the Timeline, hides the intro objects, and runs
    /// StartGame and the reveal. _skipping makes StartGame and RevealFromFade return early, so it
    /// is cleared just before they are called.
    /// </summary>
    private IEnumerator SkipIntro()
    {
        _skipping = true;
        StopPaperwork(false);
        if (_revealFadeTween.isAlive)
            _revealFadeTween.Stop();
        // Clearing _ownsFade stops ReleasePresentation from restoring the saved fade alpha, which
        // leaves the black screen for RevealFromFade to fade out.
        _ownsFade = false;
        yield return null;
        if (openingFade != null)
        {
            openingFade.raycastTarget = true;
            _skipFadeTween = Tween.Alpha(openingFade, 1f, 0.2f, ease: Ease.InOutSine, useUnscaledTime: true);
            yield return _skipFadeTween.ToYieldInstruction();
        }
        if (nextCutscene != null)
            nextCutscene.Stop();
        if (destroyAfterIntro != null)
            foreach (var item in destroyAfterIntro)
                if (item != null && item != gameObject) item.SetActive(false);
        _skipping = false;

        StartGame();
        RevealFromFade();
        _skipRoutine = null;
    }

    /// <summary>
    /// Fades the black image from its current alpha to fully clear over openingFadeDuration, and
    /// stops blocking raycasts only once the fade finishes. Calling it again stops any earlier
    /// reveal first.
    /// </summary>
    public void RevealFromFade()
    {
        if (!Application.isPlaying || openingFade == null || _skipping)
            return;
        if (_revealFadeTween.isAlive)
            _revealFadeTween.Stop();
        _revealFadeTween = Tween.Alpha(openingFade, 0f, Mathf.Max(0.01f, openingFadeDuration), ease: Ease.InOutSine, useUnscaledTime: true)
            .OnComplete(() =>
            {
                if (openingFade != null)
                    openingFade.raycastTarget = false;
            });
    }

    /// <summary>
    /// Gives the player control without waiting for any authored outro beat.
    /// Calling this after the scripted beats is harmless.
    /// </summary>
    public void StartGame()
    {
        if (!Application.isPlaying || _skipping)
            return;

        // With hide left at its default, this destroys all papers and hides the window.
        StopPaperwork();

        // Runs before the ownership check, so listener pause and fade are released even when
        // gameplay has already been handed back.
        ReleasePresentation();

        // If gameplay was already out of our control, leave the new owner's visibility alone.
        if (!_ownsGameplay)
            return;

        _ownsGameplay = false;

        if (gameplayUI != null)
        {
            gameplayUI.alpha = _savedUIAlpha;
            gameplayUI.interactable = _savedInteractable;
            gameplayUI.blocksRaycasts = _savedRaycasts;
        }

        // Each hidden object gets back the activeSelf it had before PrepareGameplay; the map is
        // then emptied so a later intro records fresh states.
        foreach (var item in _hiddenObjectStates)
            if (item.Key != null)
                item.Key.SetActive(item.Value);
        _hiddenObjectStates.Clear();

        if (playerVisual != null)
            playerVisual.SetMeshVisibility(true);

        if (playerController != null)
            playerController.enabled = _savedPlayerControllerEnabled;

        MorningSave.CaptureMorning();
        InputManager.BlockUseFor(0.2f);
        InputManager.ResumeGameplay();
        // The Global action map returns to the enabled state recorded in PrepareGameplay.
        if (_savedGlobalInput) InputManager.Controls.Global.Enable();
        else InputManager.Controls.Global.Disable();

        // Remove the intro's temporary scene objects only after StartGame and after
        // the Next Cutscene / reveal have finished.
        if (destroyAfterIntro != null && destroyAfterIntro.Length > 0 && gameObject.activeInHierarchy)
            _cleanupRoutine = StartCoroutine(CleanupIntro());
    }

    /// <summary>
    /// Waits at least one frame, then keeps waiting until no director is tracked, the next cutscene
    /// is not playing, the reveal fade has ended and no skip coroutine remains, before destroying
    /// the intro objects.
    /// </summary>
    private IEnumerator CleanupIntro()
    {
        yield return null;
        while (_playingDirector != null || (nextCutscene != null && nextCutscene.state == PlayState.Playing)
               || _revealFadeTween.isAlive|| _skipRoutine != null)
            yield return null;
        foreach (var item in destroyAfterIntro)
            if (item != null)
                Destroy(item);
    }

    public void Play()
    {
        // Refuses to start outside play mode, while disabled, while the intro or Timeline is
        // playing, or while a cleanup or a skip is pending.
        if (!Application.isPlaying || !isActiveAndEnabled || IsPlaying || _cleanupRoutine != null || _skipRoutine != null)
            return;

        if (paperPrefab == null || papersContainer == null || firedStamp == null
            || paperPrefab.Find("Paper_Image")?.GetComponent<Image>() == null
            || paperPrefab.Find("Stamp") == null)
        {
            Debug.LogError("StartingCutscene: assign the Paper prefab (Paper_Image and Stamp), container and Fired.", this);
            return;
        }

        ClearPapers();
        if (_stampShakeTween.isAlive)
            StopStampShake();
        // Re-reads the rest position, so later shakes return the rect to where it is now.
        _shakeBasePosition = _shakeTarget.localPosition;
        _overloaded = false;
        _skipping = false;
        _skipAvailableAt = Time.unscaledTime + Mathf.Max(0f, skipDelay);
        _sprites.Clear();
        if (paperSprites != null)
            foreach (var sprite in paperSprites)
                if (sprite != null) _sprites.Add(sprite);

        if (previewPaper != null) previewPaper.gameObject.SetActive(false);
        firedStamp.gameObject.SetActive(false);
        firedStamp.localScale = _firedScale;
        // Negative infinity lets the first paper that lands be stamped at once.
        _nextStampAt = float.NegativeInfinity;
        _window.alpha = 1f;
        _window.blocksRaycasts = true;

        // TakePresentation also calls PrepareGameplay, so gameplay is taken here even if the call
        // in Awake returned early.
        TakePresentation();
        if (officeAmbience != null && officeAmbience.isActiveAndEnabled && officeAmbience.clip != null)
        {
            officeAmbience.loop = true;
            officeAmbience.Play();
        }

        // Make sure the layout is up to date before the first throw.
        Canvas.ForceUpdateCanvases();
        _routine = StartCoroutine(Run());
    }

    private IEnumerator Run()
    {
        // Waits one frame, fades the black image from 1 to 0, then restores the raycast flag saved
        // by TakePresentation.
        if (openingFade != null)
        {
            yield return null;
            _openingFadeTween = Tween.Alpha(openingFade, 1f, 0f, Mathf.Max(0.01f, openingFadeDuration), ease: Ease.InOutSine, useUnscaledTime: true);
            yield return _openingFadeTween.ToYieldInstruction();
            openingFade.raycastTarget = _savedFadeRaycasts;
        }

        if (initialDelay > 0f)
            yield return new WaitForSecondsRealtime(initialDelay);

        // Papers are scheduled against real time elapsed since this point. If frames lag, the
        // inner wait does not yield for papers already due, so several can be thrown in one frame
        // to catch up.
        float started = Time.unscaledTime;
        float duration = Mathf.Max(1f, paperworkDuration);
        float nextPaperAt = 0f;
        while (nextPaperAt < duration)
        {
            while (Time.unscaledTime - started < nextPaperAt)
                yield return null;

            float progress = Mathf.Clamp01(nextPaperAt / duration);
            if (!_overloaded && progress >= Mathf.Clamp(stampStopAt, 0f, 0.95f))
                EnterOverload();

            float acceleration = Mathf.Clamp(accelerationStart, 0f, 0.95f);
            // Tempo stays 0 until progress reaches accelerationStart, then rises linearly to 1 at
            // the end. With the defaults, at progress 0.575 tempo is (0.575 − 0.15) / 0.85 = 0.5,
            // giving an interval of Lerp(1.2, 0.04, 0.5) = 0.62 s.
            float tempo = Mathf.Clamp01((progress - acceleration) / (1f - acceleration));
            float interval = Mathf.Lerp(Mathf.Max(0.03f, paperIntervals.x), Mathf.Max(0.03f, paperIntervals.y), tempo);
            // A paper is final when the next scheduled time would reach duration, which also ends
            // the loop, so exactly the last throw is marked final.
            ThrowPaper(tempo, nextPaperAt + interval >= duration);
            nextPaperAt += interval;
        }

        // Wait until every paper has landed and finished stamping.
        while (_papers.Exists(paper => paper.IsAnimating))
            yield return null;

        // The ambience is faded only while it is playing and the fade duration is positive;
        // StopAudio then stops it and puts the volume back.
        if (officeAmbience != null && officeAmbience.isPlaying && officeFadeOutDuration > 0f)
        {
            _officeFadeTween = Tween.AudioVolume(officeAmbience, 0f, officeFadeOutDuration, ease: Ease.InOutSine, useUnscaledTime: true);
            yield return _officeFadeTween.ToYieldInstruction();
        }

        StopAudio();
        yield return new WaitForSecondsRealtime(Mathf.Max(0f, silenceBeforeFired));

        // The hard final hit lands on the last visible paper, not the blank desk.
        if (_papers.Count > 0)
        {
            // Centers the Fired stamp, in world space, on the image rect of the newest paper.
            var target = _papers[_papers.Count - 1].Image;
            firedStamp.position = target.TransformPoint(target.rect.center);
        }

        // Moved to the last sibling so it draws above every paper. It starts enlarged by
        // stampStartScale, at least 1×, and presses down to its authored scale.
        firedStamp.SetAsLastSibling();
        firedStamp.localScale = _firedScale * Mathf.Max(1f, stampStartScale);
        firedStamp.gameObject.SetActive(true);

        _firedMotion = Tween.Scale(
            firedStamp,
            _firedScale,
            Mathf.Max(0.01f, stampPressDuration),
            ease: Ease.InCubic,
            useUnscaledTime: true)
            .OnComplete(() => HitStamp(final: true));
        yield return _firedMotion.ToYieldInstruction();

        yield return new WaitForSecondsRealtime(Mathf.Max(0f, firedHold));

        if (openingFade != null)
        {
            openingFade.raycastTarget = true;
            // Fades the black image from 0 to 1 and blocks raycasts while doing so.
            _endingFadeTween = Tween.Alpha(openingFade, 0f, 1f, Mathf.Max(0.01f, endingFadeDuration), ease: Ease.InOutSine, useUnscaledTime: true);
            yield return _endingFadeTween.ToYieldInstruction();
        }

        // _routine is cleared before the handoff, so from here IsPlaying depends only on
        // _playingDirector.
        _routine = null;
        StopStampShake();
        _window.alpha = 0f;
        _window.blocksRaycasts = false;
        StopAudio();

        if (nextCutscene != null && nextCutscene.playableAsset != null)
        {
            // The Timeline owns the screen fade from here on.
            _ownsFade = false;
            _playingDirector = nextCutscene;
            _playingDirector.stopped += OnNextCutsceneStopped;
            // The listener pause goes back to its saved value so the Timeline's audio can play,
            // while the presentation stays owned until the director stops.
            AudioListener.pause = _savedAudioPause;
            // With no wrap mode the director stops at the end, which raises stopped and releases
            // the presentation in OnNextCutsceneStopped.
            _playingDirector.extrapolationMode = DirectorWrapMode.None;
            _playingDirector.time = 0d;
            _playingDirector.Play();
        }
        else
        {
            // Without a Timeline, this restores the listener pause and the fade image's pre-intro
            // alpha and raycast flag. Gameplay stays suspended until StartGame is called.
            ReleasePresentation();
        }
    }

    private void ThrowPaper(float tempo, bool isFinal)
    {
        // Keep only the newest papers; the oldest are removed first.
        while (_papers.Count >= Mathf.Max(1, maxVisiblePapers))
        {
            var old = _papers[0];
            old.Stop();
            old.Rect.gameObject.SetActive(false);
            Destroy(old.Rect.gameObject);
            _papers.RemoveAt(0);
        }
        var item = Instantiate(paperPrefab, papersContainer);
        item.SetAsLastSibling();
        var image = item.Find("Paper_Image").GetComponent<Image>();
        var stamp = (RectTransform)item.Find("Stamp");
        if (_sprites.Count > 0)
            image.sprite = _sprites[Random.Range(0, _sprites.Count)];
        stamp.gameObject.SetActive(false);
        // The stamp's scale is read from the fresh instance as the rest size that each press
        // tweens back to.
        var paper = new Paper { Rect = item, Image = image.rectTransform, Stamp = stamp, StampScale = stamp.localScale, IsFinal = isFinal };
        _papers.Add(paper);

        // The horizontal spread grows with tempo: with the defaults it is 50 at tempo 0 and 4 × 50
        // = 200 at tempo 1.
        float horizontalSpread = Mathf.Abs(landingSpread.x) * Mathf.Lerp(1f, Mathf.Max(1f, overloadHorizontalSpread), tempo);
        var landedPosition = paperPrefab.anchoredPosition;
        var landedRotation = paperPrefab.localRotation;
        // The final paper lands exactly at the prefab pose, with no jitter.
        if (!isFinal)
        {
            landedPosition += new Vector2(
                Random.Range(-horizontalSpread, horizontalSpread),
                Random.Range(-Mathf.Abs(landingSpread.y), Mathf.Abs(landingSpread.y)));
            landedRotation *= Quaternion.Euler(0f, 0f, Random.Range(-rotationSpread, rotationSpread));
        }
        var landedScale = paperPrefab.localScale;
        // A leftward throw offset is pushed further left by half of whatever container width
        // exceeds 800. For a width of 1200 and the default offset (−650, 100), the paper starts at
        // landing + (−850, 100).
        var startPosition = landedPosition + (throwOffset.x < 0f ? new Vector2(throwOffset.x - Mathf.Max(0f, papersContainer.rect.width - 800f) * 0.5f, throwOffset.y) : throwOffset);
        item.anchoredPosition = startPosition;
        // The paper starts with an extra spin of up to ±20 degrees and 1.12× scale, both easing
        // into the landing pose during the flight.
        item.localRotation = landedRotation * Quaternion.Euler(0f, 0f, Random.Range(-20f, 20f));
        item.localScale = landedScale * 1.12f;
        item.gameObject.SetActive(true);

        // With the defaults, flight time shrinks from 0.5 s to 0.2 s as tempo rises; each end is
        // clamped to at least 0.05 s.
        float duration = Mathf.Lerp(Mathf.Max(0.05f, throwDurations.x), Mathf.Max(0.05f, throwDurations.y), tempo);
        PlaySound(paperDropSoundId);
        // Position, rotation and scale tween together as one group, and the chained callback marks
        // the landing after all three finish.
        paper.Flight = Sequence.Create(useUnscaledTime: true)
            .Group(Tween.UIAnchoredPosition(item, landedPosition, duration, ease: Ease.OutCubic))
            .Group(Tween.LocalRotation(item, landedRotation, duration, ease: Ease.OutSine))
            .Group(Tween.Scale(item, landedScale, duration, ease: Ease.OutCubic))
            .ChainCallback(() => OnPaperLanded(paper));
    }

    private void OnPaperLanded(Paper paper)
    {
        // Every landing updates _lastLanded, even during overload or for the final paper, so a
        // stamp still pending on an older paper is dropped.
        _lastLanded = paper;
        if (_overloaded || paper.IsFinal)
            return;

        // Limit how often the stamp comes down.
        if (Time.unscaledTime < _nextStampAt)
            return;
        _nextStampAt = Time.unscaledTime + Mathf.Max(0.01f, stampCycle);

        // The stamp waits stampDelay. The callback re-checks its conditions because overload may
        // have begun, or another paper may have landed, during the wait.
        paper.PendingStamp = Sequence.Create(useUnscaledTime: true)
            .ChainDelay(Mathf.Max(0f, stampDelay))
            .ChainCallback(() =>
            {
                if (_overloaded || _lastLanded != paper || paper.IsFinal)
                    return;
                paper.Stamp.localScale = paper.StampScale * Mathf.Max(1f, stampStartScale);
                paper.Stamp.gameObject.SetActive(true);
                paper.StampMotion = Tween.Scale(
                    paper.Stamp,
                    paper.StampScale,
                    Mathf.Max(0.01f, stampPressDuration),
                    ease: Ease.InCubic,
                    useUnscaledTime: true)
                    .OnComplete(() => HitStamp(final: false));
            });
    }

    /// <summary>
    /// Called once from Run. It cancels every pending stamp delay and any press in progress, hiding
    /// that stamp and resetting its scale; stamps that already finished stay visible.
    /// </summary>
    private void EnterOverload()
    {
        _overloaded = true;
        foreach (var paper in _papers)
        {
            if (paper.PendingStamp.isAlive)
                paper.PendingStamp.Stop();

            if (!paper.StampMotion.isAlive)
                continue;

            paper.StampMotion.Stop();
            paper.Stamp.gameObject.SetActive(false);
            paper.Stamp.localScale = paper.StampScale;
        }
    }

    /// <summary>
    /// Plays the sound and restarts the shake for each impact, and drops small impacts that arrive
    /// after overload. A strength of zero still plays the sound but skips the shake.
    /// </summary>
    private void HitStamp(bool final)
    {
        if (!final && _overloaded)
            return;

        PlaySound(final ? firedStampSoundId : stampSoundId);
        StopStampShake();
        float strength = final ? firedShakeStrength : stampShakeStrength;
        float duration = final ? firedShakeDuration : stampShakeDuration;
        if (strength <= 0f)
            return;
        // The vertical amplitude is 65% of the horizontal: firedShakeStrength 12 gives (12, 7.8).
        _stampShakeTween = Tween.ShakeLocalPosition(
            _shakeTarget,
            new Vector3(strength, strength * 0.65f, 0f),
            Mathf.Max(0.01f, duration),
            22f,
            useUnscaledTime: true);
    }

    /// <summary>
    /// Snaps the rect back to _shakeBasePosition, because stopping a shake midway can leave the
    /// rect offset.
    /// </summary>
    private void StopStampShake()
    {
        if (_stampShakeTween.isAlive)
            _stampShakeTween.Stop();
        if (_shakeTarget != null)
            _shakeTarget.localPosition = _shakeBasePosition;
    }

    private void PlaySound(string soundId)
    {
        if (cutsceneAudio != null && cutsceneAudio.isActiveAndEnabled && !string.IsNullOrEmpty(soundId))
            cutsceneAudio.PlayCharacterSound(soundId);
    }

    private void StopAudio()
    {
        if (_officeFadeTween.isAlive)
            _officeFadeTween.Stop();
        if (cutsceneAudio != null)
            cutsceneAudio.StopAllSounds();
        if (officeAmbience != null)
        {
            officeAmbience.Stop();
            officeAmbience.volume = _savedOfficeVolume;
        }
    }

    /// <summary>
    /// Guarded by _ownsPresentation. It pauses the AudioListener while letting the cutscene source
    /// and ambience ignore that pause, and forces the fade image fully black and raycast-blocking.
    /// Each prior value is saved for ReleasePresentation.
    /// </summary>
    private void TakePresentation()
    {
        if (_ownsPresentation)
            return;

        PrepareGameplay();

        _ownsPresentation = true;
        _savedAudioPause = AudioListener.pause;
        AudioListener.pause = true;
        if (audioSource != null)
        {
            _savedIgnorePause = audioSource.ignoreListenerPause;
            audioSource.ignoreListenerPause = true;
        }
        if (officeAmbience != null)
        {
            _savedAmbienceIgnorePause = officeAmbience.ignoreListenerPause;
            _savedOfficeVolume = officeAmbience.volume;
            officeAmbience.ignoreListenerPause = true;
        }
        if (openingFade != null)
        {
            _ownsFade = true;
            var fadeColor = openingFade.color;
            _savedFadeAlpha = fadeColor.a;
            _savedFadeRaycasts = openingFade.raycastTarget;
            fadeColor.a = 1f;
            openingFade.color = fadeColor;
            openingFade.raycastTarget = true;
        }
    }

    /// <summary>
    /// Acts at most once per ownership period: Awake calls it early, and the repeat call from
    /// TakePresentation returns at once while _ownsGameplay is set.
    /// </summary>
    private void PrepareGameplay()
    {
        if (!Application.isPlaying || !isActiveAndEnabled || _ownsGameplay)
            return;

        _ownsGameplay = true;
        _savedGlobalInput = InputManager.Controls.Global.enabled;
        InputManager.SuspendGameplay();
        InputManager.Controls.Global.Disable();

        if (gameplayUI != null)
        {
            _savedUIAlpha = gameplayUI.alpha;
            _savedInteractable = gameplayUI.interactable;
            _savedRaycasts = gameplayUI.blocksRaycasts;
            gameplayUI.alpha = 0f;
            gameplayUI.interactable = gameplayUI.blocksRaycasts = false;
        }

        if (hiddenDuringIntro != null)
            foreach (var item in hiddenDuringIntro)
            {
                if (item == null || _hiddenObjectStates.ContainsKey(item))
                    continue;
                _hiddenObjectStates.Add(item, item.activeSelf);
                item.SetActive(false);
            }

        // Player references not assigned in the inspector are looked up on the scene's player,
        // when one exists.
        var player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        if (playerVisual == null && player != null)
            playerVisual = player.GetComponent<PlayerVisual>();
        if (playerController == null && player != null)
            playerController = player.GetComponent<PlayerController>();

        if (playerVisual != null)
            playerVisual.SetMeshVisibility(false);
        if (playerController != null)
        {
            _savedPlayerControllerEnabled = playerController.enabled;
            playerController.enabled = false;
        }
    }

    /// <summary>
    /// Undoes TakePresentation. The fade is restored only while _ownsFade is set, and the skip and
    /// Timeline paths clear that flag.
    /// </summary>
    private void ReleasePresentation()
    {
        if (!_ownsPresentation)
            return;

        _ownsPresentation = false;
        AudioListener.pause = _savedAudioPause;
        StopAudio();
        StopStampShake();
        if (audioSource != null)
            audioSource.ignoreListenerPause = _savedIgnorePause;
        if (officeAmbience != null)
            officeAmbience.ignoreListenerPause = _savedAmbienceIgnorePause;

        if (_ownsFade && openingFade != null)
        {
            var fade = openingFade.color;
            fade.a = _savedFadeAlpha;
            openingFade.color = fade;
            openingFade.raycastTarget = _savedFadeRaycasts;
        }

        _ownsFade = false;
    }

    private void OnNextCutsceneStopped(PlayableDirector director)
    {
        // Unsubscribes first, so a later stop of the same director does not call back here.
        director.stopped -= OnNextCutsceneStopped;
        _playingDirector = null;
        ReleasePresentation();
    }

    private void ClearPapers()
    {
        foreach (var paper in _papers)
        {
            paper.Stop();
            if (paper.Rect != null)
            {
                paper.Rect.gameObject.SetActive(false);
                Destroy(paper.Rect.gameObject);
            }
        }
        _papers.Clear();
        _lastLanded = null;
    }

    /// <summary>
    /// With hide false, as on the skip path, papers stay frozen on screen; otherwise they are
    /// destroyed and the window is hidden.
    /// </summary>
    private void StopPaperwork(bool hide = true)
    {
        if (_routine != null)
            StopCoroutine(_routine);
        _routine = null;
        if (_firedMotion.isAlive)
            _firedMotion.Stop();

        if (_openingFadeTween.isAlive)
            _openingFadeTween.Stop();
        if (_endingFadeTween.isAlive)
            _endingFadeTween.Stop();
        if (_officeFadeTween.isAlive)
            _officeFadeTween.Stop();
        StopStampShake();

        if (!hide)
        {
            foreach (var paper in _papers)
                paper.Stop();
            return;
        }
        ClearPapers();
        if (_window != null)
        {
            _window.alpha = 0f;
            _window.blocksRaycasts = false;
        }
    }

    /// <summary>
    /// Stops everything this component started and gives back the presentation. Gameplay ownership
    /// is left as it is; only StartGame returns it.
    /// </summary>
    private void OnDisable()
    {
        StopPaperwork();
        if (_skipRoutine != null)
            StopCoroutine(_skipRoutine);
        _skipRoutine = null;
        _skipping = false;
        if (_skipFadeTween.isAlive)
            _skipFadeTween.Stop();
        if (_revealFadeTween.isAlive)
            _revealFadeTween.Stop();
        if (_playingDirector != null)
            _playingDirector.stopped -= OnNextCutsceneStopped;
        _playingDirector = null;
        ReleasePresentation();
    }

    /// <summary>True while the intro or the following Timeline is playing.</summary>
    public bool IsPlaying => _routine != null || _playingDirector != null;
    /// <summary>
    /// _ownsPresentation pairs TakePresentation with ReleasePresentation, and _ownsGameplay pairs
    /// PrepareGameplay with StartGame.
    /// </summary>
    private bool _ownsPresentation;
    private bool _savedGlobalInput;
    private bool _savedAudioPause;
    private bool _savedIgnorePause;
    private bool _ownsGameplay;
    private bool _savedPlayerControllerEnabled;
    private float _nextStampAt;
    /// <summary>
    /// Positive infinity until Play sets a real time, so Update never starts a skip before the
    /// intro runs.
    /// </summary>
    private float _skipAvailableAt = float.PositiveInfinity;
    private bool _savedAmbienceIgnorePause;
    private float _savedOfficeVolume;
    private float _savedUIAlpha;
    private bool _savedInteractable;
    private bool _savedRaycasts;
    private float _savedFadeAlpha;
    private bool _savedFadeRaycasts;
    private bool _ownsFade;
    private bool _overloaded;
    private bool _skipping;
    private RectTransform _shakeTarget;
    private Vector3 _shakeBasePosition;
    private Vector3 _firedScale;
    private PlayableDirector _playingDirector;
    private Tween _stampShakeTween;
}
