/*
 * Runs a phone-mode job-screening minigame. On enable it picks a random number of job postings,
 * spawns them as a stacked column that scrolls down toward a despawn line, and pulls the bottom
 * one into a preview panel. Horizontal move input replies (right) or skips (left), and each choice
 * changes a running score according to how many of the job's required skills the player already
 * knows, plays feedback, then loads the next posting. Once the preview, the column and the queue
 * are all empty, the preview slides away and a mail-check screen zooms the camera, shakes a letter
 * and rolls a score-weighted interview chance. The outcome either activates the interview object
 * or closes the app, and disabling the object stops running sequences and coroutines and destroys
 * spawned listings.
 */
using System.Collections;
using System.Collections.Generic;
using PrimeTween; // Make sure PrimeTween is imported
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro; // Import TMPro for TextMeshProUGUI

public partial class WorkSearch_Game : MonoBehaviour
{
    /// <summary>
    /// Used for app cancellation registration, decision and result sounds, the press animation and
    /// closing the app.
    /// </summary>
    [SerializeField] private PC_Main pC_Main;
    [SerializeField] private GameObject workPrefab; // The prefab with JobListingItem
    [SerializeField] private Transform workSpace; // The container
    [SerializeField] private Transform spawnPoint;
    [SerializeField] private Transform despawnPoint;
    /// <summary>
    /// Sampled with replacement by FillJobQueue, so it needs at least one entry whenever the game
    /// is enabled.
    /// </summary>
    [SerializeField] private List<JobData> allJobs;
    [Tooltip("Extra coverage on each side of the Preview rectangle, in UI units.")]
    [SerializeField] private Vector2 feedbackPadding = new Vector2(5f, 6f);
    /// <summary>
    /// Minimum time a decision's feedback stays up before the next job appears; ResolveDecision
    /// also floors it at 0.08 s and stretches it to the effect's duration.
    /// </summary>
    [SerializeField][Min(0.08f)] private float decisionHold = 0.24f;
    /// <summary>
    /// The fade-out is clamped to the hold time, but the fade-in of the next job uses this value
    /// unclamped.
    /// </summary>
    [SerializeField][Min(0f)] private float contentFadeDuration = 0.08f;
    /// <summary>
    /// Effect strength for a correct skip; replies and wrong skips always use 1.
    /// </summary>
    [SerializeField][Range(0f, 1f)] private float correctSkipStrength = 0.55f;
    /// <summary>
    /// Horizontal shake amplitude for wrong decisions; zero turns the shake off.
    /// </summary>
    [SerializeField][Min(0f)] private float errorShakeStrength = 2f;
    [SerializeField] private string correctSoundId = "JobCorrect";
    [SerializeField] private string incorrectSoundId = "JobIncorrect";

    [Header("Preview Zone")]
    [SerializeField] private Image avatarImage; // Your Pixel Avatar (Avatar/Logo)
    [SerializeField] private TextMeshProUGUI companyName; // Company Name Text
    [SerializeField] private Transform skillGroup; // Where icons go

    [SerializeField] private Image skipButton;
    [SerializeField] private Image replyButton;

    [SerializeField] private List<Sprite> avatarSprites;
    [SerializeField] private GameObject skillIconPrefab;

    [Header("Settings")]
    [SerializeField] private int minJobs = 10;
    [SerializeField] private int maxJobs = 15;
    /// <summary>
    /// Local units per second, used both for the rigid scroll and for the catch-up of lagging
    /// listings.
    /// </summary>
    [SerializeField] private float scrollSpeed = 50f;
    /// <summary>
    /// Gap between listings when spawned and the gap MoveListing restores once the column has
    /// landed.
    /// </summary>
    [SerializeField] private float verticalSpacing = 150f;

    [SerializeField] private int baseScore = 10;
    [SerializeField] private float correctMult = 1.2f;
    /// <summary>
    /// Score at which the performance ratio reaches 1: with 200, a score of 100 counts as half
    /// performance.
    /// </summary>
    [SerializeField] private float scoreToChanceScale = 200f;
    /// <summary>
    /// Ceiling for the final interview chance, whatever the base chance or score.
    /// </summary>
    [SerializeField] private float maxChance = 0.9f; // Max 90% chance

    [Header("Result Screen")]
    [SerializeField] private GameObject resultScreen;
    /// <summary>
    /// Slides 800 UI units left when results start; Awake records its home position and
    /// ResetSearchState puts it back.
    /// </summary>
    [SerializeField] private RectTransform previewZone; // Drag your Preview Panel here
    [SerializeField] private Image resultLetterImage;   // Drag the empty "Envelope 1" here
    [SerializeField] private Sprite letterWaitingSprite; // Image when "..." is waiting (Closed)
    [SerializeField] private Sprite letterSuccessSprite; // Image if interview is granted (Opened)
    [SerializeField] private Sprite letterEmptySprite; //  Image if they reject (Empty white mail)
    [SerializeField] private Image loadingBar; // Drag the bar image here
    [SerializeField] private TextMeshProUGUI checkingText; // "Mail Checking..." Text
    [SerializeField] private CinemachineCamera resultCamera;

    [SerializeField] private float resultCameraFOV = 35f; // Lower number = Closer zoom (Close-up)
    [SerializeField] private float normalCameraFOV = 60f; // The FOV you started with
    [Header("Letter reveal")]
    [SerializeField][Min(0.1f)] private float mailCheckDuration = 2.5f;
    [SerializeField][Min(0f)] private float resultHoldDuration = 1.5f;
    [SerializeField][Min(0f)] private float cameraReturnDuration = 0.3f;
    [Tooltip("Maximum letter movement in UI units while waiting. The camera itself does not shake.")]
    [SerializeField][Min(0f)] private float letterShakeStrength = 1.2f;
    [SerializeField][Min(0f)] private float letterShakeRotation = 0.7f;
    /// <summary>
    /// Clamped to 0.3 when used; zero skips the reveal punch.
    /// </summary>
    [SerializeField][Range(0f, 0.3f)] private float letterRevealPunch = 0.08f;
    [SerializeField] private string interviewSoundId = "JobInterview";
    [SerializeField] private string noResponseSoundId = "JobNoResponse";

    [SerializeField] private GameObject interviewMiniGame; // The existing interview minigame object

    private int _totalJobsCount; // How many jobs were spawned
    private JobData _currentPreviewJob; // Current item in Preview
    /// <summary>
    /// Ordered bottom to top: index 0 is the lowest listing, which is the next to enter the
    /// preview.
    /// </summary>
    private List<JobListingItem> _activeListings = new List<JobListingItem>(); // The list
    /// <summary>
    /// Every instantiated listing, kept even after it leaves _activeListings so OnDisable can
    /// destroy any still alive.
    /// </summary>
    private readonly List<GameObject> _spawnedListings = new List<GameObject>();
    /// <summary>
    /// Consume animations, kept so OnDisable can stop them before their destroy callbacks run.
    /// </summary>
    private readonly List<Sequence> _listingSequences = new List<Sequence>();

    /// <summary>
    /// Filled and then fully drained by SpawnAllJobs within the same OnEnable, so it is empty for
    /// the rest of a round.
    /// </summary>
    private Queue<JobData> _jobQueue = new Queue<JobData>();
    /// <summary>
    /// Recomputed by FillSkillGroup for each job that enters the preview and read by OnReply and
    /// OnSkip.
    /// </summary>
    private int _matchedSkillCount; // Stores how many correct skills met
    private int _totalScore; // Tracks player's performance

    private Sequence _skipButtonSequence;
    private Sequence _replyButtonSequence;

    private Vector2 _previewHomePosition;
    private Vector3 _skipButtonBaseScale;
    private Vector3 _replyButtonBaseScale;
    private Sequence _resultSequence;
    private Sequence _letterRevealSequence;
    private Vector3 _letterHomePosition;
    private Quaternion _letterHomeRotation;
    private Vector3 _letterHomeScale;
    /// <summary>
    /// Set only once a letter pose has been captured, so RestoreLetterPose never writes an
    /// uninitialised pose.
    /// </summary>
    private bool _hasLetterHome;

    private Tween _errorShake;
    private JobDecisionVFX _decisionVFX;
    private Vector3 _errorShakeHome;
    /// <summary>
    /// Lets StopErrorShake restore the target only when a shake actually recorded its start
    /// position.
    /// </summary>
    private bool _hasErrorShakeHome;
    /// <summary>
    /// True from the moment a reply or skip is accepted until the next job has faded in; it blocks
    /// input and further decisions.
    /// </summary>
    private bool _decisionInProgress;
    /// <summary>
    /// Each preview graphic paired with the alpha it had when captured.
    /// </summary>
    private readonly List<(Graphic graphic, float alpha)> _previewGraphics = new List<(Graphic, float)>();
    /// <summary>
    /// OnMove acts only on values this gate lets through from TryRead; OnEnable resets it against
    /// the same action.
    /// </summary>
    private readonly DiscreteMoveGate _moveGate = new DiscreteMoveGate(0.1f);
    /// <summary>
    /// Localization key for the result text; while null or empty, RefreshMailText leaves the text
    /// unchanged.
    /// </summary>
    private string _mailTextKey;
    private string _mailDots = string.Empty;

    [Header("Decision feedback")]
    [SerializeField] private JobDecisionVFX correctDecisionVFX;
    [SerializeField] private JobDecisionVFX incorrectDecisionVFX;
    [Tooltip("Defaults to the parent of Skill Group (the Preview panel). Effects stay inside this rectangle.")]
    [SerializeField] private RectTransform feedbackArea;
    [Tooltip("Optional content transform; leave empty to shake only the portrait on mistakes.")]
    [SerializeField] private Transform errorShakeTarget;

    /// <summary>
    /// Captures the preview position and button scales before any tween can change them, and
    /// resolves the optional feedback targets.
    /// </summary>
    private void Awake()
    {
        _previewHomePosition = previewZone.anchoredPosition;
        _skipButtonBaseScale = skipButton.transform.localScale;
        _replyButtonBaseScale = replyButton.transform.localScale;
        if (feedbackArea == null) feedbackArea = skillGroup.parent as RectTransform;
        if (feedbackArea == null) feedbackArea = previewZone;
        if (errorShakeTarget == null) errorShakeTarget = avatarImage.transform;
    }


    /// <summary>
    /// Clears leftovers from a previous round before hooking input, so a re-enabled game starts
    /// from a zero score and an empty column.
    /// </summary>
    private void OnEnable()
    {
        GameLocalization.Changed += RefreshLocalizedText;
        pC_Main.RegisterAppCancellation(this, CancelGame);
        ResetSearchState();
        InputManager.EnterPhoneMode(); // Enable UI Input
        _moveGate.Reset(InputManager.Controls.SmartPhone.Move);
        InputManager.Controls.SmartPhone.Move.performed += OnMove;
        InputManager.Controls.SmartPhone.Move.canceled += OnMove;

        // Random.Range with ints excludes its upper bound, hence the +1.
        _totalJobsCount = Random.Range(minJobs, maxJobs + 1);
        FillJobQueue(_totalJobsCount); // Create the queue
        SpawnAllJobs(); // Spawn items spaced out
        TryFillPreview(); // Load first job into Preview
    }

    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshLocalizedText;
        // Cleanup still runs when pC_Main is missing; only the unregistration is skipped.
        if (pC_Main != null)
        {
            pC_Main.UnregisterAppCancellation(this);
        }
        InputManager.Controls.SmartPhone.Move.performed -= OnMove;
        InputManager.Controls.SmartPhone.Move.canceled -= OnMove;

        StopAllCoroutines();
        ResetDecisionFeedback();
        ResetLetterFeedback();
        // Stops only tweens that target this object's own transform; the sequences and listings
        // are handled below.
        Tween.StopAll(transform);

        foreach (var sequence in _listingSequences)
        {
            if (sequence.isAlive) sequence.Stop();
        }
        _listingSequences.Clear();

        // Unity's null check skips listings that were already destroyed after their consume
        // animation.
        foreach (var listing in _spawnedListings)
        {
            if (listing != null) Destroy(listing);
        }
        _spawnedListings.Clear();
        _activeListings.Clear();
        _jobQueue.Clear();
        _currentPreviewJob = null;

        // Stopping the result sequence keeps its callback from reactivating the result screen
        // after the game is disabled.
        if (_resultSequence.isAlive) _resultSequence.Stop();
        if (_skipButtonSequence.isAlive) _skipButtonSequence.Stop();
        if (_replyButtonSequence.isAlive) _replyButtonSequence.Stop();

        resultScreen.SetActive(false);
        // LensSettings is a struct, so the lens is copied, changed and assigned back.
        LensSettings lens = resultCamera.Lens;
        lens.FieldOfView = normalCameraFOV;
        resultCamera.Lens = lens;
    }
    /// <summary>
    /// Registered with pC_Main in OnEnable; deactivating the object runs all of OnDisable's
    /// cleanup.
    /// </summary>
    private void CancelGame()
    {
        gameObject.SetActive(false);
    }
    

    private void Update()
    {

        MoveListing();
    }

    /// <summary>
    /// Values with |x| below 0.5 are ignored: x = 0.7 replies, x = -0.7 skips, x = 0.3 does
    /// nothing.
    /// </summary>
    private void OnMove(InputAction.CallbackContext context)
    {
        if (!_moveGate.TryRead(context, out Vector2 moveInput)) return;
        if (_currentPreviewJob == null || _decisionInProgress || InputManager.IsUseBlocked) return;

        // Ignore tiny input (deadzone)
        if (Mathf.Abs(moveInput.x) < 0.5f) return;

        if (moveInput.x > 0) OnReply();
        else OnSkip();
    }

    /// <summary>
    /// Works in two phases. While the bottom listing is above the despawn line, the whole column
    /// moves down rigidly. Once it reaches the line, it is pinned there and each higher listing
    /// falls only until it sits one spacing above its lower neighbour, which closes the gap left
    /// when the bottom listing moves into the preview.
    /// </summary>
    private void MoveListing()
    {
        if (_activeListings.Count == 0) return;

        // Check if bottom item reached despawn
        JobListingItem bottomItem = _activeListings[0];

        // While the bottom item is above the despawn line, move the entire list down
        if (bottomItem.transform.localPosition.y > despawnPoint.localPosition.y)
        {
            // Move entire list down
            for (int i = 0; i < _activeListings.Count; i++)
            {
                _activeListings[i].transform.localPosition +=
                    Vector3.down * scrollSpeed * Time.deltaTime;
            }
            // Returning here keeps the catch-up pass below from running while the column is still
            // scrolling as a whole.
            return;
        }

        // Bottom item snaps exactly to despawn line
        Vector3 bottomPos = bottomItem.transform.localPosition;
        // Pinning the bottom listing removes the overshoot from the last frame's step.
        bottomPos.y = despawnPoint.localPosition.y;
        bottomItem.transform.localPosition = bottomPos;
        
        for (int i = 1; i < _activeListings.Count; i++)
        {
            // Each item snaps to the position one spacing above the one below it
            JobListingItem item = _activeListings[i];
            // The loop runs bottom-up, so the neighbour's position is already this frame's: with
            // despawn at -300 and spacing 150, targets are -150, 0, 150 and so on.
            float targetY = _activeListings[i - 1].transform.localPosition.y + verticalSpacing;

            // Only move if the item is too high (lag from the group)
            if (item.transform.localPosition.y > targetY)
            {
                item.transform.localPosition += Vector3.down * scrollSpeed * Time.deltaTime;

                // Prevent overshooting the target
                if (item.transform.localPosition.y < targetY)
                {
                    Vector3 snapPos = item.transform.localPosition;
                    snapPos.y = targetY;
                    item.transform.localPosition = snapPos;
                }
            }
        }
    }

    /// <summary>
    /// Sampled with replacement, so the same job can appear several times; a count of zero leaves
    /// the queue empty.
    /// </summary>
    private void FillJobQueue(int count)
    {
        _jobQueue.Clear(); // Clear previous queue

        for (int i = 0; i < count; i++)
        {
            JobData job = allJobs[Random.Range(0, allJobs.Count)];
            _jobQueue.Enqueue(job); // Add job to queue
        }
    }

    /// <summary>
    /// Dequeue order becomes bottom-to-top order in _activeListings, since each index places the
    /// listing one spacing higher.
    /// </summary>
    private void SpawnAllJobs()
    {
        int spawnCount = 0;

        while (_jobQueue.Count > 0)
        {
            JobData job = _jobQueue.Dequeue(); // Get next job from queue

            // Spawn it. This will create the "Spacing" effect automatically.
            SpawnJob(job, spawnCount);
            spawnCount++;
        }
    }

    private void SpawnJob(JobData data, int index)
    {
        GameObject itemObj = Instantiate(workPrefab, workSpace);
        _spawnedListings.Add(itemObj);
        // For example, spawn y 0, spacing 150 and index 3 give y 450.
        Vector3 spawn = spawnPoint.localPosition + (Vector3.up * (index * verticalSpacing));

        itemObj.transform.localPosition = spawn;

        JobListingItem item = itemObj.GetComponent<JobListingItem>();
        item.Setup(data);
        _activeListings.Add(item); // Add to list
    }

    /// <summary>
    /// Removing the bottom listing from _activeListings at once makes the next one the new bottom,
    /// so MoveListing closes the column behind it. The GameObject stays in _spawnedListings until
    /// its shrink animation destroys it.
    /// </summary>
    private void TryFillPreview()
    {
        // If preview is already full, do nothing
        if (_currentPreviewJob != null) return;
        // If no jobs remain, do nothing
        if (_activeListings.Count == 0) return;

        // Get Item #1 (The last hatch)
        JobListingItem itemToPreview = _activeListings[0];
        _activeListings.RemoveAt(0); // Remove from physical list
        MoveToPreview(itemToPreview.Data);
        PlayListingConsumeEffect(itemToPreview);
    }

    private void MoveToPreview(JobData data)
    {
        _currentPreviewJob = data; // Set current info

        // 1. Update Image (using Icon from Data)
        avatarImage.sprite = data.icon;
        // Falls back to a random avatar only when the job has no icon and the fallback list is
        // non-empty.
        if (avatarImage.sprite == null && avatarSprites != null && avatarSprites.Count > 0)
            avatarImage.sprite = avatarSprites[Random.Range(0, avatarSprites.Count)];
        avatarImage.preserveAspect = true;

        // 2. Update Text (using Title from Data)
        companyName.text = data.LocalizedTitle;

        // 3. Clear old skill icons visually
        for (int i = skillGroup.childCount - 1; i >= 0; i--)
        {
            // Destroy takes effect at the end of the frame. Deactivating first hides the icon at
            // once and keeps it out of CapturePreviewGraphics, because GetComponentsInChildren
            // skips inactive objects by default.
            skillGroup.GetChild(i).gameObject.SetActive(false);
            Destroy(skillGroup.GetChild(i).gameObject);
        }

        FillSkillGroup(data);
        // Must run after FillSkillGroup so the new skill icons are included in the fade.
        CapturePreviewGraphics();
    }

    /// <summary>
    /// Creates one icon per required skill and tints each one the player knows green. Duplicate
    /// requirements are counted each time, so they raise the score multiplier.
    /// </summary>
    private void FillSkillGroup(JobData data)
    {
        _matchedSkillCount = 0;
        foreach (SkillType reqSkill in data.requiredSkills)
        {
            GameObject iconObj = Instantiate(skillIconPrefab, skillGroup);
            Image iconImg = iconObj.GetComponent<Image>();
            iconImg.sprite = SceneVariables.Instance.skillDatabase.GetIcon(reqSkill);

            bool hasSkill = SceneVariables.Instance.knownSkills.Contains(reqSkill);

            if (hasSkill)
            {
                iconImg.color = Color.green; // THIS LINE FIXES THE GREEN
                _matchedSkillCount++;
            }
        }
    }

    private void PlayListingConsumeEffect(JobListingItem listing)
    {
        // Shrinks the listing to zero while tilting it 15 degrees over 0.25 s, then destroys it.
        _listingSequences.Add(Sequence.Create()
            .Group(Tween.Scale(listing.transform, Vector3.zero, 0.25f, Ease.InBack))
            .Group(Tween.LocalRotation(listing.transform, Quaternion.Euler(0, 0, 15), 0.25f, Ease.InBack))
            .ChainCallback(() => Destroy(listing.gameObject)));
    }
    
    /// <summary>
    /// Replying to a job with no known skill costs 50 points. Otherwise the score rises by
    /// round(baseScore × correctMult^matched): with 10 and 1.2, one skill gives 12 and three give
    /// round(17.28) = 17. The reply counts as correct exactly when at least one skill matched.
    /// </summary>
    private void OnReply()
    {
        if (_decisionInProgress || _currentPreviewJob == null) return;
        
        _decisionInProgress = true;
        // Applications are recorded only for replies, never for skips.
        if (GameManager.Instance != null) GameManager.Instance.RecordApplicationSent();
        PlayButtonPress(replyButton);
        if (_matchedSkillCount == 0)
        {
            _totalScore -= 50;
        }
        else
        {
            int earned = Mathf.RoundToInt(baseScore * Mathf.Pow(correctMult, _matchedSkillCount));
            _totalScore += earned;
        }
        StartCoroutine(ResolveDecision(_matchedSkillCount > 0, replyButton, 1f));
    }

    /// <summary>
    /// Skipping a job with any known skill costs 10 points and counts as wrong. Skipping one with
    /// none is correct, leaves the score unchanged and plays a weaker effect.
    /// </summary>
    private void OnSkip()
    {
        if (_decisionInProgress || _currentPreviewJob == null) return;

        _decisionInProgress = true;
        PlayButtonPress(skipButton);
        if (_matchedSkillCount > 0) // If there's skill but want to skip
        {
            _totalScore -= 10;
        }
        bool skipped = _matchedSkillCount == 0;
        StartCoroutine(ResolveDecision(skipped, skipButton,
            skipped ? correctSkipStrength : 1f));
    }

    /// <summary>
    /// Plays sound, effect and optional shake, then waits for hold = max(0.08, decisionHold, effect
    /// duration). The preview fades out during the last `fade` seconds of the hold; for example,
    /// 0.24 and 0.08 give a 0.16 s wait plus a 0.08 s fade. The next job is then loaded and faded
    /// in.
    /// </summary>
    private IEnumerator ResolveDecision(bool correct, Image button, float strength)
    {
        if (pC_Main != null) pC_Main.PlayPCSound(correct ? correctSoundId : incorrectSoundId);

        float hold = Mathf.Max(0.08f, decisionHold);
        JobDecisionVFX prefab = correct ? correctDecisionVFX : incorrectDecisionVFX;
        if (prefab != null && feedbackArea != null)
        {
            _decisionVFX = Instantiate(prefab, feedbackArea);
            RectTransform vfxRect = _decisionVFX.rectTransform;
            // Stretches the effect over feedbackArea grown by the padding on every side.
            vfxRect.anchorMin = Vector2.zero; vfxRect.anchorMax = Vector2.one;
            Vector2 padding = new Vector2(Mathf.Max(0f, feedbackPadding.x), Mathf.Max(0f, feedbackPadding.y));
            vfxRect.offsetMin = -padding; vfxRect.offsetMax = padding;
            vfxRect.localScale = Vector3.one;
            vfxRect.SetAsLastSibling();
            // The button position is converted into 0 to 1 coordinates of the padded rectangle.
            // InverseLerp clamps, so a button outside it maps onto the nearest edge; a button at
            // the rectangle's centre gives (0.5, 0.5).
            Vector3 local = feedbackArea.InverseTransformPoint(button.transform.position);
            Rect area = feedbackArea.rect;
            area = new Rect(area.xMin - padding.x, area.yMin - padding.y,
                area.width + padding.x * 2f, area.height + padding.y * 2f);
            Vector2 origin = new Vector2(
                Mathf.InverseLerp(area.xMin, area.xMax, local.x),
                Mathf.InverseLerp(area.yMin, area.yMax, local.y));
            _decisionVFX.gameObject.SetActive(true);
            _decisionVFX.Play(origin, strength);
            hold = Mathf.Max(hold, _decisionVFX.Duration);
        }
        if (!correct && errorShakeTarget != null && errorShakeStrength > 0f)
        {
            // Any running shake is stopped first, so the recorded home is the resting position and
            // not a shaken one.
            StopErrorShake(); _errorShakeHome = errorShakeTarget.localPosition; _hasErrorShakeHome = true;
            _errorShake = Tween.ShakeLocalPosition(errorShakeTarget, new Vector3(errorShakeStrength, 0f, 0f),
                0.16f, 16f, true, Ease.Default, 0f);
        }
        // Clamping keeps the fade within the hold, so the wait before it is never negative.
        float fade = Mathf.Clamp(contentFadeDuration, 0f, hold);
        if (hold > fade) yield return new WaitForSeconds(hold - fade);
        yield return FadePreviewContent(0f, fade);
        StopErrorShake();
        if (_decisionVFX != null) Destroy(_decisionVFX.gameObject);
        _decisionVFX = null;
        ClearPreview();
        // By this point CapturePreviewGraphics has hidden the new job because a decision is still
        // in progress, so the new job fades in from zero. With no job left, only the alpha is
        // reset.
        if (_currentPreviewJob != null) yield return FadePreviewContent(1f, contentFadeDuration);
        else SetPreviewContentAlpha(1f);
        // Input stays locked until the fade-in has finished.
        _decisionInProgress = false;
    }
    
    private void CapturePreviewGraphics()
    {
        _previewGraphics.Clear();
        _previewGraphics.Add((avatarImage, avatarImage.color.a));
        _previewGraphics.Add((companyName, companyName.color.a));
        foreach (Graphic graphic in skillGroup.GetComponentsInChildren<Graphic>())
            _previewGraphics.Add((graphic, graphic.color.a));
        // New content loaded in the middle of a decision starts invisible so ResolveDecision can
        // fade it in.
        if (_decisionInProgress) SetPreviewContentAlpha(0f);
    }
    /// <summary>
    /// The start value is inferred from the target (1 when fading to 0, otherwise 0), so this fits
    /// only full fades. A zero duration skips the loop and snaps straight to the target.
    /// </summary>
    private IEnumerator FadePreviewContent(float target, float duration)
    {
        float from = target == 0f ? 1f : 0f, elapsed = 0f;
        while (elapsed < duration)
        { elapsed += Time.deltaTime; SetPreviewContentAlpha(Mathf.Lerp(from, target, Mathf.Clamp01(elapsed / duration))); yield return null; }
        SetPreviewContentAlpha(target);
    }
    /// <summary>
    /// Returns the preview and buttons to their resting state; OnDisable and ResetSearchState both
    /// use it.
    /// </summary>
    private void ResetDecisionFeedback()
    {
        _decisionInProgress = false;
        if (_decisionVFX != null) Destroy(_decisionVFX.gameObject);
        _decisionVFX = null; StopErrorShake(); SetPreviewContentAlpha(1f); _previewGraphics.Clear();
        skipButton.transform.localScale = _skipButtonBaseScale;
        replyButton.transform.localScale = _replyButtonBaseScale;
    }
    /// <summary>
    /// Restores the shaken target's position even when the tween is stopped partway.
    /// </summary>
    private void StopErrorShake()
    {
        if (_errorShake.isAlive) _errorShake.Stop();
        if (_hasErrorShakeHome && errorShakeTarget != null) errorShakeTarget.localPosition = _errorShakeHome;
        _hasErrorShakeHome = false;
    }
    /// <summary>
    /// Empties the preview and pulls in the next listing. Results start only when nothing is left
    /// in the preview, the column or the queue.
    /// </summary>
    private void ClearPreview()
    {
        SetPreviewContentAlpha(1f); _previewGraphics.Clear(); _currentPreviewJob = null;
        avatarImage.sprite = null; companyName.text = ""; // Clear the name
        for (int i = skillGroup.childCount - 1; i >= 0; i--)
        {
            skillGroup.GetChild(i).gameObject.SetActive(false);
            Destroy(skillGroup.GetChild(i).gameObject);
        }
        TryFillPreview();
        Debug.Log(_totalScore);

        // When there are no more jobs (Preview is empty AND list is empty)
        if (_currentPreviewJob == null && _activeListings.Count == 0 && _jobQueue.Count == 0)
        {
            StartResultSequence();
        }
    }

    /// <summary>
    /// Each press restarts from the stored base scale, so rapid presses cannot shrink the button
    /// step by step. The button dips to 94 % in 0.045 s and returns in 0.09 s.
    /// </summary>
    private void PlayButtonPress(Image button)
    {
        pC_Main.ActionAnimate();

        Sequence currentSequence = button == skipButton ? _skipButtonSequence : _replyButtonSequence;
        if (currentSequence.isAlive)
        {
            currentSequence.Stop();
        }

        Vector3 baseScale = button == skipButton ? _skipButtonBaseScale : _replyButtonBaseScale;
        button.transform.localScale = baseScale;

        Sequence newSequence = Sequence.Create()
            .Chain(Tween.Scale(button.transform, baseScale * 0.94f, 0.045f, Ease.OutSine))
            .Chain(Tween.Scale(button.transform, baseScale, 0.09f, Ease.OutSine));

        if (button == skipButton)
        {
            _skipButtonSequence = newSequence;
        }
        else
        {
            _replyButtonSequence = newSequence;
        }
    }

    /// <summary>
    /// Slides the preview 800 UI units left over 0.4 s, then shows the result screen and starts the
    /// mail check. Storing the sequence lets OnDisable stop it before the callback fires.
    /// </summary>
    private void StartResultSequence()
    {
        var _previewZoneRect = previewZone;
        Vector2 targetPos = _previewZoneRect.anchoredPosition + (Vector2.left * 800f);

        _resultSequence = Sequence.Create()
            .Chain(Tween.UIAnchoredPosition(_previewZoneRect, targetPos, 0.4f, Ease.InSine))
            .ChainCallback(() =>
            {
                resultScreen.SetActive(true);
                resultLetterImage.sprite = letterWaitingSprite;
                loadingBar.fillAmount = 0f; // Reset bar to 0
                StartCoroutine(PlayResultSequence());
            });
    }


    /// <summary>
    /// Captures the letter's resting pose after clearing any earlier reveal. Over the check
    /// duration it drives the loading bar, letter shake and camera zoom, and steps the dots every
    /// 0.4 s through four states; 2.5 s gives about six steps.
    /// </summary>
    private IEnumerator PlayResultSequence()
    {
        _mailTextKey = "pc.work.checking_mail";
        _mailDots = string.Empty;
        RefreshLocalizedText();
        ResetLetterFeedback();
        Transform letter = resultLetterImage.transform;
        _letterHomePosition = letter.localPosition;
        _letterHomeRotation = letter.localRotation;
        _letterHomeScale = letter.localScale;
        _hasLetterHome = true;

        float duration = Mathf.Max(0.1f, mailCheckDuration);
        float elapsed = 0f;
        string[] dots = { "", ".", "..", "..." };
        int dotIndex = 0;
        float dotTimer = 0f;
        // The lens is copied once and assigned back every frame because it is a struct.
        LensSettings lens = resultCamera.Lens;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            dotTimer += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);
            loadingBar.fillAmount = progress;
            AnimateLetterAnticipation(elapsed, progress);
            lens.FieldOfView = Mathf.Lerp(normalCameraFOV, resultCameraFOV, progress);
            resultCamera.Lens = lens;
            if (dotTimer >= 0.4f)
            {
                dotTimer = 0f;
                dotIndex = (dotIndex + 1) % dots.Length;
                _mailDots = dots[dotIndex];
                RefreshMailText();
            }
            yield return null;
        }
        // Removes the shake offset before the result sprite and punch are applied.
        RestoreLetterPose();
        loadingBar.fillAmount = 1f;
        lens.FieldOfView = resultCameraFOV;
        resultCamera.Lens = lens;
        ShowFinalResult();
    }

    /// <summary>
    /// Intensity is smoothstep(progress) squared, so the shake stays small early and grows late:
    /// progress 0.5 gives 0.25. The phase rate rises from 4 to 6 cycles per second. Vertical motion
    /// is 0.35 of the horizontal amplitude at 0.73 times its rate, and rotation is in degrees at
    /// 0.87 times its rate.
    /// </summary>
    private void AnimateLetterAnticipation(float elapsed, float progress)
    {
        float intensity = Mathf.SmoothStep(0f, 1f, progress);
        intensity *= intensity;
        float frequency = Mathf.PI * 2f * elapsed * (4f + 2f * progress);
        Transform letter = resultLetterImage.transform;
        float positionAmplitude = Mathf.Max(0f, letterShakeStrength) * intensity;
        letter.localPosition = _letterHomePosition + new Vector3(
            Mathf.Sin(frequency) * positionAmplitude, Mathf.Sin(frequency * 0.73f) * positionAmplitude * 0.35f, 0f);
        letter.localRotation = _letterHomeRotation *
            Quaternion.Euler(0f, 0f, Mathf.Sin(frequency * 0.87f) * Mathf.Max(0f, letterShakeRotation) * intensity);
    }

    private void RestoreLetterPose()
    {
        if (!_hasLetterHome || resultLetterImage == null) return;
        Transform letter = resultLetterImage.transform;
        letter.localPosition = _letterHomePosition;
        letter.localRotation = _letterHomeRotation;
        letter.localScale = _letterHomeScale;
    }

    /// <summary>
    /// Stops any reveal punch and restores the captured pose. The home flag is cleared, so a new
    /// pose must be captured before further restores.
    /// </summary>
    private void ResetLetterFeedback()
    {
        if (_letterRevealSequence.isAlive) _letterRevealSequence.Stop();
        RestoreLetterPose();
        _hasLetterHome = false;
    }
    
    /// <summary>
    /// Sets the letter sprite, text and sound from the interview roll. The punch starts the letter
    /// at (1 − punch/2) scale, grows it to (1 + punch) in 0.08 s and settles it in 0.16 s; 0.08
    /// gives 0.96, then 1.08, then 1.0.
    /// </summary>
    private void ShowFinalResult()
    {
        bool gotInterview = CalculateInterviewResult();

        if (gotInterview)
        {
            resultLetterImage.sprite = letterSuccessSprite; // Open envelope
        }
        else
        {
            resultLetterImage.sprite = letterEmptySprite; // White envelope, boring
        }
        _mailTextKey = gotInterview ? "pc.work.interview_success" : "pc.work.no_response"; _mailDots = string.Empty; RefreshMailText();
        if (pC_Main != null) pC_Main.PlayPCSound(gotInterview ? interviewSoundId : noResponseSoundId);
        

        if (_hasLetterHome && letterRevealPunch > 0f)
        {
            if (_letterRevealSequence.isAlive) _letterRevealSequence.Stop();
            Transform letter = resultLetterImage.transform;
            float punch = Mathf.Clamp(letterRevealPunch, 0f, 0.3f);
            letter.localScale = _letterHomeScale * (1f - punch * 0.5f);
            _letterRevealSequence = Sequence.Create()
                .Chain(Tween.Scale(letter, _letterHomeScale * (1f + punch), 0.08f, Ease.OutSine))
                .Chain(Tween.Scale(letter, _letterHomeScale, 0.16f, Ease.OutSine));
        }
        StartCoroutine(FinishAfterDelay(gotInterview));
    }

    /// <summary>
    /// After the hold it eases the field of view back to normal; a zero return duration skips
    /// straight to the final value.
    /// </summary>
    private IEnumerator FinishAfterDelay(bool gotInterview)
    {
        yield return new WaitForSeconds(Mathf.Max(0f, resultHoldDuration));
        // Return camera to normal
        float elapsed = 0f;
        float duration = Mathf.Max(0f, cameraReturnDuration);
        LensSettings lens = resultCamera.Lens;
        float fromFOV = lens.FieldOfView;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            lens.FieldOfView = Mathf.Lerp(fromFOV, normalCameraFOV, Mathf.SmoothStep(0f, 1f, elapsed / duration));
            resultCamera.Lens = lens;
            yield return null;
        }
        lens.FieldOfView = normalCameraFOV;
        resultCamera.Lens = lens;
        ResetLetterFeedback();
        
        // Decide next step
        if (gotInterview)
        {
            HandoffToInterview();
        }
        else
        {
            EndGame();
        }
    }

    /// <summary>
    /// Interpolates from the scene's base chance toward maxChance by score. With base 0.3, max 0.9,
    /// score 100 and scale 200, the ratio is 0.5 and the chance is 0.3 + 0.5 × 0.6 = 0.6. A
    /// negative score clamps the ratio to 0, leaving the base chance.
    /// </summary>
    private bool CalculateInterviewResult()
    {
        // 1. Get Base
        float baseChance = SceneVariables.Instance.baseInterviewChance;

        // 2. Calculate Performance Factor (0.0 to 1.0)
        // A score of scoreToChanceScale or more counts as 100% performance
        float performanceRatio = Mathf.Clamp01((float)_totalScore / scoreToChanceScale);
        float finalChance = baseChance + (performanceRatio * (maxChance - baseChance));
        Debug.Log(finalChance);
        return Random.value < Mathf.Clamp(finalChance, 0f, maxChance);
    }

    /// <summary>
    /// Records the day's action and spends time just as EndGame does, but leaves the app open and
    /// hands over to the interview object. Deactivating this object then runs OnDisable's cleanup.
    /// </summary>
    private void HandoffToInterview()
    {
        SceneVariables.Instance.MarkTodayAction("PC_Resume");
        GameManager.Instance.SpendTime("PC_Resume");
        resultScreen.SetActive(false);
        interviewMiniGame.SetActive(true);
        resultScreen.SetActive(false);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Closes the app through pC_Main before deactivating, which also runs OnDisable's cleanup.
    /// </summary>
    private void EndGame()
    {
        SceneVariables.Instance.MarkTodayAction("PC_Resume");
        GameManager.Instance.SpendTime("PC_Resume");
        pC_Main.CloseApp();
        resultScreen.SetActive(false);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs at the start of each OnEnable. It undoes the preview slide and any zoom left from the
    /// previous round, and destroys listings still in _activeListings.
    /// </summary>
    private void ResetSearchState()
    {
        _mailTextKey = null;
        _mailDots = string.Empty;
        ResetDecisionFeedback();
        ResetLetterFeedback();

        _totalScore = 0;
        _matchedSkillCount = 0;
        _currentPreviewJob = null;

        foreach (var listing in _activeListings)
        {
            if (listing != null) Destroy(listing.gameObject);
        }
        _activeListings.Clear();
        _jobQueue.Clear();

        previewZone.anchoredPosition = _previewHomePosition;
        skipButton.transform.localScale = _skipButtonBaseScale;
        replyButton.transform.localScale = _replyButtonBaseScale;
        avatarImage.sprite = null;
        companyName.text = string.Empty;
        resultScreen.SetActive(false);
        resultLetterImage.sprite = letterWaitingSprite;
        loadingBar.fillAmount = 0f;
        // With the key cleared above, RefreshMailText will not overwrite this until the result
        // sequence sets a new key.
        checkingText.text = string.Empty;
        
        LensSettings lens = resultCamera.Lens;
        lens.FieldOfView = normalCameraFOV;
        resultCamera.Lens = lens;
    }

    /// <summary>
    /// Subscribed to GameLocalization.Changed, so the job title and mail text follow language
    /// changes made mid-round.
    /// </summary>
    private void RefreshLocalizedText()
    {
        if (companyName != null && _currentPreviewJob != null) companyName.text = _currentPreviewJob.LocalizedTitle;
        RefreshMailText();
    }

    /// <summary>
    /// Passes the current dots along with the key, so the animated dots survive a language change.
    /// </summary>
    private void RefreshMailText()
    {
        if (checkingText != null && !string.IsNullOrEmpty(_mailTextKey))
            checkingText.text = GameLocalization.Text(_mailTextKey, _mailDots);
    }
}
