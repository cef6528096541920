/*
 * Runs a leaf-pressing minigame inside a PC window, keeping level, experience, field number,
 * leaves left and field seed either in SceneVariables or, in cutscene playback, in private fields
 * reached through the same ref properties. StartApp subscribes to Use and Exit, builds the field,
 * shows an optional loading bar and then a staggered fill-in of the leaves. Each accepted press
 * runs Harvest, which removes up to Power leaves from the end of the live part of the pool, moves
 * them into the flying list and adds experience. Clearing a field triggers rewards, and presses
 * are billed as time in batches. Exit tweens the window shut before Cleanup releases input and
 * hands control back to the PC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>A PC-style app: pressing leaves on a generated field earns experience, power and levels.</summary>
public sealed partial class LeafGameApp : MonoBehaviour, IApp
{
    [Header("Window")]
    [SerializeField] private PC_Main pc;
    [SerializeField] private RectTransform window;
    /// <summary>
    /// Leaves are instantiated under the first layer, and Awake hides every existing child of every
    /// layer.
    /// </summary>
    [SerializeField] private RectTransform[] leafLayers;
    [SerializeField] private Image leafPrefab;
    [SerializeField] private Sprite[] leafSprites;
    [SerializeField] private TMPro.TMP_Text levelLabel;
    [SerializeField] private TMPro.TMP_Text remainingLabel;
    [SerializeField] private TMPro.TMP_Text powerLabel;
    [SerializeField] private Image xpFill;
    [SerializeField] private LeafGameFeedback feedback;

    [Header("Backgrounds and loading")]
    [SerializeField] private Image background;
    [SerializeField] private Sprite[] backgroundSprites;
    [SerializeField] private CanvasGroup loadingScreen;
    [SerializeField] private Image loadingFill;
    /// <summary>
    /// The x and y values are the bounds of a random loading time in seconds, in either order;
    /// StartApp sorts them and raises the lower bound to at least 0.05.
    /// </summary>
    [SerializeField] private Vector2 loadingDuration = new Vector2(0.5f, 0.7f);
    [SerializeField, Min(0.05f)] private float fieldFillDuration = 0.45f;
    [SerializeField, Min(0f)] private float leafArrivalDistance = 20f;

    [Header("Pile")]
    [SerializeField, Min(1)] private int initialLeaves = 300;
    [SerializeField, Min(0)] private int extraLeavesPerField = 1;
    /// <summary>
    /// Caps both the pooled leaf count and FieldSize; the code clamps it again to 1..2000.
    /// </summary>
    [SerializeField, Range(1, 2000)] private int maxLeaves = 600;
    [SerializeField] private Vector2 leafSize = new Vector2(16f, 30f);
    [SerializeField] private Vector2 playfieldPadding = new Vector2(10f, 26f);
    [SerializeField, Min(0.1f)] private float nextFieldDelay = 1f;

    [Header("Progression")]
    [SerializeField, Min(1)] private int xpPerLeaf = 1;
    [SerializeField, Min(0)] private int fieldClearXp = 80;
    [SerializeField, Min(1)] private int firstLevelXp = 40;
    [SerializeField, Min(0)] private int xpGrowthPerLevel = 20;
    [SerializeField, Min(1)] private int maxPower = 30;

    [Header("Gameplay and feedback")]
    [SerializeField] private string actionId = "PC_Game";
    [Tooltip("One full PC_Game time cost per this many successful presses; exit pays the remainder proportionally.")]
    [SerializeField, Min(1)] private int pressesPerTimeCost = 5;
    [SerializeField, Min(1)] private int lightningFromLevel = 10;
    [SerializeField, Range(0f, 1f)] private float lightningChance = 0.5f;
    [SerializeField, Min(0.03f)] private float pressCooldown = 0.07f;
    [SerializeField, Min(0.01f)] private float openDuration = 0.3f;

    [Header("Cutscene playback")]
    [Tooltip("A separate visual game driven by animation events, without player input, saves, time costs or rewards.")]
    [SerializeField] private bool cutscenePlayback;
    [SerializeField, Min(1)] private int cutsceneLevel = 999;

    /// <summary>
    /// Leaves at indices below Remaining form the live field; Harvest takes them from the top of
    /// that range.
    /// </summary>
    private readonly List<Leaf> _pool = new List<Leaf>();
    private readonly List<Leaf> _flying = new List<Leaf>();
    private readonly List<Vector2> _lightningPoints = new List<Vector2>(32);
    private readonly System.Random _visualRandom = new System.Random();
    private Tween _windowTween;
    private Vector3 _windowScale;
    /// <summary>
    /// A positive _nextFieldTime makes Harvest ignore presses after a clear; _targetXp is the
    /// experience bar fraction from 0 to 1.
    /// </summary>
    private float _nextUseAt, _nextFieldTime, _targetXp;
    /// <summary>
    /// Presses not yet billed as time, and leaves removed since the last reward, in normal play
    /// only.
    /// </summary>
    private int _pendingTimePresses, _removedSinceReward;
    private Presentation _presentation;
    private float _presentationTime, _presentationDuration;
    private int _revealCount;
    private Sprite _lastBackground;
    private bool _running, _ready, _closing, _quitting;
    private int _cutsceneLevel, _cutsceneXp, _cutsceneField, _cutsceneRemaining, _cutsceneSeed;

    private enum Presentation { Playing, Loading, Filling }

    /// <summary>
    /// These ref properties let code such as --Remaining write straight into SceneVariables in
    /// normal play or into the cutscene fields, so both modes share the same harvest logic.
    /// </summary>
    private ref int Level => ref cutscenePlayback ? ref _cutsceneLevel : ref SceneVariables.Instance.leafGameLevel;
    private ref int Experience => ref cutscenePlayback ? ref _cutsceneXp : ref SceneVariables.Instance.leafGameXp;
    private ref int Field => ref cutscenePlayback ? ref _cutsceneField : ref SceneVariables.Instance.leafGameField;
    private ref int Remaining => ref cutscenePlayback ? ref _cutsceneRemaining : ref SceneVariables.Instance.leafGameRemaining;
    private ref int FieldSeed => ref cutscenePlayback ? ref _cutsceneSeed : ref SceneVariables.Instance.leafGameFieldSeed;
    public bool IsOpen => _running && window != null && window.gameObject.activeInHierarchy;
    // Fatigue may pull Gregory from this Use-owning game at any point.
    public bool CanInterruptForFatigue => !cutscenePlayback && isActiveAndEnabled && IsOpen && _ready && !_closing;
    /// <summary>
    /// Every layer must be non-null, not only the first one.
    /// </summary>
    private bool HasVisuals => window != null && leafPrefab != null && leafSprites != null && leafSprites.Length > 0
                               && leafLayers != null && leafLayers.Length > 0 && Array.TrueForAll(leafLayers, layer => layer != null);
    public bool IsAvailable => !cutscenePlayback && pc != null && HasVisuals && SceneVariables.Instance != null;

    // ---------------------------------------------------------------- lifecycle
    private void Awake()
    {
        // The scale is captured before any tween squashes the window, so opening and Cleanup can
        // restore it.
        if (window != null) _windowScale = window.localScale;
        if (leafLayers == null) return;
        foreach (RectTransform layer in leafLayers)
        {
            if (layer == null) continue;
            // Hides all pre-existing children so only leaves that the reveal activates are
            // visible.
            for (int i = 0; i < layer.childCount; i++) layer.GetChild(i).gameObject.SetActive(false);
        }
    }

    private IEnumerator Start()
    {
        if (cutscenePlayback) yield break;
        if (leafPrefab == null || leafLayers == null || leafLayers.Length == 0 || leafLayers[0] == null) yield break;
        // The pool size is initialLeaves within 1..maxLeaves; 300 with maxLeaves 600 stays 300,
        // while 2500 becomes 600.
        int target = Mathf.Clamp(initialLeaves, 1, Mathf.Clamp(maxLeaves, 1, 2000));
        while (_pool.Count < target)
        {
            // At most 25 leaves are created per frame, so 300 leaves take 12 frames.
            int end = Mathf.Min(target, _pool.Count + 25);
            while (_pool.Count < end) CreateLeaf();
            yield return null;
        }
    }

    /// <summary>No free stage for this optional app (and the screen has no other player duties).</summary>
    public void RefreshAvailability()
    {
    }

    // ------------------------------------------------------------- playback
    private void OnEnable()
    {
        GameLocalization.Changed += RefreshLocalizedLabels;
        // Cutscene playback sets up its own state as soon as the component is enabled, with no
        // StartApp, input or PC registration.
        if (!cutscenePlayback || !HasVisuals) return;
        _cutsceneLevel = Mathf.Clamp(cutsceneLevel, 1, 10000);
        // The cutscene field number equals its level, and experience and seed start at zero.
        _cutsceneField = _cutsceneLevel;
        _cutsceneXp = _cutsceneSeed = 0;
        _cutsceneRemaining = -1;
        _running = _ready = true;
        _closing = false;
        window.gameObject.SetActive(true);
        window.localScale = _windowScale;
        Canvas.ForceUpdateCanvases();
        feedback?.Initialize();
        ShowLoading(false);
        PrepareField();
        SelectBackground();
        RefreshLabels();
        if (xpFill != null) xpFill.fillAmount = _targetXp;
        BeginFieldReveal();
        // Advancing by the whole fill duration at once brings progress to 1, so every leaf is
        // snapped into its cell and the state goes straight to Playing, with no visible fill-in.
        UpdatePresentation(_presentationDuration);
    }

    /// <summary>Cutscene equivalent of one player press: identical leaf math, without rewards, time costs or exit.</summary>
    public void PlayCutscenePress()
    {
        // Uses the same readiness checks as player input, but skips AcceptInput's input and timing
        // gates.
        if (cutscenePlayback && isActiveAndEnabled && IsOpen && _ready && !_closing) Harvest();
    }

    // ------------------------------------------------------------- lifecycle
    public void StartApp()
    {
        // Starting twice, or without a PC, visuals or SceneVariables, does nothing.
        if (_running || !IsAvailable) return;
        _running = true;
        _ready = _closing = false;
        _pendingTimePresses = _removedSinceReward = 0;
        // Lets the PC call CancelFromPC to release input when it saves, closes or deactivates this
        // app.
        pc.RegisterAppCancellation(this, CancelFromPC, true);
        InputManager.Controls.SmartPhone.Use.performed += OnUse;
        InputManager.Controls.SmartPhone.Exit.performed += OnBack;
        GameManager.Instance.SetTutorialContext(TutorialContext.ComputerLeafGame);
        window.gameObject.SetActive(true);
        window.localScale = _windowScale;
        Canvas.ForceUpdateCanvases();
        feedback?.Initialize();
        PrepareField();
        SelectBackground();
        RefreshLabels();
        if (xpFill != null) xpFill.fillAmount = _targetXp;
        if (loadingScreen != null)
        {
            _presentation = Presentation.Loading;
            _presentationTime = 0f;
            // For loadingDuration (0.7, 0.5), minimum is 0.5 and maximum is 0.7.
            float minimum = Mathf.Max(0.05f, Mathf.Min(loadingDuration.x, loadingDuration.y));
            float maximum = Mathf.Max(minimum, Mathf.Max(loadingDuration.x, loadingDuration.y));
            _presentationDuration = Range(_visualRandom, minimum, maximum);
            if (loadingFill != null) loadingFill.fillAmount = 0f;
            ShowLoading(true);
        }
        else BeginFieldReveal();
        // The window opens flat and grows in Y. _ready turns true only when the tween completes,
        // so presses are refused until then.
        window.localScale = new Vector3(_windowScale.x, 0f, _windowScale.z);
        _windowTween = Tween.ScaleY(window, _windowScale.y, Mathf.Max(.01f, openDuration), Ease.OutSine)
            .OnComplete(() => _ready = true);
        // Delays Use by the open duration through both the local cooldown and the global use
        // block.
        _nextUseAt = Time.unscaledTime + Mathf.Max(.01f, openDuration); InputManager.BlockUseFor(openDuration);
    }

    private void CreateLeaf()
    {
        Image image = Instantiate(leafPrefab, leafLayers[0]);
        image.name = "Leaf";
        image.raycastTarget = false;
        image.maskable = true;
        image.gameObject.SetActive(false);
        RectTransform rect = image.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        // The prefab colour is kept so the reveal can fade alpha in and then restore the exact
        // colour.
        _pool.Add(new Leaf { image = image, rect = rect, color = image.color });
    }

    private int FieldSize(int field)
    {
        // Long arithmetic avoids overflow on high field numbers. With 300 initial leaves and 1
        // extra, field 5 holds 304, capped at maxLeaves.
        long value = (long)Mathf.Max(1, initialLeaves) + (long)Mathf.Max(0, field - 1) * Mathf.Max(0, extraLeavesPerField);
        return (int)Math.Clamp(value, 1L, Mathf.Clamp(maxLeaves, 1, 2000));
    }

    /// <summary>
    /// Level 3 with firstLevelXp 40 and growth 20 needs 40 + 2 × 20 = 80; the result is capped at
    /// int.MaxValue.
    /// </summary>
    private int XpRequired(int level) => (int)Math.Min(int.MaxValue, (long)Mathf.Max(1, firstLevelXp) + (long)Mathf.Max(0, level - 1) * Mathf.Max(0, xpGrowthPerLevel));
    /// <summary>
    /// In normal play, level 1 gives 1, level 9 gives 4 and level 80 gives 30 with the default cap.
    /// In cutscene mode it equals the whole field, so one press clears it.
    /// </summary>
    private int Power => cutscenePlayback ? FieldSize(Field) : Mathf.Clamp(Level / 2, 1, Mathf.Max(1, maxPower));

    private void SelectBackground()
    {
        if (background == null || backgroundSprites == null) return;
        Sprite selected = null;
        int valid = 0;
        // Reservoir sampling picks one valid different image without allocating a candidate list.
        foreach (Sprite sprite in backgroundSprites)
        {
            if (sprite == null || sprite == _lastBackground) continue;
            // The k-th valid sprite replaces the choice with chance 1/k, which leaves every valid
            // sprite equally likely. If the previous sprite is the only valid one, the background
            // is unchanged.
            if (_visualRandom.Next(++valid) == 0) selected = sprite;
        }
        if (selected != null) background.sprite = _lastBackground = selected;
    }

    private void ShowLoading(bool visible)
    {
        if (loadingScreen == null) return;
        loadingScreen.alpha = visible ? 1f : 0f;
        loadingScreen.gameObject.SetActive(visible);
    }

    private void BeginFieldReveal()
    {
        _presentationTime = 0f;
        _presentationDuration = Mathf.Max(.05f, fieldFillDuration);
        // Only leaves that exist in the pool can be revealed, even if Remaining is larger.
        _revealCount = Mathf.Clamp(Remaining, 0, _pool.Count);
        _presentation = _revealCount > 0 ? Presentation.Filling : Presentation.Playing;
        for (int i = 0; i < _revealCount; i++)
        {
            Leaf leaf = _pool[i];
            leaf.origin = leaf.rect.anchoredPosition;
            leaf.angle = leaf.rect.localEulerAngles.z;
            // Each leaf starts offset by up to 4 units sideways and 0.7 to 1.3 times
            // leafArrivalDistance on Y, then eases back to its cell.
            leaf.arrivalOffset = new Vector2(Range(_visualRandom, -4f, 4f), Mathf.Max(0f, leafArrivalDistance) * Range(_visualRandom, .7f, 1.3f));
            leaf.arrivalSpin = Range(_visualRandom, -24f, 24f);
        }
    }

    private void UpdatePresentation(float dt)
    {
        _presentationTime += dt;
        if (_presentation == Presentation.Loading)
        {
            // The bar reaches full at 88% of the duration, before the screen hides. The square
            // root and the 12 steps make early steps come quickly: at half of that time, sqrt(0.5)
            // × 12 = 8.49, which shows 8/12.
            float loadProgress = Mathf.Clamp01(_presentationTime / (_presentationDuration * .88f));
            if (loadingFill != null) loadingFill.fillAmount = Mathf.Floor(Mathf.Sqrt(loadProgress) * 12f) / 12f;
            if (_presentationTime >= _presentationDuration) { ShowLoading(false); BeginFieldReveal(); }
            return;
        }
        float progress = Mathf.Clamp01(_presentationTime / _presentationDuration);
        for (int i = 0; i < _revealCount; i++)
        {
            // Leaf i starts at i/(n-1) × 0.6 of the overall progress and takes 0.4 to land, so the
            // last leaf finishes exactly at 1. With 3 leaves, the starts are 0, 0.3 and 0.6.
            float starts = _revealCount > 1 ? (float)i / (_revealCount - 1) * .6f : 0f;
            float local = Mathf.Clamp01((progress - starts) / .4f);
            if (local <= 0f) continue;
            Leaf leaf = _pool[i];
            if (!leaf.image.gameObject.activeSelf) leaf.image.gameObject.SetActive(true);
            // local is linear 0..1 over each leaf's own window, so decelerate it here for a clean handoff into the cell.
            float decay = Mathf.Pow(1f - local, 3f);
            leaf.rect.anchoredPosition = leaf.origin + leaf.arrivalOffset * decay;
            leaf.rect.localRotation = Quaternion.Euler(0f, 0f, leaf.angle + leaf.arrivalSpin * decay);
            // Small overshoot grow, then settles to 1, no wobble left over after the last leaf lands.
            float scale = 1f - .3f * decay + Mathf.Sin(local * Mathf.PI) * .1f;
            leaf.rect.localScale = Vector3.one * scale;
            Color color = leaf.color;
            // Alpha is full once a leaf is 20% through its own window.
            color.a *= Mathf.Clamp01(local * 5f);
            leaf.image.color = color;
        }
        if (progress >= 1f)
        {
            // A final snap clears any rounding left from the eased values before play begins.
            for (int i = 0; i < _revealCount; i++)
            {
                Leaf leaf = _pool[i];
                leaf.rect.anchoredPosition = leaf.origin;
                leaf.rect.localRotation = Quaternion.Euler(0f, 0f, leaf.angle);
                leaf.rect.localScale = Vector3.one;
                leaf.image.color = leaf.color;
            }
            _presentation = Presentation.Playing;
        }
    }

    /// <summary>
    /// Besides the open and not-closing checks, this requires enabled phone controls, no global use
    /// block, an elapsed cooldown and no day transition or game over.
    /// </summary>
    private bool AcceptInput() => CanInterruptForFatigue && InputManager.Controls.SmartPhone.enabled
        && !InputManager.IsUseBlocked && Time.unscaledTime >= _nextUseAt && GameManager.Instance != null
        && !GameManager.Instance.IsDayTransitionActive && !GameManager.Instance.IsGameOverActive;

    private void OnUse(InputAction.CallbackContext context)
    {
        if (context.performed && AcceptInput()) Harvest();
    }

    private void Harvest()
    {
        // Presses are ignored during the wait for the next field and during loading or fill-in.
        if (_nextFieldTime > 0f || _presentation != Presentation.Playing) return;
        // With Remaining 0 the press does nothing, so no cooldown, experience or time is applied.
        int count = Mathf.Min(Power, Remaining);
        if (count <= 0) return;
        _nextUseAt = Time.unscaledTime + Mathf.Max(.03f, pressCooldown);
        Vector2 centroid = Vector2.zero;
        _lightningPoints.Clear();
        // Lightning needs the level threshold and more than one leaf, then succeeds with
        // lightningChance.
        bool lightning = Level >= Mathf.Max(1, lightningFromLevel) && count > 1 && _visualRandom.NextDouble() < Mathf.Clamp01(lightningChance);
        for (int i = 0; i < count; i++)
        {
            // Decrementing first takes leaves from the top of the live range. With Remaining 10
            // and count 3, indices 9, 8 and 7 fly off and Remaining ends at 7.
            Leaf leaf = _pool[--Remaining];
            // The points are in window space, for the harvest popup centroid and the lightning
            // chain.
            Vector2 removedPoint = window.InverseTransformPoint(leaf.rect.position);
            centroid += removedPoint;
            if (lightning) _lightningPoints.Add(removedPoint);
            leaf.origin = leaf.rect.anchoredPosition;
            leaf.velocity = new Vector2(Range(_visualRandom, -80f, 80f), Range(_visualRandom, 45f, 90f));
            leaf.angle = leaf.rect.localEulerAngles.z;
            leaf.spin = Range(_visualRandom, -240f, 240f);
            leaf.duration = Range(_visualRandom, .25f, .42f);
            leaf.age = 0f;
            _flying.Add(leaf);
        }
        int gained = count * Mathf.Max(1, xpPerLeaf);
        feedback?.ShowHarvest(centroid / count, gained);
        if (lightning) feedback?.ShowChainLightning(_lightningPoints);
        bool cleared = Remaining == 0;
        if (!cutscenePlayback) _removedSinceReward += count;
        // The clear bonus is added on the press that empties the field; 4 leaves at 1 XP each plus
        // an 80 bonus gives 84.
        AddXp(gained + (cleared ? Mathf.Max(0, fieldClearXp) : 0));
        if (cleared)
        {
            feedback?.ShowFieldClear(fieldClearXp);
            _nextFieldTime = Mathf.Max(.1f, nextFieldDelay);
        }
        RefreshLabels();
        // Cutscene presses stop here: no PC animation, rewards or time costs.
        if (cutscenePlayback) return;
        pc.ActionAnimate();
        if (cleared) GrantFieldReward();
        _pendingTimePresses++;
        // A clear bills the partial batch straight away, so time is settled before the next field.
        if (cleared || _pendingTimePresses >= Mathf.Max(1, pressesPerTimeCost)) FlushTime();
    }

    private void RefreshLabels()
    {
        if (levelLabel != null) levelLabel.text = GameLocalization.Text("pc.leaf.level", Level);
        if (remainingLabel != null) remainingLabel.text = GameLocalization.Text("pc.leaf.remaining", Remaining);
        if (powerLabel != null) powerLabel.SetText("x{0}", (float)Power);
        // The bar fraction comes from experience divided by the current level's requirement,
        // clamped to 0..1.
        _targetXp = Mathf.Clamp01((float)Experience / XpRequired(Level));
    }

    private void RefreshLocalizedLabels()
    {
        // Skips updates while closed, or when normal play has no SceneVariables to read.
        if (_running && (cutscenePlayback || SceneVariables.Instance != null)) RefreshLabels();
    }

    /// <summary>
    /// Rewards and time are committed only in normal play, while the scene is loaded, global
    /// controls are on, and no quit, day transition or game over is in progress.
    /// </summary>
    private bool CanCommitGameplay => !cutscenePlayback && !_quitting && GameManager.Instance != null
        && SceneVariables.Instance != null && gameObject.scene.isLoaded
        && InputManager.Controls.Global.enabled
        && !GameManager.Instance.IsDayTransitionActive && !GameManager.Instance.IsGameOverActive;

    private void FlushTime()
    {
        // The counter is cleared before the commit check, so presses made while committing is
        // disallowed are dropped, not carried over.
        int count = _pendingTimePresses;
        _pendingTimePresses = 0;
        if (count <= 0 || !CanCommitGameplay) return;
        // Three pending presses out of five bill 0.6 of one time cost.
        GameManager.Instance.SpendTime(actionId, 0f, Mathf.Clamp01((float)count / Mathf.Max(1, pressesPerTimeCost)));
    }

    private void GrantFieldReward()
    {
        int cleared = _removedSinceReward;
        _removedSinceReward = 0;
        if (!CanCommitGameplay) return;
        GameManager.Instance.RecordLeafFieldCleared();
        // The strength is the share of the field removed in this run; resuming a saved field of
        // 300 with 120 leaves removed gives 0.4.
        float strength = Mathf.Clamp01((float)cleared / FieldSize(Field));
        if (strength > 0f) GameManager.Instance.TryGetHappyById(actionId, 1f, strength);
    }

    private void FlushUnfinishedReward()
    {
        int cleared = _removedSinceReward;
        _removedSinceReward = 0;
        // Leaving early pays the same proportional happiness but does not record a cleared field.
        if (cleared <= 0 || !CanCommitGameplay) return;
        float strength = Mathf.Clamp01((float)cleared / FieldSize(Field));
        if (strength > 0f) GameManager.Instance.TryGetHappyById(actionId, 1f, strength);
    }

    // Fatigue takes the PC's input path; keep the game run open for its later close.
    public void PrepareForFatigue() => FlushTime();

    public void CloseForSleep()
    {
        if (pc != null) pc.ClosePC(false);
    }

    private void OnBack(InputAction.CallbackContext context)
    {
        if (!context.performed || !AcceptInput()) return;
        // These flags make both input and fatigue interruption refuse while the close tween runs.
        _closing = true;
        _ready = false;
        FlushUnfinishedReward();
        FlushTime();
        if (_windowTween.isAlive) _windowTween.Stop();
        // Stops an unfinished open tween first, so the two scale tweens do not run together.
        _windowTween = Tween.ScaleY(window, 0f, .2f, Ease.InSine).OnComplete(() => { Cleanup(); pc.CloseApp(); });
    }

    // PC is saving/closing, or this app's GameObject became inactive: release Use/Exit immediately.
    private void CancelFromPC()
    {
        FlushUnfinishedReward();
        FlushTime();
        Cleanup();
    }

    private void Cleanup()
    {
        // Resets the run state so the next StartApp begins from a clean slate.
        _running = _ready = _closing = false;
        _pendingTimePresses = _removedSinceReward = 0;
        _presentation = Presentation.Playing;
        _revealCount = 0;
        if (!cutscenePlayback)
        {
            // Unsubscribes only in normal play, matching the subscription made by StartApp.
            InputManager.Controls.SmartPhone.Use.performed -= OnUse;
            InputManager.Controls.SmartPhone.Exit.performed -= OnBack;
        }
        if (_windowTween.isAlive) _windowTween.Stop();
        feedback?.ResetFeedback();
        ShowLoading(false);
        _flying.Clear();
        // Cutscene playback borrows this app's active Canvas, so it stops animating but never closes the PC.
        if (!cutscenePlayback && window != null) { window.gameObject.SetActive(false); window.localScale = _windowScale; }
        if (!cutscenePlayback && pc != null) pc.UnregisterAppCancellation(this);
    }

    /// <summary>
    /// Returns a value spread evenly between min and max from one random draw.
    /// </summary>
    private static float Range(System.Random random, float min, float max) => Mathf.Lerp(min, max, (float)random.NextDouble());
    private void OnApplicationQuit() => _quitting = true;
    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshLocalizedLabels;
        // In cutscene mode this only resets visuals, because nothing is counted and committing is
        // disabled.
        if (_running) CancelFromPC();
    }

    /// <summary>
    /// Holds the per-leaf animation state for both the arrival and the flight after harvest,
    /// together with the leaf's original colour.
    /// </summary>
    private sealed class Leaf
    {
        public Image image;
        public RectTransform rect;
        public Vector2 origin, velocity, arrivalOffset;
        public float angle, spin, age, duration, arrivalSpin;
        public Color color;
    }
}
