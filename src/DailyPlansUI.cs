/*
 * Shows the daily plan list on a gameplay sheet that slides in from the left and on a pause sheet
 * that fades in while paused. Bind subscribes to the manager's PlansChanged. A new day rebuilds
 * both row lists and arms a morning delay, while other changes mark rows pending and arm a display
 * period. LateUpdate advances timers only while the player is free and passes the chosen state to
 * SetPresentation, which stops running tweens and fades or slides the groups. Pending rows refresh
 * only when a sheet is shown, so completion punches play in view.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;

public class DailyPlansUI : MonoBehaviour
{
    [Header("Timing"), SerializeField, Min(0f)] private float morningDelay = 2f;
    [SerializeField, Min(.1f)] private float displayDuration = 6f;
    [SerializeField, Min(.01f)] private float fadeDuration = .2f;
    [SerializeField, Min(0f)] private float freePlayerDelay = .35f, slideDistance = 600f;
    [SerializeField, Min(.01f)] private float slideDuration = .25f;
    [Header("Gameplay list (Canvas_UI)")] [SerializeField] private CanvasGroup group;
    [SerializeField] private Transform rowsContainer;
    [SerializeField] private DailyPlanRowUI rowPrefab;
    [SerializeField] private GameObject completedMark;
    [Header("Pause list (Canvas_Clear)")] [SerializeField] private CanvasGroup pauseGroup;
    [SerializeField] private Transform pauseRowsContainer;
    [SerializeField] private DailyPlanRowUI pauseRowPrefab;
    [SerializeField] private GameObject pauseCompletedMark;
    [Header("Gameplay slide")] [SerializeField] private RectTransform slideRoot;
    private DailyPlansManager _manager;
    private Tween _fade, _slide, _pauseFade;
    private Presentation _presentation;
    private Vector2 _homePosition;
    private enum Presentation { Hidden, Gameplay, Pause }
    /// <summary>
    /// _requestVersion counts PlansChanged calls and _shownVersion records the last one seen on
    /// either sheet; they differ while an update is still unseen.
    /// </summary>
    private int _requestVersion, _shownVersion;
    private bool _morningPending; private float _morningRemaining, _showRemaining, _freeRemaining;
    private bool _rowsPending;
    private readonly List<DailyPlanRowUI> _rows = new(), _pauseRows = new();
    /// <summary>
    /// Original page heights, captured on the first fit and kept as the minimum height for every
    /// later fit.
    /// </summary>
    private float _gameplayPaperHeight, _pausePaperHeight;
    private GameObject _player; private PlayerData _playerData; private PlayerController _playerController; private PlayerInteractActive _playerInteraction;

    private void Awake()
    {
        // Without an explicit slide root the gameplay group itself slides; its anchored position
        // at Awake becomes the home position.
        if (slideRoot == null && group != null) slideRoot = group.transform as RectTransform;
        if (slideRoot != null) _homePosition = slideRoot.anchoredPosition;
        PrepareGroup(group); PrepareGroup(pauseGroup);
    }

    private static void PrepareGroup(CanvasGroup target)
    {
        if (target == null) return; target.alpha = 0f; target.interactable = target.blocksRaycasts = false;
    }

    public void Bind(DailyPlansManager manager)
    {
        if (_manager != null) _manager.PlansChanged -= OnPlansChanged;
        _manager = manager;
        // Subscribes here only when enabled, since OnEnable subscribes otherwise; the call below
        // runs even with a null manager so old rows are cleared.
        if (_manager != null && isActiveAndEnabled) _manager.PlansChanged += OnPlansChanged;
        OnPlansChanged(true);
    }

    private void OnPlansChanged(bool newDay)
    {
        _requestVersion++;
        if (newDay)
        {
            RebuildRows(_rows, rowsContainer, rowPrefab); RebuildRows(_pauseRows, pauseRowsContainer, pauseRowPrefab);
            FitSheets();
            _showRemaining = 0f; _rowsPending = false;
            _freeRemaining = freePlayerDelay;
            // The morning showing is armed only when there are rows to show.
            _morningRemaining = morningDelay; _morningPending = _rows.Count > 0;
        }
        else if (_manager != null)
        {
            // A mid-day change shows the list for a full displayDuration and cancels any morning
            // showing still waiting.
            _rowsPending = true; _showRemaining = displayDuration; _morningPending = false;
        }
        if (completedMark != null) completedMark.SetActive(_manager != null && _manager.Completed);
        if (pauseCompletedMark != null) pauseCompletedMark.SetActive(_manager != null && _manager.Completed);
    }

    private void RebuildRows(List<DailyPlanRowUI> rows, Transform container, DailyPlanRowUI prefab)
    {
        // Rows are deactivated first so they vanish at once, since Destroy only takes effect at
        // the end of the frame.
        foreach (DailyPlanRowUI row in rows) if (row != null) { row.gameObject.SetActive(false); Destroy(row.gameObject); }
        rows.Clear(); if (_manager == null || container == null || prefab == null) return;
        // New rows are shown without animation; later updates reach them through
        // UpdatePendingRows.
        foreach (DailyPlanProgress task in _manager.Tasks)
        { DailyPlanRowUI row = Instantiate(prefab, container); row.gameObject.SetActive(true); row.Display(task, false); rows.Add(row); }
    }

    private void FitSheets() { FitSheet(rowsContainer as RectTransform, rowPrefab, _rows.Count, ref _gameplayPaperHeight); FitSheet(pauseRowsContainer as RectTransform, pauseRowPrefab, _pauseRows.Count, ref _pausePaperHeight); }
    private static void FitSheet(RectTransform rows, DailyPlanRowUI prefab, int count, ref float originalHeight)
    {
        // Fitting needs the chain row container, page, canvas; otherwise nothing is resized.
        if (rows == null || prefab == null || rows.parent is not RectTransform page || page.parent is not RectTransform canvas) return;
        if (originalHeight <= 0f) originalHeight = page.rect.height;
        // chrome is the page height not taken by the row container; contentBottom, the page's top
        // anchor height on the canvas plus its anchored offset less an 8-unit margin, caps the
        // page height.
        float rowsHeight = count * ((RectTransform)prefab.transform).rect.height, chrome = originalHeight - rows.rect.height, contentBottom = canvas.rect.height * page.anchorMax.y + page.anchoredPosition.y - 8f;
        // With original height 400 and a 300-high container, chrome is 100; ten 40-high rows need
        // 500, which fits under a cap of 1032, so the page becomes 500 and scale 1.
        float height = Mathf.Clamp(rowsHeight + chrome, originalHeight, Mathf.Max(originalHeight, contentBottom));
        page.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        // If the cap were 450, the page stops at 450 and rows scale to (450 - 100) / 400 = 0.875
        // to fit.
        float scale = rowsHeight > 0f ? Mathf.Min(1f, (height - chrome) / rowsHeight) : 1f;
        rows.localScale = new Vector3(scale, scale, 1f);
    }

    private void LateUpdate()
    {
        bool paused = PauseController.Instance != null && PauseController.Instance.IsPaused;
        bool free = GameManager.Instance == null || !GameManager.Instance.IsDayTransitionActive;
        free = free && group != null && group.gameObject.activeInHierarchy && IsPlayerFree();
        if (paused)
        {
            // Pausing ends any gameplay showing and resets the free delay, and it marks the
            // current update as seen.
            _showRemaining = 0f; _morningPending = false; _freeRemaining = freePlayerDelay;
            _shownVersion = _requestVersion;
            UpdatePendingRows(true);
            SetPresentation(_pauseRows.Count > 0 ? Presentation.Pause : Presentation.Hidden);
            return;
        }
        // If the player gets busy while the latest update is on screen, that showing ends; an
        // update not yet shown keeps its remaining time.
        if (!free && _presentation == Presentation.Gameplay && _shownVersion == _requestVersion) _showRemaining = 0f;
        if (free)
        {
            _freeRemaining = Mathf.Max(0f, _freeRemaining - Time.deltaTime);
            // The free delay must elapse first, then the morning delay, then the display time:
            // with 0.35, 2 and 6 the list appears 2.35 s after the player is free and stays 6 s.
            if (_freeRemaining <= 0f && _morningPending)
            {
                _morningRemaining -= Time.deltaTime;
                if (_morningRemaining <= 0f) { _morningPending = false; _showRemaining = displayDuration; }
            }
            else if (_freeRemaining <= 0f) _showRemaining = Mathf.Max(0f, _showRemaining - Time.deltaTime);
        }
        else _freeRemaining = freePlayerDelay;
        // Showing needs rows, a free player, an elapsed free delay and display time left.
        bool show = _rows.Count > 0 & free && _freeRemaining <= 0f && _showRemaining > 0f;
        if (show) { _shownVersion = _requestVersion; UpdatePendingRows(false); }
        SetPresentation(show ? Presentation.Gameplay : Presentation.Hidden);
    }

    private void UpdatePendingRows(bool inPause)
    {
        if (!_rowsPending || _manager == null) return;
        // Rows and tasks are matched by index, so Tasks must have at least as many entries as
        // rows; each sheet animates only while it is the one in view.
        for (int i = 0; i < _rows.Count; i++) _rows[i].Display(_manager.Tasks[i], !inPause);
        for (int i = 0; i < _pauseRows.Count; i++) _pauseRows[i].Display(_manager.Tasks[i], inPause);
        _rowsPending = false;
    }

    private bool IsPlayerFree()
    {
        // A zero time scale counts as not free.
        if (Time.timeScale <= 0f || SceneVariables.Instance == null) return false;
        GameObject player = SceneVariables.Instance.player;
        // Components are looked up again only when the player object changes.
        if (player != _player) { _player = player; _playerData = player != null ? player.GetComponent<PlayerData>() : null; _playerController = player != null ? player.GetComponent<PlayerController>() : null; _playerInteraction = player != null ? player.GetComponent<PlayerInteractActive>() : null; }
        return _playerData != null && _playerController != null && _playerInteraction != null //< checks if these objects exist in the scene (fully loaded)
            && _playerController.isActiveAndEnabled && _playerInteraction.isActiveAndEnabled // checks if the controls are active
            && _playerData.currentPose == PlayerPose.Standing && !_playerData.isInteracting // checks if the player is doing stuff
            && InputManager.Controls.Player.Move.enabled && InputManager.Controls.Player.Use.enabled
            && !InputManager.Controls.SmartPhone.Get().enabled && !InputManager.Controls.MiniGames.Get().enabled; // checks if stuff is opened
    }

    private void SetPresentation(Presentation next)
    {
        // LateUpdate calls this every frame, so an unchanged state must not restart tweens.
        if (_presentation == next) return;
        Presentation previous = _presentation;
        _presentation = next;
        if (next != Presentation.Hidden) FitSheets();
        // stop all running animations first
        if (_fade.isAlive) _fade.Stop(); if (_slide.isAlive) _slide.Stop(); if (_pauseFade.isAlive) _pauseFade.Stop();
        // An inactive pause group gets its alpha set directly instead of tweened.
        if (pauseGroup != null) { float pauseAlpha = next == Presentation.Pause ? 1f : 0f; if (!pauseGroup.gameObject.activeInHierarchy) pauseGroup.alpha = pauseAlpha; else if (!Mathf.Approximately(pauseGroup.alpha, pauseAlpha)) _pauseFade = Tween.Alpha(pauseGroup, pauseAlpha, fadeDuration, Ease.OutSine, useUnscaledTime: true); }
        // The gameplay group is hidden at once and moved home, so after unpause it starts from
        // offscreen and slides in again.
        if (next == Presentation.Pause) { if (group != null) group.alpha = 0f; if (slideRoot != null) slideRoot.anchoredPosition = _homePosition; return; }
        if (group == null) return;
        if (!group.gameObject.activeInHierarchy) { group.alpha = 0f; if (slideRoot != null) slideRoot.anchoredPosition = _homePosition; return; }
        // Hiding slides the sheet left and clears alpha only when the slide completes.
        if (slideRoot != null && (next == Presentation.Gameplay || previous == Presentation.Gameplay))
        {
            Vector2 offscreen = _homePosition + Vector2.left * slideDistance;
            // The sheet jumps offscreen only when hidden, so a slide reversed midway continues
            // from its current position.
            if (next == Presentation.Gameplay) { if (group.alpha <= 0f) slideRoot.anchoredPosition = offscreen; group.alpha = 1f; _slide = Tween.UIAnchoredPosition(slideRoot, _homePosition, slideDuration, Ease.OutCubic, useUnscaledTime: true); }
            else _slide = Tween.UIAnchoredPosition(slideRoot, offscreen, slideDuration, Ease.InCubic, useUnscaledTime: true).OnComplete(() => group.alpha = 0f);
            return;
        }
        // Reached without a slide root, or when leaving Pause for Hidden.
        float alpha = next == Presentation.Gameplay ? 1f : 0f;
        if (!Mathf.Approximately(group.alpha, alpha)) _fade = Tween.Alpha(group, alpha, fadeDuration, Ease.OutSine, useUnscaledTime: true);
    }

    private void OnEnable()
    {
        if (_manager == null) return;
        _manager.PlansChanged += OnPlansChanged;
        // Re-enabling counts as a new day, rebuilding rows and re-arming the morning delay.
        OnPlansChanged(true);
    }

    private void OnDisable()
    {
        if (_manager != null) _manager.PlansChanged -= OnPlansChanged;
        if (_fade.isAlive) _fade.Stop(); if (_slide.isAlive) _slide.Stop(); if (_pauseFade.isAlive) _pauseFade.Stop();
        if (group != null) group.alpha = 0f; if (pauseGroup != null) pauseGroup.alpha = 0f;
        if (slideRoot != null) slideRoot.anchoredPosition = _homePosition;
        // Resetting to Hidden matches the cleared visuals, so the next SetPresentation starts from
        // a known state.
        _presentation = Presentation.Hidden;
    }
}
