/*
 * Runs a computer reading app in which pages cycle on a timer. The player either studies toward
 * the next skill or, once every skill is learned, reads for pleasure for a fixed time. StartApp
 * resets per-session state, subscribes input and localization handlers and scales the window open.
 * Only after that tween completes does Update advance pages, learning progress and, after a delay,
 * an eye closure that each Use press pushes back. FinishReading, CancelFromPC and OnDisable are
 * the exits, and each ends in Cleanup, which undoes the subscriptions and visual changes StartApp
 * made; CommitReadingTime charges game time at most once per session and NotifyLearnedSkills
 * reports the skills gained.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class WikiApp : MonoBehaviour, IApp
{
    [Header("Window")]
    [SerializeField, Min(0.1f)] private float pageInterval = 4f;
    [SerializeField] private PC_Main pc;
    [SerializeField] private RectTransform window;
    [SerializeField, Min(0.01f)] private float openDuration = 0.4f;
    [SerializeField] private Image pageImage;
    [SerializeField] private Sprite[] pages;

    [Header("Drowsiness")]
    [SerializeField] private SleepEyes sleepEyes;
    [SerializeField, Min(0f)] private float sleepyDelay = 2f;
    /// <summary>
    /// Eye closure per second when drowsiness starts; the rate grows linearly by
    /// multiplierPerSecond each second, so with the defaults 0.12 and 0.08 and no presses the eyes
    /// shut about 6.6 s after sleepyDelay.
    /// </summary>
    [SerializeField, Min(0.001f)] private float baseClosingPower = 0.12f;
    [SerializeField, Min(0f)] private float multiplierPerSecond = 0.08f;
    /// <summary>
    /// Closure removed by one Use press, on the 0 to 1 scale where 1 means fully shut.
    /// </summary>
    [SerializeField, Range(0.01f, 1f)] private float openingPerPress = 0.15f;
    [SerializeField, Min(0.01f)] private float finishDuration = 0.35f;
    [SerializeField, Min(0f)] private float closedEyesHold = 0.5f;
    [SerializeField, Range(0f, 1f)]
    [Tooltip("When to hide the window and charge time during eye reopening: 0 = start, 1 = end.")]
    private float windowCloseMoment = 0.5f;

    [Header("Central Button Prompt")]
    [SerializeField] private CanvasGroup pressPrompt;
    [SerializeField] private TMP_Text pressLabel;
    [SerializeField] private TMP_SpriteAsset inputSprites;
    [SerializeField, Min(0f)] private float promptShake = 6f;
    [SerializeField, Min(0f)] private float promptPunch = 0.15f;
    [SerializeField, Min(0f)] private float promptRotation = 10f;

    [Header("Learning")]
    [SerializeField, Range(0f, 1f)] private float learningPerSecond = 0.02f;
    /// <summary>
    /// The rate multiplier rises linearly from 1 to this value over the first learningRampSeconds
    /// of a session and then stays there.
    /// </summary>
    [SerializeField, Min(1f)] private float learningMaxMultiplier = 3f;
    [SerializeField, Min(0.01f)] private float learningRampSeconds = 20f;

    [Header("Reading for pleasure (all skills learned)")]
    [SerializeField, Min(0.1f)] private float pleasureReadDuration = 5f;
    [SerializeField, Min(0.1f)] private float pleasurePageInterval = 1.2f;

    [Header("Learning — optional visuals")]
    [SerializeField] private CanvasGroup learningGroup;
    [SerializeField] private Image progressFill;
    [SerializeField] private Image learnedSkillIcon;
    [SerializeField, Min(0f)] private float finalSkillHold = 0.7f;
    [SerializeField, Min(0f)] private float skillIconShake = 6f;
    [SerializeField, Min(0f)] private float skillIconRotation = 10f;
    [SerializeField, Min(0.01f)] private float skillFeedbackDuration = 0.3f;
    /// <summary>
    /// When false, skills learned this session are dropped without notifications.
    /// </summary>
    [SerializeField] private bool notifySkillsOnExit = true;

    private Tween _windowTween;
    private Tween _promptTween;
    private Sequence _promptSequence;
    private Sequence _finishSequence;
    private Sequence _skillSequence;
    private Vector3 _windowScale;
    private Vector3 _skillIconPosition;
    private Quaternion _skillIconRotation;
    /// <summary>
    /// While true, RefreshProgress shows a full bar even though progress has already wrapped past
    /// 1.
    /// </summary>
    private bool _showingSkillFeedback;
    private Vector3 _promptPosition;
    private Vector3 _promptScale;
    private Quaternion _promptRotation;
    /// <summary>
    /// Skills completed since StartApp, in order, drained by NotifyLearnedSkills.
    /// </summary>
    private readonly List<SkillType> _learnedThisSession = new List<SkillType>();
    /// <summary>
    /// Reused buffer filled by InputManager.GetHintControls on each label refresh.
    /// </summary>
    private readonly List<InputControl> _hintControls = new List<InputControl>();
    /// <summary>
    /// Every reference StartApp and Update dereference must be set, and at least one page must
    /// exist because StartApp shows pages[0].
    /// </summary>
    public bool IsAvailable => pc != null && window != null && pageImage != null && sleepEyes != null &&
                               pressPrompt != null && pressLabel != null && pages != null && pages.Length > 0 &&
                               SceneVariables.Instance != null &&
                               SceneVariables.Instance.skillDatabase != null;
    /// <summary>
    /// _elapsed counts seconds since the window finished opening, _pageElapsed the remainder toward
    /// the next flip, and _closed the eye closure from 0 (open) to 1 (asleep).
    /// </summary>
    private float _elapsed;
    private float _pageElapsed;
    private float _closed;
    private int _pageIndex;
    private bool _running;
    private bool _reading;
    private bool _sleepy;
    private bool _finishing;
    private bool _allSkillsLearned;
    /// <summary>
    /// Set when the window has opened and cleared by the first CommitReadingTime, so a session
    /// charges time at most once.
    /// </summary>
    private bool _timePending;
    private bool _readingForPleasure;
    private bool _pleasureCompleted;
    /// <summary>
    /// True only when the last remaining skill was completed in this session; it lengthens the
    /// finish hold and adds a mastery notification.
    /// </summary>
    private bool _masteredThisSession;
    private void Awake()
    {
        SetLearningVisible(false);
        // Rest transforms are captured once so Cleanup and the reset helpers can restore them
        // after scale, shake and punch tweens.
        if (window != null) _windowScale = window.localScale;
        if (learnedSkillIcon != null)
        {
            _skillIconPosition = learnedSkillIcon.transform.localPosition;
            _skillIconRotation = learnedSkillIcon.transform.localRotation;
        }
        if (pressPrompt != null)
        {
            _promptPosition = pressPrompt.transform.localPosition;
            _promptScale = pressPrompt.transform.localScale;
            _promptRotation = pressPrompt.transform.localRotation;
            pressPrompt.alpha = 0f;
        }
    }
    public void StartApp()
    {
        // A second call while running is ignored, as is any call while a required reference is
        // missing.
        if (_running || !IsAvailable) return;

        _running = true;
        _reading = _sleepy = _finishing = false;
        _timePending = false;
        // No next wiki skill means everything is learned, so the session becomes pleasure reading
        // without the learning bar or drowsiness.
        _allSkillsLearned = !SceneVariables.Instance.TryGetWikiLearningSkill(out _);
        _readingForPleasure = _allSkillsLearned;
        _pleasureCompleted = false;
        _masteredThisSession = false;
        if (_allSkillsLearned) SceneVariables.Instance.wikiLearningProgress = 0f;
        _elapsed = _pageElapsed = _closed = 0f;
        _pageIndex = 0;
        _learnedThisSession.Clear();
        pageImage.sprite = pages[0];
        RefreshLearningIcon();
        RefreshProgress();
        SetLearningVisible(!_readingForPleasure);
        pressPrompt.gameObject.SetActive(true);
        pressPrompt.alpha = 0f;
        pressPrompt.blocksRaycasts = pressPrompt.interactable = false;
        RefreshButtonLabel();
        // Every handler added here is removed again in Cleanup.
        InputManager.ActiveDeviceChanged += RefreshButtonLabel;
        GameLocalization.Changed += RefreshButtonLabel;
        InputSystem.onActionChange += OnInputActionChange;

        InputManager.Controls.SmartPhone.Use.performed += OnUse;
        InputManager.Controls.SmartPhone.Exit.performed += OnBack;
        // Lets the PC end this app through CancelFromPC; Cleanup unregisters it.
        pc.RegisterAppCancellation(this, CancelFromPC);

        GameManager.Instance.SetTutorialContext(TutorialContext.ComputerApp);

        window.gameObject.SetActive(true);
        // The window starts flattened to zero height and grows back to its captured scale.
        window.localScale = new Vector3(_windowScale.x, 0f, _windowScale.z);
        _windowTween = Tween.ScaleY(window, _windowScale.y, openDuration, Ease.OutSine)
            .OnComplete(() =>
            {
                // Reading starts only once the window is fully open, and only from here can
                // CommitReadingTime charge time.
                _reading = true;
                _timePending = true;
                // In pleasure mode the prompt shows the relax text from the start; in study mode
                // it appears only when drowsiness begins.
                if (_readingForPleasure)
                    _promptTween = Tween.Alpha(pressPrompt, 1, .3f, Ease.OutSine);
            });
    }
    private void Update()
    {
        // Frames with zero delta, such as while paused, are skipped so neither time nor closure
        // advances.
        if (!_reading || Time.deltaTime <= 0f) return;
        float from = _elapsed;
        _elapsed += Time.deltaTime;

        _pageElapsed += Time.deltaTime;
        float interval = Mathf.Max(.1f, _readingForPleasure ? pleasurePageInterval : pageInterval);
        if (_pageElapsed >= interval)
        {
            // A long frame can contain several flips, and the remainder carries over: interval 4
            // and _pageElapsed 9 give two flips with 1 s left.
            int completedPages = Mathf.FloorToInt(_pageElapsed / interval);
            _pageElapsed -= completedPages * interval;
            // Pages wrap; if the wrap lands on the current page, as with a single page, no sprite
            // change or animation happens.
            int targetPage = (_pageIndex + completedPages) % pages.Length;
            if (targetPage != _pageIndex)
            {
                _pageIndex = targetPage;
                pageImage.sprite = pages[_pageIndex];
                pc.ActionAnimate();
            }
        }

        if (_readingForPleasure)
        {
            // Pleasure mode ends after a fixed duration and skips learning and drowsiness; only
            // such a completed read is rewarded later.
            if (_elapsed >= Mathf.Max(.1f, pleasureReadDuration))
            {
                _pleasureCompleted = true;
                FinishReading();
            }
            return;
        }

        // from and _elapsed bound exactly this frame's span, so learning adds up the same at any
        // frame rate.
        AdvanceLearning(from, _elapsed);

        // Mastering the last skill ends the session at once, and FinishReading then waits for the
        // stronger skill effect.
        if (_allSkillsLearned)
        {
            FinishReading();
            return;
        }

        if (_elapsed < sleepyDelay) return;

        // Drowsiness starts only once per session, resetting the eyes and fading the prompt in.
        if (!_sleepy)
        {
            _sleepy = true;
            sleepEyes.ResetEyes();
            sleepEyes.EyesVisible(true);
            _promptTween = Tween.Alpha(pressPrompt, 1, .4f, Ease.OutSine);
        }

        // Closure adds the exact integral of baseClosingPower*(1+multiplierPerSecond*t) over this
        // frame, with t counted from sleepyDelay; with the defaults, the first second after the
        // delay adds 0.12*(1+0.04)=0.1248.
        float previousSeconds = Mathf.Max(0f, from - sleepyDelay);
        float currentSeconds = Mathf.Max(0f, _elapsed - sleepyDelay);
        _closed = Mathf.Clamp01(_closed + baseClosingPower *
            (currentSeconds - previousSeconds + .5f * multiplierPerSecond *
             (currentSeconds * currentSeconds - previousSeconds * previousSeconds)));
        sleepEyes.SetEyesPosition(1f - _closed);

        if (_closed >= 1f) FinishReading(fellAsleep: true);
    }
    private void KeepEyesOpen()
    {
        // Presses count only while drowsy, not finishing and not paused.
        if (!_reading || !_sleepy || _finishing || Time.timeScale <= 0f) return;

        _closed = Mathf.Clamp01(_closed - openingPerPress);
        sleepEyes.SetEyesPosition(1f - _closed);
        // The previous punch is stopped and the transform restored first, so overlapping tweens
        // cannot leave the prompt offset.
        if (_promptSequence.isAlive) _promptSequence.Stop();
        ResetPromptTransform();
        _promptSequence = Sequence.Create()
            .Group(Tween.PunchScale(pressPrompt.transform, Vector3.one * promptPunch, .2f, 3f))
            .Group(Tween.ShakeLocalPosition(pressPrompt.transform, new Vector3(promptShake, promptShake, 0), .3f, 25f))
            .Group(Tween.PunchLocalRotation(pressPrompt.transform, new Vector3(0, 0, promptRotation), .3f, 2f));
    }
    private void RefreshButtonLabel()
    {
        if (pressLabel == null) return;
        pressLabel.richText = true;
        // Pleasure mode shows a fixed localized text instead of a button hint.
        if (_readingForPleasure)
        {
            pressLabel.text = GameLocalization.Text("pc.wiki.relax");
            return;
        }
        pressLabel.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);
        InputAction action = InputManager.Controls.SmartPhone.Use;
        // The first hint control is looked up as a sprite named keyboard_ or, for any other
        // device, gamepad_ plus the control name; if no such sprite exists, the text from
        // GetButtonLabel is kept.
        InputManager.GetHintControls(action, _hintControls);
        string motionLabel = InputManager.GetButtonLabel(action);
        if (_hintControls.Count > 0 && pressLabel.spriteAsset != null)
        {
            InputControl hintControl = _hintControls[0];
            string spriteName = (hintControl.device is Keyboard ? "keyboard_" : "gamepad_") + hintControl.name;
            int sprite = pressLabel.spriteAsset.GetSpriteIndexFromName(spriteName);
            if (sprite >= 0) motionLabel = $"<sprite index={sprite}>";
        }
        pressLabel.text = GameLocalization.Text("hint.tap_button", motionLabel);
    }
    private void OnInputActionChange(object changedObject, InputActionChange change)
    {
        // Only rebinding of the Use action, its map or its asset changes the hint.
        if (change != InputActionChange.BoundControlsChanged) return;
        InputAction action = InputManager.Controls.SmartPhone.Use;
        if (changedObject == action || changedObject == action.actionMap || changedObject == action.actionMap.asset)
            RefreshButtonLabel();
    }
    private void AdvanceLearning(float from, float to)
    {
        if (_allSkillsLearned || to <= from) return;
        SceneVariables variables = SceneVariables.Instance;
        float rampSeconds = Mathf.Max(.01f, learningRampSeconds);
        float maxMultiplier = Mathf.Max(1f, learningMaxMultiplier);
        // rampArea is the trapezoid under the multiplier for the part of the frame before
        // rampSeconds and plateauArea the part after, so their sum is exact; with the defaults, 0
        // to 20 s gives 20*(1+2*20/40)=40, times 0.02 is 0.8 progress, and the first skill needs
        // 0.2/0.06, about 3.3 s more.
        float rampFrom = Mathf.Min(from, rampSeconds);
        float rampTo = Mathf.Min(to, rampSeconds);
        float rampArea = (rampTo - rampFrom) * (1f + (maxMultiplier - 1f) * (rampFrom + rampTo) / (2f * rampSeconds));
        float plateauArea = Mathf.Max(0f, to - Mathf.Max(from, rampSeconds)) * maxMultiplier;
        variables.wikiLearningProgress += Mathf.Max(0f, learningPerSecond) * (rampArea + plateauArea);
        // Each whole unit of progress consumes one skill, so a long frame can complete several.
        while (variables.wikiLearningProgress >= 1f)
        {
            variables.wikiLearningProgress -= 1f;
            // If no skill could be completed, the remainder is dropped and the session counts as
            // fully learned.
            if (!variables.CompleteWikiLearningSkill(out SkillType skill))
            {
                _allSkillsLearned = true;
                variables.wikiLearningProgress = 0f;
                break;
            }

            _learnedThisSession.Add(skill);
            // Checking for a next skill before the effect lets PlaySkillLearnedEffect use the
            // stronger intensity for the final skill.
            _allSkillsLearned = !variables.TryGetWikiLearningSkill(out _);
            PlaySkillLearnedEffect(skill);
            if (_allSkillsLearned)
            {
                _masteredThisSession = true;
                variables.wikiLearningProgress = 0f;
                break;
            }
        }
        RefreshProgress();
    }
    private void RefreshProgress()
    {
        if (progressFill != null)
            progressFill.fillAmount = _allSkillsLearned || _showingSkillFeedback
                ? 1f : Mathf.Clamp01(SceneVariables.Instance.wikiLearningProgress);
    }
    private void RefreshLearningIcon()
    {
        if (learnedSkillIcon == null) return;
        SceneVariables variables = SceneVariables.Instance;
        // With no skill left, the previous sprite stays, and the icon is hidden only if no sprite
        // is set.
        if (variables.TryGetWikiLearningSkill(out SkillType skill))
            learnedSkillIcon.sprite = variables.skillDatabase.GetIcon(skill);
        learnedSkillIcon.enabled = learnedSkillIcon.sprite != null;
    }
    private void PlaySkillLearnedEffect(SkillType skill)
    {
        if (learnedSkillIcon == null) return;
        if (_skillSequence.isAlive) _skillSequence.Stop();
        ResetSkillIconTransform();
        learnedSkillIcon.sprite = SceneVariables.Instance.skillDatabase.GetIcon(skill);
        learnedSkillIcon.enabled = learnedSkillIcon.sprite != null;
        _showingSkillFeedback = true;
        // The final skill shakes 1.5 times harder and longer; FinishReading holds at least that
        // long for it.
        float intensity = _allSkillsLearned ? 1.5f : 1f;
        float duration = skillFeedbackDuration * intensity;
        _skillSequence = Sequence.Create()
            .Group(Tween.ShakeLocalPosition(learnedSkillIcon.transform, new Vector3(skillIconShake, skillIconShake, 0) * intensity, duration, 25f))
            .Group(Tween.PunchLocalRotation(learnedSkillIcon.transform, new Vector3(0, 0, skillIconRotation * intensity), duration, 2f))
            .ChainCallback(() =>
            {
                _showingSkillFeedback = false;
                ResetSkillIconTransform();
                RefreshLearningIcon();
                RefreshProgress();
            });
    }
    private void ResetSkillIconTransform()
    {
        if (learnedSkillIcon == null) return;
        learnedSkillIcon.transform.localPosition = _skillIconPosition;
        learnedSkillIcon.transform.localRotation = _skillIconRotation;
    }
    private void SetLearningVisible(bool visible)
    {
        if (learningGroup == null) return;
        learningGroup.alpha = visible ? 1f : 0f;
        // The group is only shown or hidden, never made interactive.
        learningGroup.interactable = false;
        learningGroup.blocksRaycasts = false;
    }
    private void OnUse(InputAction.CallbackContext context)
    {
        // Presses are ignored while InputManager blocks use.
        if (context.performed && !InputManager.IsUseBlocked) KeepEyesOpen();
    }
    private void OnBack(InputAction.CallbackContext context) => FinishReading();
    private void FinishReading(bool fellAsleep = false)
    {
        // Guards against finishing twice, since exit, the timer and falling asleep can all call
        // this.
        if (!_running || _finishing) return;
        _finishing = true;
        _reading = false;
        if (_windowTween.isAlive) _windowTween.Stop();
        if (_promptTween.isAlive) _promptTween.Stop();
        if (_promptSequence.isAlive) _promptSequence.Stop();
        pressPrompt.alpha = 0f;

        if (fellAsleep)
        {
            // Falling asleep charges time at once, before any day-ending handling.
            CommitReadingTime();
            // When the game ends the day, its callback closes the whole PC and the usual close
            // sequence is skipped.
            if (GameManager.Instance.ShouldFallAsleepFromWiki)
            {
                GameManager.Instance.FinishDayFromExhaustion(() =>
                {
                    Cleanup();
                    pc.ClosePC(false);
                    _learnedThisSession.Clear();
                });
                return;
            }
        }

        // A cosine ease from 0 to 1 moves the eyes from the closure held at finish back to open;
        // with _closed 0.8 at progress 0.5, eased is 0.5 and the position is 0.6.
        void UpdateOpeningEyes(float progress)
        {
            float eased = .5f - .5f * Mathf.Cos(Mathf.PI * progress);
            sleepEyes.SetEyesPosition(1f - _closed * (1f - eased));
        }

        // Steps run in order: optional hold, first part of the eye reopening, window hidden and
        // time charged, rest of the reopening, then cleanup and close.
        _finishSequence = Sequence.Create();
        if (fellAsleep) _finishSequence.ChainDelay(closedEyesHold);
        else if (_masteredThisSession)
            _finishSequence.ChainDelay(Mathf.Max(finalSkillHold, skillFeedbackDuration * 1.5f));

        float duration = Mathf.Max(.01f, finishDuration);
        float closeMoment = Mathf.Clamp01(windowCloseMoment);

        // Only drowsy sessions reopen the eyes; with closeMoment 0.5 and duration 0.35 each half
        // lasts 0.175 s, and a moment of 0 or 1 drops one half.
        if (_sleepy && closeMoment > 0f)
            _finishSequence.Chain(Tween.Custom(0f, closeMoment, duration * closeMoment, UpdateOpeningEyes, Ease.Linear));

        // Only pleasure mode animates the window shut; otherwise it simply disappears in the next
        // callback.
        if (_readingForPleasure)
            _finishSequence.Chain(Tween.ScaleY(window, 0f, duration, Ease.InSine));

        _finishSequence.ChainCallback(() =>
        {
            window.gameObject.SetActive(false);
            SetLearningVisible(false);
            if (_skillSequence.isAlive) _skillSequence.Stop();
            _showingSkillFeedback = false;
            ResetSkillIconTransform();
            // After a fall-asleep commit this does nothing, because _timePending is already
            // cleared.
            CommitReadingTime();
        });

        if (_sleepy && closeMoment < 1f)
            _finishSequence.Chain(Tween.Custom(closeMoment, 1f, duration * (1f - closeMoment), UpdateOpeningEyes, Ease.Linear));

        _finishSequence.ChainCallback(() =>
        {
            Cleanup();
            pc.CloseApp();
            NotifyLearnedSkills();
        });
    }
    /// <summary>
    /// A close started by the PC tears down at once without animation, then charges time and
    /// reports skills.
    /// </summary>
    private void CancelFromPC()
    {
        Cleanup();
        CommitReadingTime();
        NotifyLearnedSkills();
    }
    private void CommitReadingTime()
    {
        if (!_timePending) return;
        _timePending = false;
        GameManager gameManager = GameManager.Instance;
        if (gameManager == null) return;
        if (_readingForPleasure)
        {
            // Pleasure reading earns happiness and spends time only if the full duration was read
            // and no day transition or game over is running.
            if (!_pleasureCompleted || gameManager.IsDayTransitionActive || gameManager.IsGameOverActive) return;
            gameManager.TryGetHappyById("PC_WikiRelax", 1f);
            gameManager.SpendTime("PC_WikiRelax", actionFraction: 1f);
            return;
        }
        // Study time is charged once the window had opened, however long the reading lasted.
        gameManager.SpendTime("PC_Wiki");
    }
    private void NotifyLearnedSkills()
    {
        if (notifySkillsOnExit && _learnedThisSession.Count > 0 && GameManager.Instance != null)
        {
            foreach (SkillType skill in _learnedThisSession)
            {
                // The localization key is built from the lowercase enum name.
                string key = "skill." + skill.ToString().ToLowerInvariant();
                GameManager.Instance.ShowNotification(GameLocalization.Text("pc.wiki.learned", GameLocalization.Text(key)));
            }
            if (_masteredThisSession)
                GameManager.Instance.ShowNotification(GameLocalization.Text("pc.wiki.mastered"));
        }
        // The list is cleared even when notifications are off, so skills are never reported in a
        // later session.
        _learnedThisSession.Clear();
        _masteredThisSession = false;
    }
    private void Cleanup()
    {
        // Undoes StartApp: stops reading, removes handlers, stops every tween and restores the
        // prompt, icon, eyes and window to rest.
        _running = _reading = false;
        SetLearningVisible(false);
        InputManager.Controls.SmartPhone.Use.performed -= OnUse;
        InputManager.Controls.SmartPhone.Exit.performed -= OnBack;
        InputManager.ActiveDeviceChanged -= RefreshButtonLabel;
        GameLocalization.Changed -= RefreshButtonLabel;
        InputSystem.onActionChange -= OnInputActionChange;
        if (pc != null) pc.UnregisterAppCancellation(this);
        if (_windowTween.isAlive) _windowTween.Stop();
        if (_promptTween.isAlive) _promptTween.Stop();
        if (_promptSequence.isAlive) _promptSequence.Stop();
        if (_finishSequence.isAlive) _finishSequence.Stop();
        if (_skillSequence.isAlive) _skillSequence.Stop();
        _showingSkillFeedback = false;
        ResetSkillIconTransform();
        // Eyes are reset only if drowsiness had started.
        if (_sleepy) sleepEyes.ResetEyes();
        _sleepy = false;
        pressPrompt.alpha = 0f;
        ResetPromptTransform();
        window.gameObject.SetActive(false);
        window.localScale = _windowScale;
    }
    private void ResetPromptTransform()
    {
        pressPrompt.transform.localPosition = _promptPosition;
        pressPrompt.transform.localScale = _promptScale;
        pressPrompt.transform.localRotation = _promptRotation;
    }
    private void OnDisable()
    {
        // Disabling mid-session tears down and closes the app, charging only a completed pleasure
        // read and only while the scene is still loaded.
        if (!_running) return;
        Cleanup();
        if (_readingForPleasure && _pleasureCompleted && gameObject.scene.isLoaded) CommitReadingTime();
        if (pc != null) pc.CloseApp();
    }
}
