/*
 * Shows the end-of-run results page. Show builds a run report from the statistics and the unlocked
 * endings, starts the ending music, and takes input away from gameplay. It then resets every
 * widget and starts the Reveal coroutine. Reveal chains unscaled-time PrimeTween sequences: the
 * page and heading fade in, each statistic row slides in and counts up, then details and buttons
 * appear, and only then is input unlocked. Button handlers pass through RunButtonAction, which is
 * gated by _shown, _busy and _returning, before switching to credits, opening the saved-morning
 * dialog or fading out to the menu. OnDisable stops every tween, releases input and hides the
 * pages.
 */
using System;
using System.Collections;
using System.Globalization;
using PrimeTween;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Unified year-end summary page: animated run report, credits overlay, and the existing
/// restart / main-menu navigation under one UI Input Module and EventSystem.
/// </summary>
[DisallowMultipleComponent]
public sealed class EndingResultsUI : MonoBehaviour
{
    /// <summary>
    /// Widgets for one statistic line, wired in the inspector. The non-serialized fields hold the
    /// layout captured in Awake (rest position, value scale, flash colour) so each Show can reset
    /// to it. displayedValue keeps the number currently shown, so a language change during counting
    /// can reformat the same number.
    /// </summary>
    [Serializable]
    private sealed class StatisticRow
    {
        public CanvasGroup group;
        public TMP_Text label;
        public TMP_Text value;
        public Image flash;
        [NonSerialized] public Vector2 position;
        [NonSerialized] public Vector3 scale;
        [NonSerialized] public Color flashColor;
        [NonSerialized] public float displayedValue;
    }

    [Header("Pages")]

    [SerializeField] private CanvasGroup resultsPage;

    [Tooltip("The child Image inside the Dark_Fade mask. Fades together with Results.")]
    [SerializeField] private Image darkFade;

    [SerializeField] private CanvasGroup creditsPage;

    [Header("Presentation")]
    [SerializeField, Range(0f, 1f)]
    private float darkFadeAlpha = 0.85f;

    [SerializeField, Min(.01f)] private float revealDuration = 0.4f;
    [SerializeField, Min(.01f)] private float countDuration = 0.45f;
    [SerializeField, Min(0f)] private float rowInterval = 0.08f;
    [SerializeField, Min(0f)] private float rowSlide = 12f;
    /// <summary>
    /// Punch strength as a fraction of the value's rest scale: 0.1 with a rest scale of 1 punches
    /// by 0.1.
    /// </summary>
    [SerializeField, Range(0f, 0.3f)] private float numberPunch = 0.1f;
    [SerializeField, Min(.01f)] private float pageDuration = 0.18f;
    [SerializeField, Min(.01f)] private float exitFadeDuration = 0.5f;

    [SerializeField] private CanvasGroup heading;
    [SerializeField] private CanvasGroup buttons;
    [SerializeField] private TMP_Text endingTitle;
    [SerializeField] private RectTransform titleUnderline;

    [Header("Run report")]
    [SerializeField] private RectTransform reportPanel;
    [SerializeField] private TMP_Text period;
    [SerializeField] private Image trophyIcon;
    [SerializeField] private TMP_Text newTrophyLabel;
    [SerializeField] private TMP_Text collectionLabel;
    [SerializeField] private StatisticRow[] rows;
    [SerializeField] private CanvasGroup details;
    [SerializeField] private TMP_Text favoriteLabel;
    [SerializeField] private TMP_Text favoriteValue;
    [SerializeField] private TMP_Text fact;

    [Header("Navigation")]
    [SerializeField] private InputSystemUIInputModule uiInputModule;
    [SerializeField] private Button mainMenuButton;
    [SerializeField] private Button creditsButton;
    [SerializeField] private Button creditsBackButton;
    [SerializeField] private Image exitFade;

    [Header("Saved mornings")]
    [SerializeField] private Button restartDayButton;
    [SerializeField] private SaveMenuDialog saveDialog;

    [Header("Sound")]
    [SerializeField] private CharacterAudio feedbackAudio;
    [SerializeField] private AudioSource feedbackSource;
    [SerializeField] private string openSound = "EndingOpen";
    [SerializeField] private string tickSound = "EndingTick";
    [SerializeField] private string settleSound = "EndingSettle";
    [SerializeField] private string clickSound = "EndingClick";
    [SerializeField] private string backSound = "EndingBack";
    /// <summary>
    /// Minimum seconds between tick sounds while numbers count; Reveal also clamps it to at least
    /// 0.05.
    /// </summary>
    [SerializeField, Min(.05f)] private float tickInterval = 0.1f;

    [Header("Ending music")]
    [Tooltip("Shared looping source. Its initial clip is used for non-job endings. Keep it outside the Results/Credits pages and Timeline bindings.")]
    [SerializeField] private AudioSource endingMusic;

    [Tooltip("Background music for all three job endings, continuing through results and credits.")]
    [SerializeField] private AudioClip workEndingMusic;

    /// <summary>
    /// The clip assigned to endingMusic when Awake runs, captured before PlayEndingMusic can swap
    /// in workEndingMusic, so non-job endings can go back to it.
    /// </summary>
    private AudioClip _defaultEndingMusic;

    /// <summary>
    /// Tween and coroutine handles are kept so OnDisable can stop whichever one is still running.
    /// </summary>
    private Sequence _presentation;
    private Tween _pageFade;
    private Tween _press;
    private Tween _exitFade;
    private Coroutine _reveal;

    private InputAction _cancel;
    private InputAction _close;
    private Vector3 _headingScale;
    private Vector3 _underlineScale;
    private bool _shown;
    /// <summary>
    /// True during the reveal, a page switch, a press delay or an open dialog; RunButtonAction
    /// ignores clicks while it is set.
    /// </summary>
    private bool _busy;
    private bool _creditsOpen;
    /// <summary>
    /// Set once a scene exit has begun: blocks all further button actions and makes OnDisable leave
    /// the UI input module's enabled state alone.
    /// </summary>
    private bool _returning;
    /// <summary>
    /// Unscaled time before which no tick may play; shared by all rows so ticks stay throttled
    /// across row boundaries.
    /// </summary>
    private float _nextTick;
    private string _endingId;
    private string _fallbackTitle;
    private EndingRunReport _report;
    private int _unlockedCount;
    private int _totalTrophies;
    /// <summary>
    /// Set by the label dirty-vertices callbacks and by RefreshLocalizedText, cleared by
    /// LateUpdate, so several text changes in one frame cause one layout pass.
    /// </summary>
    private bool _columnsDirty;

    public bool IsShown => _shown;

    private void OnEnable()
    {
        // Paired with the removal in OnDisable; RefreshLocalizedText itself does nothing until
        // Show has run.
        GameLocalization.Changed += RefreshLocalizedText;
    }

    private void Awake()
    {
        if (endingMusic != null)
            _defaultEndingMusic = endingMusic.clip;

        // Lets feedback sounds keep playing while the AudioListener is paused.
        if (feedbackSource != null)
            feedbackSource.ignoreListenerPause = true;

        // Rest scales are cached here because Show shrinks the heading and underline, and Reveal
        // tweens them back to these values.
        if (heading != null) _headingScale = heading.transform.localScale;
        if (titleUnderline != null) _underlineScale = titleUnderline.localScale;
        if (rows != null)
            foreach (StatisticRow row in rows)
            {
                if (row == null) continue;
                // Any mesh change on a label, such as new text or a new font, marks the value
                // column for relayout in LateUpdate.
                if (row.label != null)
                    row.label.RegisterDirtyVerticesCallback(MarkColumnsDirty);
                // The cast requires each row group to sit on a RectTransform.
                if (row.group != null) row.position = ((RectTransform)row.group.transform).anchoredPosition;
                if (row.value != null) row.scale = row.value.transform.localScale;
                if (row.flash != null) row.flashColor = row.flash.color;
            }
        if (favoriteLabel != null)
            favoriteLabel.RegisterDirtyVerticesCallback(MarkColumnsDirty);

        if (mainMenuButton != null) mainMenuButton.onClick.AddListener(MainMenu);
        if (creditsButton != null) creditsButton.onClick.AddListener(OpenCredits);
        if (creditsBackButton != null) creditsBackButton.onClick.AddListener(CloseCredits);
        if (restartDayButton != null) restartDayButton.onClick.AddListener(RestartDay);
        // Everything starts hidden: dialog closed, both pages off, dark fade transparent and the
        // exit fade inactive.
        if (saveDialog != null) saveDialog.HideImmediately();
        HidePage(resultsPage);
        HidePage(creditsPage);
        SetDarkFadeAlpha(0f);
        if (exitFade != null) exitFade.gameObject.SetActive(false);
    }

    public void Show(
        string title,
        EndingStatistics statistics,
        string endingId = null,
        bool newTrophy = false)
    {
        // A call while already shown is ignored, so a second Show cannot restart the reveal.
        if (!Application.isPlaying || !isActiveAndEnabled || _shown)
            return;
        if (resultsPage == null || uiInputModule == null)
        {
            Debug.LogError("EndingResultsUI: assign the results page and UI input module.", this);
            return;
        }

        // _busy stays true until Reveal finishes, so buttons pressed during the animation do
        // nothing.
        _shown = _busy = true;
        _creditsOpen = _returning = false;
        _endingId = endingId;
        _fallbackTitle = title;
        // The report and the trophy counts both use the set of unlocked endings as saved at this
        // moment.
        var unlocked = MorningSave.UnlockedEndings;
        _report = EndingRunReport.Build(endingId, statistics, unlocked);
        EndingTrophyCatalog.CountUnlocked(unlocked, out _unlockedCount, out _totalTrophies);

        PlayEndingMusic(endingId);

        RefreshSaveButtons();
        // Gameplay input is switched off first: game-over mode, global actions disabled and
        // selection cleared. Only then is the UI module enabled for navigation.
        InputManager.EnterGameOverMode();
        InputManager.Controls.Global.Disable();
        Select(null);
        uiInputModule.enabled = true;
        // Both the UI cancel action and a private clone of the phone Close action call OnBack. The
        // clone is enabled on its own, independent of the disabled gameplay maps, and ReleaseInput
        // disposes it.
        _cancel = uiInputModule.cancel != null ? uiInputModule.cancel.action : null;
        if (_cancel != null) _cancel.performed += OnBack;
        _close = InputManager.Controls.SmartPhone.Close.Clone();
        _close.performed += OnBack;
        _close.Enable();
        // Moving to the last sibling draws this UI above its siblings.
        transform.SetAsLastSibling();
        // The page becomes active but stays transparent and non-interactable; Reveal fades it in.
        ShowPage(resultsPage, 0f);
        if (darkFade != null) darkFade.gameObject.SetActive(true);
        SetDarkFadeAlpha(darkFadeAlpha);
        HidePage(creditsPage);
        trophyIcon.sprite = EndingTrophyCatalog.Icon(endingId);
        trophyIcon.enabled = trophyIcon.sprite != null;
        // The new-trophy badge appears only when the ending actually has an icon.
        newTrophyLabel.gameObject.SetActive(newTrophy && trophyIcon.enabled);
        collectionLabel.gameObject.SetActive(_totalTrophies > 0);
        bool hasFavorite = !string.IsNullOrEmpty(_report.FavoriteFoodKey);
        favoriteLabel.gameObject.SetActive(hasFavorite);
        favoriteValue.gameObject.SetActive(hasFavorite);
        fact.gameObject.SetActive(!string.IsNullOrEmpty(_report.FactKey));
        // The fact sits 37 units lower when a favourite line is shown above it, otherwise at the
        // top of the details block.
        fact.rectTransform.anchoredPosition = new Vector2(0f, hasFavorite ? -37f : 0f);
        details.alpha = 0f;
        // Details go 14 units below the last row that will be visible. With 6 row slots and 4
        // report rows, rows[3]'s rest y minus its height minus 14 gives the details y.
        if (rows.Length > 0 && _report.Rows.Length > 0)
        {
            StatisticRow actualLast = rows[Mathf.Min(rows.Length, _report.Rows.Length) - 1];
            var lastRow = (RectTransform)actualLast.group.transform;
            ((RectTransform)details.transform).anchoredPosition =
                new Vector2(actualLast.position.x, actualLast.position.y - lastRow.rect.height - 14f);
        }
        FitReport();
        if (heading != null)
        {
            heading.alpha = 0f;
            // The heading starts transparent at 96% scale, and the underline at zero width, so
            // Reveal can grow them in.
            heading.transform.localScale = _headingScale * 0.96f;
        }
        if (titleUnderline != null)
            titleUnderline.localScale = Vector3.Scale(_underlineScale, new Vector3(0f, 1f, 1f));
        if (buttons != null)
        {
            buttons.alpha = 0f;
            buttons.interactable = false;
        }
        // Every slot is reset. Slots beyond the report's row count are deactivated. Visible slots
        // start transparent, rowSlide units below rest, showing "0", with the flash hidden.
        for (int i = 0; i < rows.Length; i++)
        {
            StatisticRow row = rows[i];
            row.group.gameObject.SetActive(i < _report.Rows.Length);
            row.group.alpha = 0f;
            ((RectTransform)row.group.transform).anchoredPosition = row.position + Vector2.down * rowSlide;
            row.displayedValue = 0f;
            row.value.text = "0";
            row.value.transform.localScale = row.scale;
            SetFlash(row, 0f);
        }
        RefreshLocalizedText();
        // A zero tick time lets the first count change tick at once.
        _nextTick = 0f;
        _reveal = StartCoroutine(Reveal());
    }

    private void OnRectTransformDimensionsChange()
    {
        // Refits the report when this RectTransform changes size, for example on a resolution
        // change.
        if (_shown) FitReport();
    }

    private void MarkColumnsDirty()
    {
        _columnsDirty = true;
    }

    /// <summary>
    /// Aligns the value column. It finds the rightmost visible glyph across the shown row labels
    /// and places every row value 16 units to its right, rounded up. The favourite value aligns to
    /// its own label only.
    /// </summary>
    private void LateUpdate()
    {
        if (!_columnsDirty || !_shown || !resultsPage.gameObject.activeInHierarchy) return;
        int count = Mathf.Min(rows.Length, _report.Rows.Length);
        float labelEdge = 0f;
        for (int i = 0; i < count; i++)
            labelEdge = Mathf.Max(labelEdge, LabelRightEdge(rows[i].label));

        for (int i = 0; i < count; i++)
            PlaceValue(rows[i].value, labelEdge);

        if (favoriteLabel.gameObject.activeSelf)
            PlaceValue(favoriteValue, LabelRightEdge(favoriteLabel));

        _columnsDirty = false;

        static float LabelRightEdge(TMP_Text label)
        {
            // Forces a mesh rebuild so textInfo reflects the current text before it is measured.
            label.ForceMeshUpdate();
            float right = 0f;
            TMP_TextInfo text = label.textInfo;
            for (int i = 0; i < text.characterCount; i++)
            {
                TMP_CharacterInfo glyph = text.characterInfo[i];
                // Only visible glyphs count, so trailing spaces do not push the edge. A label at x
                // 20 whose last glyph ends at 130 gives an edge of 150; the value then starts at
                // ceil(166) = 166 and gets the parent width minus 166.
                if (glyph.isVisible)
                    right = Mathf.Max(right, glyph.topRight.x);
            }
            return label.rectTransform.anchoredPosition.x + right;
        }

        static void PlaceValue(TMP_Text value, float labelEdge)
        {
            RectTransform rect = value.rectTransform;
            float left = Mathf.Ceil(labelEdge + 16f);
            float width = ((RectTransform)rect.parent).rect.width - left;
            value.horizontalAlignment = HorizontalAlignmentOptions.Left;
            rect.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, left, width);
        }
    }

    /// <summary>
    /// Scales the report panel by the smaller of its width and height fits, clamped to at most 1,
    /// so it only ever shrinks. For a 1920×1080 page with the panel at (60, −80) and 1000×1100 in
    /// size: width fit (1920−120)/1000 = 1.8, height fit (1080−80−104)/1100 ≈ 0.81, so the scale is
    /// 0.81.
    /// </summary>
    private void FitReport()
    {
        var parent = (RectTransform)resultsPage.transform;
        float height = parent.rect.height + reportPanel.anchoredPosition.y - 104f;
        float scale = Mathf.Clamp01(Mathf.Min(
            (parent.rect.width - reportPanel.anchoredPosition.x * 2f) / reportPanel.rect.width,
            height / reportPanel.rect.height));
        reportPanel.localScale = Vector3.one * scale;
    }

    /// <summary>
    /// Each stage waits on _presentation.isAlive. All tweens use unscaled time, so the reveal still
    /// runs when the game's timeScale is 0.
    /// </summary>
    private IEnumerator Reveal()
    {
        PlaySound(openSound);
        _presentation = Sequence.Create(useUnscaledTime: true)
            .Group(Tween.Alpha(resultsPage, 1f, revealDuration, Ease.OutSine));

        if (heading != null)
        {
            _presentation = _presentation.Group(Tween.Alpha(heading, 1f, revealDuration, Ease.OutSine));
            _presentation.Group(Tween.Scale(heading.transform, _headingScale, revealDuration, Ease.OutCubic));
        }

        if (titleUnderline != null)
            _presentation.Group(Tween.Scale(titleUnderline, _underlineScale, revealDuration, Ease.OutCubic));

        while (_presentation.isAlive) yield return null;

        // Runs over whichever is shorter, the slots or the report rows; slots with missing widgets
        // are skipped.
        for (int i = 0; i < rows.Length && i < _report.Rows.Length; i++)
        {
            StatisticRow row = rows[i];
            if (row == null || row.group == null || row.value == null) continue;
            EndingRunReport.Row metric = _report.Rows[i];
            float total = metric.Value;
            float displayed = 0f;
            // A zero total gets a short 0.18 s count because the number never changes.
            float displayDuration = total == 0f ? 0.18f : Mathf.Max(.01f, countDuration);
            _presentation = Sequence.Create(useUnscaledTime: true)
                .Group(Tween.Alpha(row.group, 1f, 0.18f, Ease.OutSine))
                .Group(Tween.UIAnchoredPosition((RectTransform)row.group.transform, row.position,
                    0.25f, Ease.OutCubic))
                .Group(Tween.Custom(0f, total, displayDuration, value =>
                {
                    // Signed values round to one decimal, others to whole numbers. Text and ticks
                    // update only when the rounded value changes: a signed tween value of 3.46
                    // shows as "+3.5".
                    float shown = metric.Signed ? Mathf.Round(value * 10f) / 10f : Mathf.Round(value);
                    if (displayed == shown)
                        return;
                    displayed = shown;
                    row.displayedValue = shown;
                    row.value.text = FormatValue(shown, metric.Signed);
                    if (Time.unscaledTime >= _nextTick)
                    {
                        _nextTick = Time.unscaledTime + Mathf.Max(0.05f, tickInterval);
                        PlaySound(tickSound);
                    }
                }, Ease.OutCubic));

            while (_presentation.isAlive) yield return null;
            // Writes the exact total so the final text does not depend on the last rounded
            // callback value.
            row.displayedValue = total;
            row.value.text = FormatValue(total, metric.Signed);
            PlaySound(settleSound);
            _presentation = Sequence.Create(useUnscaledTime: true)
                .Group(Tween.PunchScale(row.value.transform, row.scale * numberPunch, 0.22f, 2f));
            if (row.flash != null)
            {
                SetFlash(row, row.flashColor.a);
                _presentation.Group(Tween.Alpha(row.flash, 0f, 0.28f, Ease.OutSine));
            }
            while (_presentation.isAlive) yield return null;
            // Restores the exact rest scale after the punch.
            row.value.transform.localScale = row.scale;
            if (rowInterval > 0f) yield return new WaitForSecondsRealtime(rowInterval);
        }

        _presentation = Sequence.Create(useUnscaledTime: true).Group(Tween.Alpha(details, 1f, 0.2f, Ease.OutSine));
        if (buttons != null)
            _presentation.Group(Tween.Alpha(buttons, 1f, 0.2f, Ease.OutSine));
        while (_presentation.isAlive) yield return null;

        // Waits for a held submit to be released, so a confirm press from before the reveal cannot
        // activate the main menu button that is about to be selected.
        InputAction submit = uiInputModule.submit != null ? uiInputModule.submit.action : null;
        while (submit != null && submit.IsPressed())
            yield return null;

        // Only here do the page and buttons become usable and _busy clear.
        resultsPage.interactable = true;
        if (buttons != null) buttons.interactable = true;
        _busy = false;
        _reveal = null;
        Select(mainMenuButton != null ? mainMenuButton.gameObject : null);
    }

    public void OpenCredits()
    {
        if (creditsPage != null && !_creditsOpen)
            RunButtonAction(() => SwitchPage(true), clickSound);
    }

    /// <summary>
    /// Signed values get an explicit sign, group separators and at most one decimal, with zero
    /// shown as "0"; unsigned values use grouped whole numbers. Numbers are formatted with the
    /// selected locale, or the invariant culture if none is set, so signed 1234.5 gives "+1,234.5"
    /// in the invariant culture. Narrow and regular no-break spaces become ordinary spaces.
    /// </summary>
    private static string FormatValue(float value, bool signed)
    {
        string format = signed ? "+#,0.#;-#,0.#;0" : "N0";
        IFormatProvider provider =
            LocalizationSettings.SelectedLocale?.Formatter ?? CultureInfo.InvariantCulture;
        return value.ToString(format, provider).Replace('\u202F', ' ').Replace('\u00A0', ' ');
    }

    /// <summary>
    /// Rebuilds every localized string from stored state, so it can run again on any language
    /// change.
    /// </summary>
    private void RefreshLocalizedText()
    {
        if (!_shown) return;
        if (endingTitle != null)
            endingTitle.text = LocalizedEnding.Title(_endingId, _fallbackTitle);
        // A Month above 1 shows a range from month 1 to the report month (Month 3 gives "Month 1 –
        // Month 3"). Exactly 1 shows month 1 alone, and 0 or less shows the vacation-over text.
        period.text = _report.Month > 1
            ? $"{LocalizedGameDate.Month(1, false)} – {LocalizedGameDate.Month(_report.Month, false)}"
            : _report.Month == 1
                ? LocalizedGameDate.Month(1, false)
                : GameLocalization.Text("ending.vacation_over");
        newTrophyLabel.text = GameLocalization.Text("ending.report.trophy_new");
        collectionLabel.text = GameLocalization.Text(
            "ending.report.collection", _unlockedCount, _totalTrophies);
        // The favourite and fact lines are only rewritten when Show left them active.
        if (favoriteValue.gameObject.activeSelf)
        {
            favoriteLabel.text = GameLocalization.Text("ending.report.favorite");
            favoriteValue.text = GameLocalization.Text(_report.FavoriteFoodKey);
        }
        if (fact.gameObject.activeSelf)
            fact.text = GameLocalization.Text(_report.FactKey);
        for (int i = 0; i < rows.Length && i < _report.Rows.Length; i++)
        {
            EndingRunReport.Row row = _report.Rows[i];
            rows[i].label.text = GameLocalization.Text(row.LabelKey);
            // Uses displayedValue so a count still in progress keeps its number in the new
            // locale's format.
            rows[i].value.text = FormatValue(rows[i].displayedValue, row.Signed);
        }
        // Label text changed, so the value column must be measured again.
        MarkColumnsDirty();
    }

    public void CloseCredits()
    {
        if (_creditsOpen)
            RunButtonAction(() => SwitchPage(false), backSound);
    }

    /// <summary>
    /// Fades the old page out, hides it, shows the new page transparent and fades it in. Only then
    /// does it enable interaction, clear the _busy flag set by RunButtonAction, and select the back
    /// button on credits or the credits button on results. Both fades share _pageFade so OnDisable
    /// can stop either.
    /// </summary>
    private void SwitchPage(bool credits)
    {
        _creditsOpen = credits;
        CanvasGroup oldPage = credits ? resultsPage : creditsPage;
        CanvasGroup newPage = credits ? creditsPage : resultsPage;
        Select(null);
        oldPage.interactable = false;
        _pageFade = Tween.Alpha(oldPage, 0f, pageDuration, Ease.InSine, useUnscaledTime: true).OnComplete(() =>
        {
            HidePage(oldPage);
            ShowPage(newPage, 0f);
            _pageFade = Tween.Alpha(newPage, 1f, pageDuration, Ease.OutSine, useUnscaledTime: true).OnComplete(() =>
            {
                newPage.interactable = true;
                _busy = false;
                Button first = credits ? creditsBackButton : creditsButton;
                Select(first != null ? first.gameObject : null);
            });
        });
    }

    /// <summary>
    /// Back input closes the save dialog when it is open, otherwise tries to close credits;
    /// CloseCredits ignores it when credits are not open.
    /// </summary>
    private void OnBack(InputAction.CallbackContext _)
    {
        if (saveDialog != null && saveDialog.IsOpen)
            saveDialog.Cancel();
        else
            CloseCredits();
    }

    /// <summary>
    /// The restart button is enabled only when a save exists, and each button's CanvasGroup dims to
    /// 0.35 when it cannot be used. Every button's navigation is reset to explicit and empty.
    /// Active, interactable buttons are then chained left and right in the order restart, main
    /// menu, credits. With no save, only main menu and credits link to each other.
    /// </summary>
    private void RefreshSaveButtons()
    {
        if (restartDayButton != null) restartDayButton.interactable = MorningSave.HasSave;
        SavedDayButtonDate.Attach(restartDayButton, false);
        Button previous = null;
        foreach (Button button in new[] { restartDayButton, mainMenuButton, creditsButton })
        {
            if (button == null) continue;
            if (button.TryGetComponent(out CanvasGroup group))
                group.alpha = button.interactable ? 1f : 0.35f;
            var navigation = new Navigation { mode = Navigation.Mode.Explicit };
            button.navigation = navigation;
            if (!button.gameObject.activeSelf || !button.interactable) continue;
            navigation.selectOnLeft = previous;
            button.navigation = navigation;
            if (previous != null)
            {
                // Navigation is a struct, so the copy is changed and assigned back.
                var left = previous.navigation;
                left.selectOnRight = button;
                previous.navigation = left;
            }
            previous = button;
        }
    }

    /// <summary>
    /// Does nothing without a save; otherwise asks for confirmation with the current day label, and
    /// confirming leads to LeaveForSavedMorning.
    /// </summary>
    public void RestartDay()
    {
        if (!MorningSave.HasSave) return;
        RunButtonAction(() => ShowSaveDialog(
            GameLocalization.Text("ending.restart.title"),
            GameLocalization.Text("ending.restart.message", MorningSave.CurrentDayLabel),
            GameLocalization.Text("ending.restart.action"),
            LeaveForSavedMorning), clickSound);
    }

    /// <summary>
    /// Without a dialog it logs and undoes the busy state set by RunButtonAction. Otherwise it
    /// remembers the current selection and blocks the page. In the callback passed last, it
    /// restores interaction, refreshes the buttons and reselects the previous object, or the main
    /// menu button.
    /// </summary>
    private void ShowSaveDialog(string title, string message, string action, Action confirm)
    {
        if (saveDialog == null)
        {
            Debug.LogError("EndingResultsUI: assign the save confirmation dialog.", this);
            _busy = false;
            resultsPage.interactable = true;
            return;
        }

        GameObject previous = EventSystem.current != null
            ? EventSystem.current.currentSelectedGameObject
            : null;
        _busy = true;
        resultsPage.interactable = false;
        saveDialog.Show(title, message, action, confirm, () =>
        {
            _busy = false;
            resultsPage.interactable = true;
            RefreshSaveButtons();
            Select(previous != null && previous.activeInHierarchy
                ? previous
                : mainMenuButton.gameObject);
        });
    }

    /// <summary>
    /// Fades the exit image to opaque over exitFadeDuration, then loads the saved day; without an
    /// exit image it loads at once. If RestartSavedDay returns false, it logs
    /// MorningSave.LastError, clears _returning, hides the fade and shows an error dialog with an
    /// empty action and no confirm callback.
    /// </summary>
    private void LeaveForSavedMorning()
    {
        if (PauseController.Instance == null)
        {
            Debug.LogError("EndingResultsUI: a PauseController is required to load a saved day.", this);
            return;
        }

        _busy = _returning = true;
        resultsPage.interactable = false;
        Select(null);
        void LoadSavedDay()
        {
            if (PauseController.Instance.RestartSavedDay(false))
                return;
            Debug.LogError(MorningSave.LastError, this);
            _returning = false;
            if (exitFade != null)
                exitFade.gameObject.SetActive(false);
            ShowSaveDialog(
                GameLocalization.Text("ending.load_error.title"),
                GameLocalization.Text("ending.load_error.message"),
                "",
                null);
        }
        if (exitFade == null)
        {
            LoadSavedDay();
            return;
        }

        exitFade.gameObject.SetActive(true);
        exitFade.transform.SetAsLastSibling();
        // The fade starts transparent, on top, and catches raycasts so clicks during the fade
        // cannot reach the buttons below.
        Color fade = exitFade.color;
        fade.a = 0f;
        exitFade.color = fade;
        exitFade.raycastTarget = true;
        _exitFade = Tween.Alpha(exitFade, 1f, exitFadeDuration, Ease.InOutSine, useUnscaledTime: true)
            .OnComplete(LoadSavedDay);
    }

    /// <summary>
    /// Before fading, it releases the back actions and disables the UI input module, so no further
    /// navigation happens during the exit. Setting _returning blocks other button actions.
    /// </summary>
    public void MainMenu()
    {
        if (PauseController.Instance == null)
        {
            Debug.LogError("EndingResultsUI: a PauseController is required to return to the menu.", this);
            return;
        }

        RunButtonAction(() =>
        {
            _returning = true;
            Select(null);
            ReleaseInput();
            if (uiInputModule != null)
                uiInputModule.enabled = false;
            if (exitFade == null)
            {
                PauseController.Instance.GoToMainMenu();
                return;
            }

            exitFade.gameObject.SetActive(true);
            exitFade.transform.SetAsLastSibling();
            Color fade = exitFade.color;
            fade.a = 0f;
            exitFade.color = fade;
            exitFade.raycastTarget = true;
            _exitFade = Tween.Alpha(exitFade, 1f, exitFadeDuration, Ease.InOutSine, useUnscaledTime: true)
                .OnComplete(() => PauseController.Instance.GoToMainMenu());
        }, clickSound);
    }

    /// <summary>
    /// Gated by _shown, _busy and _returning. It sets _busy, plays the sound and makes both pages
    /// non-interactive. It then runs the action after the press animation duration that
    /// MenuButtonDecoration reports, or at once if that is zero. The delay tween is kept in _press
    /// so OnDisable can cancel it.
    /// </summary>
    private void RunButtonAction(Action action, string sound)
    {
        if (!_shown || _busy || _returning) return;
        _busy = true;
        PlaySound(sound);
        float duration = MenuButtonDecoration.PlaySelectedPress();
        resultsPage.interactable = false;
        if (creditsPage != null) creditsPage.interactable = false;
        if (duration > 0f) _press = Tween.Delay(this, duration, action, useUnscaledTime: true);
        else action();
    }

    /// <summary>
    /// The page blocks raycasts but stays non-interactable; callers enable interaction once the
    /// fade-in ends.
    /// </summary>
    private static void ShowPage(CanvasGroup page, float alpha)
    {
        page.gameObject.SetActive(true);
        page.alpha = alpha;
        page.interactable = false;
        page.blocksRaycasts = true;
    }

    private static void HidePage(CanvasGroup page)
    {
        if (page == null) return;
        page.alpha = 0f;
        page.interactable = page.blocksRaycasts = false;
        page.gameObject.SetActive(false);
    }

    private static void SetFlash(StatisticRow row, float alpha)
    {
        if (row.flash == null) return;
        Color color = row.flashColor;
        color.a = alpha;
        row.flash.color = color;
    }

    private void SetDarkFadeAlpha(float alpha)
    {
        if (darkFade == null) return;
        Color color = darkFade.color;
        color.a = Mathf.Clamp01(alpha);
        darkFade.color = color;
    }

    /// <summary>
    /// Passing null clears the selection; nothing happens when there is no current EventSystem.
    /// </summary>
    private static void Select(GameObject target)
    {
        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(target);
    }

    private void PlaySound(string id)
    {
        if (feedbackAudio != null && feedbackAudio.isActiveAndEnabled && !string.IsNullOrEmpty(id))
            feedbackAudio.PlayCharacterSound(id);
    }

    /// <summary>
    /// Select and start the loop for this ending. Non-job results use the clip already assigned
    /// on the source; the three work endings use their dedicated clip. The depression ending
    /// plays no music.
    /// </summary>
    public void PlayEndingMusic(string endingId)
    {
        if (!Application.isPlaying || !isActiveAndEnabled || endingMusic == null)
            return;

        if (endingId == "depression")
        {
            StopEndingMusic();
            return;
        }

        // Every work ending uses the same music.
        AudioClip clip = endingId == "work" || endingId == "work_medium" || endingId == "work_good"
            ? workEndingMusic
            : _defaultEndingMusic;
        if (clip == null)
        {
            StopEndingMusic();
            return;
        }

        // The clip is swapped only when it changes, so calling again with the same ending does not
        // restart the track.
        if (endingMusic.clip != clip)
        {
            endingMusic.Stop();
            endingMusic.clip = clip;
        }

        // Do not try to start a stopped inactive source.
        if (!endingMusic.isActiveAndEnabled || endingMusic.clip == null)
            return;

        endingMusic.loop = true;
        endingMusic.ignoreListenerPause = true;
        // Play is called only when the source is stopped, so repeat calls leave playback running.
        if (!endingMusic.isPlaying)
            endingMusic.Play();
    }

    /// <summary>
    /// Stop the ending music source.
    /// </summary>
    public void StopEndingMusic()
    {
        if (endingMusic != null)
            endingMusic.Stop();
    }

    /// <summary>
    /// Unsubscribes OnBack from both actions and disposes the clone; the fields are nulled so a
    /// second call does nothing.
    /// </summary>
    private void ReleaseInput()
    {
        if (_cancel != null) _cancel.performed -= OnBack;
        _cancel = null;
        if (_close == null) return;
        _close.performed -= OnBack;
        _close.Disable();
        _close.Dispose();
        _close = null;
    }

    /// <summary>
    /// Tears everything down: music stopped, dialog hidden, coroutine and every live tween stopped,
    /// input released and pages hidden. _busy is left true so any late button action is ignored
    /// until the next Show.
    /// </summary>
    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshLocalizedText;

        StopEndingMusic();

        if (saveDialog != null)
            saveDialog.HideImmediately();

        if (_reveal != null) StopCoroutine(_reveal);
        _reveal = null;
        if (_presentation.isAlive) _presentation.Stop();
        if (_pageFade.isAlive) _pageFade.Stop();
        if (_press.isAlive) _press.Stop();
        if (_exitFade.isAlive) _exitFade.Stop();
        ReleaseInput();
        // During a scene exit the module's state is left as the exit path set it.
        if (_shown && !_returning && uiInputModule != null)
            uiInputModule.enabled = false;
        if (_shown && feedbackAudio != null)
            feedbackAudio.StopAllSounds();
        HidePage(resultsPage);
        HidePage(creditsPage);
        SetDarkFadeAlpha(0f);
        if (exitFade != null) exitFade.gameObject.SetActive(false);
        _shown = false;
        _busy = true;
    }

    /// <summary>
    /// Removes the callbacks and click listeners that Awake registered.
    /// </summary>
    private void OnDestroy()
    {
        if (rows != null)
            foreach (StatisticRow row in rows)
            {
                if (row?.label != null)
                    row.label.UnregisterDirtyVerticesCallback(MarkColumnsDirty);
            }
        if (favoriteLabel != null)
            favoriteLabel.UnregisterDirtyVerticesCallback(MarkColumnsDirty);
        if (mainMenuButton != null) mainMenuButton.onClick.RemoveListener(MainMenu);
        if (creditsButton != null) creditsButton.onClick.RemoveListener(OpenCredits);
        if (creditsBackButton != null) creditsBackButton.onClick.RemoveListener(CloseCredits);
        if (restartDayButton != null) restartDayButton.onClick.RemoveListener(RestartDay);
    }
}
