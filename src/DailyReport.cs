/*
 * Shows the end-of-day report, animates its scores and applies the day's verdict to happiness
 * capacity. ShowReport computes every number up front: the happy-points modifier, the vacation
 * bonus, a score per category from today's actions and tag rules, the verdict, the next capacity
 * and the job odds. It then slides the panel in and starts RevealReport, which moves each nonzero
 * contribution into the running total in a fixed order before showing the job odds, the verdict
 * and the capacity change. Presses of the shared mini-game Use1 action go to OnUse, which first
 * skips to the final state through FinishPresentation and, once the report is complete, closes it
 * through CloseReport. CloseReport invokes the caller's callback. The animated total (_shownScore)
 * is kept apart from the precomputed one (_finalScore), and OnDisable restores the original
 * capacity if the report is cut short.
 */
using System.Collections.Generic;

using PrimeTween;

using TMPro;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Runs the end of day daily report presentation and rewards.
/// </summary>
public class DailyReport : MonoBehaviour {
  [SerializeField] private RectTransform reportPanel;
  [SerializeField] private GameObject categoryPrefab;
  [SerializeField] private Transform categoryContainer;
  [SerializeField] private TextMeshProUGUI totalScore;
  [SerializeField] private HappyPointsManager happyPointsManager;
  [SerializeField] private TextMeshProUGUI monthCount;
  [SerializeField] private TextMeshProUGUI jobChance;
  [SerializeField] private List<DailyReportCategoryDatabase> categoryList;

  [SerializeField] private Image dayResultIcon;
  [SerializeField] private TextMeshProUGUI dayResultText;
  [SerializeField] private Sprite badResultSprite;
  [SerializeField] private Sprite neutralResultSprite;
  [SerializeField] private Sprite goodResultSprite;
  [SerializeField] private Color badColor;
  [SerializeField] private Color neutralColor;
  [SerializeField] private Color goodColor;
  [SerializeField] private TextMeshProUGUI happyModifierText;
  [SerializeField, Min(0f)] private float categoryRevealDelay = 0.1f;
  [Header("Report Animation")]
  [SerializeField, Min(0.01f)] private float scoreCountDuration = 0.2f;
  [SerializeField, Min(0f)] private float happyPointInterval = 0.12f;
  [SerializeField, Min(0f)] private float beforeHappyDelay = 0.2f;
  [SerializeField, Min(0f)] private float beforeResultDelay = 0.3f;
  [SerializeField, Min(0.01f)] private float transferDuration = 0.2f;
  [SerializeField, Min(0f)] private float resultHoldDuration = 0.6f;
  [Header("Paper Feedback")]
  [SerializeField] private RectTransform feedbackPaper;
  [SerializeField] private DailyReportVFX feedback;
  [SerializeField] private CharacterAudio reportAudio;
  [SerializeField, Min(0f)] private float paperShake = 3f;
  [Header("Vacation Bonus (report score, not happiness points)")]
  [SerializeField, Min(0f)] private float firstDayBonus = 6f;
  [SerializeField, Min(0f)] private float secondDayBonus = 3f;
  [Header("Job Chance Animation")]
  [SerializeField, Min(0f)] private float beforeJobChanceDelay = 0.15f;
  [SerializeField, Min(0f)] private float jobChanceAnticipation = 0.1f;
  [SerializeField, Min(0.01f)] private float jobChanceCountDuration = 0.6f;

  /// <summary>
  /// Slides the panel in and out; it is stopped by StopAnimations, so skipping during the slide-in
  /// also stops the callback that would start the reveal coroutine.
  /// </summary>
  private Sequence _panelSequence;
  /// <summary>
  /// Reused for whichever step is running (category count, job odds, verdict pop), so only the
  /// latest one is tracked and stopped.
  /// </summary>
  private Sequence _presentationSequence;
  private Sequence _scoreSequence;
  private Tween _paperShakeTween;
  private Tween _paperRotationTween;
  private Coroutine _reportRoutine;
  /// <summary>
  /// Index-aligned with _scores: entry i of each list belongs to categoryList entry i, and
  /// FinishPresentation relies on this pairing.
  /// </summary>
  private readonly List<DailyCategory> _categories = new();
  private readonly List<float> _scores = new();
  private System.Action _onComplete;
  private Vector2 _panelHomePosition;
  private Vector3 _paperPosition;
  private Vector3 _totalScale;
  private Vector3 _resultIconScale;
  private Vector3 _resultTextScale;
  private Vector3 _jobScale;
  private Vector3 _happyModifierScale;
  private Quaternion _paperRotation;
  private Color _resultIconColor;
  private Color _resultTextColor;
  private bool _cached;
  private bool _isReportOpen;
  private bool _canClose;
  private bool _closing;
  private float _inputReadyAt;
  /// <summary>
  /// Running total as the reveal adds each contribution; it reaches _finalScore only after the last
  /// nonzero contribution, or at once when the presentation is skipped.
  /// </summary>
  private float _shownScore;
  private float _finalScore;
  private float _vacationBonus;
  private float _happyModifier;
  private int _reportHappyPoints;
  private int _baseLimit;
  private int _nextLimit;
  private int _reportJobChanceOutOf;
  private int _reportMonth;
  private int _shownJobChanceOutOf;
  /// <summary>
  /// Kept across reports so the next report counts from the odds shown last time; -1 means none
  /// shown yet, and RevealJobChance then starts from 15000.
  /// </summary>
  private int _lastShownJobChanceOutOf = -1;

  /// <summary>
  /// The report score + happiness points bonus (capacity change).
  /// Positive adds max happy points,
  /// negative removes max happy points.
  /// </summary>
  public int HappyLimitChange { get; private set; }
  /// <summary>
  /// The total report score before the final daily limit delta.
  /// </summary>
  public float TotalScore => _finalScore;

  public void ShowReport(System.Action onComplete) {
    // Ignore a second request while this instance is already active.
    if (_isReportOpen) { return; }

    // Play report.
    gameObject.SetActive(true);
    // Has to run before the panel is moved off-screen below, because the first call records the
    // current anchored position as the home position.
    CachePresentation();
    _isReportOpen = true;
    _canClose = _closing = false;
    _onComplete = onComplete;
    _shownScore = 0f;
    // A short grace period so that a press arriving right as the report opens does not skip it at
    // once.
    _inputReadyAt = Time.unscaledTime + 0.25f;
    reportPanel.gameObject.SetActive(true);
    // Starts 1000 units below home, and the panel sequence slides it up.
    reportPanel.anchoredPosition =
      _panelHomePosition + Vector2.down * 1000f;

    _reportMonth = TimeManager.Instance.currentMonth;
    monthCount.text = GameLocalization.Text("report.month", _reportMonth);
    totalScore.text = "0";
    totalScore.color = neutralColor;
    totalScore.transform.localScale = _totalScale;
    dayResultIcon.transform.localScale = Vector3.zero;
    dayResultIcon.color = _resultIconColor;
    dayResultText.text = string.Empty;
    dayResultText.transform.localScale = _resultTextScale;
    dayResultText.color = _resultTextColor;
    jobChance.text = string.Empty;
    jobChance.transform.localScale = _jobScale;
    if (happyModifierText != null) {
      happyModifierText.text = string.Empty;
      happyModifierText.transform.localScale = _happyModifierScale;
    }

    // Calculate visual values.
    SceneVariables variables = SceneVariables.Instance;
    _reportHappyPoints = variables.happyPoints;
    _baseLimit = variables.maxHappyPoints;
    _happyModifier = CalculateHappyPointsModifier();
    _vacationBonus = VacationBonusForDay(
      TimeManager.Instance.currentMonth, firstDayBonus, secondDayBonus);
    // Computed before the reveal starts so that both the animation and FinishPresentation use the
    // same numbers.
    happyPointsManager.PrepareForReport(_baseLimit);
    BuildCategoryList();
    // For example, 6 happy points (+1), no vacation bonus and category scores 0.5 and -1 give 0.5,
    // which EvaluateDay rates neutral (0), so _nextLimit stays at _baseLimit.
    _finalScore = _happyModifier + _vacationBonus;
    foreach (float score in _scores) { _finalScore += score; }
    HappyLimitChange = EvaluateDay(_finalScore);
    // The new capacity is clamped to [0, cap]; a negative cap counts as 0, so the limit can never
    // become negative.
    _nextLimit = Mathf.Clamp(
      _baseLimit + HappyLimitChange, 0,
      Mathf.Max(0, variables.happyPointsCap));
    // Reuse the driver's calculator; don't duplicate the formula.
    _reportJobChanceOutOf = GameManager.Instance != null
      ? GameManager.Instance.EstimateReportJobOdds(
        _reportMonth, _nextLimit)
      : 15000;
    if (feedback != null) {
      feedback.Initialize(
        feedbackPaper != null ? feedbackPaper : reportPanel, totalScore);
      feedback.StopFeedback();
    }

    // Forces the layout of the newly created category rows to update now, so rect positions read
    // by the feedback effects are current.
    Canvas.ForceUpdateCanvases();
    InputManager.StartMiniGame();
    InputSystem_Actions.MiniGamesActions controls =
      InputManager.Controls.MiniGames;
    // Removing the handler before adding it keeps it from being registered twice if it is still
    // attached.
    controls.Use1.performed -= OnUse;
    controls.Use1.performed += OnUse;
    PlaySound("ReportOpen");

    _panelSequence = Sequence.Create()
      .Chain(Tween.UIAnchoredPosition(
        reportPanel, _panelHomePosition, 0.45f, Ease.OutCubic))
      .ChainCallback(this, report => {
        // The reveal starts only after the slide-in finishes; passing this as the target hands the
        // component to the callback as report.
        report._reportRoutine = report.StartCoroutine(report.RevealReport());
      });
  }

  /// <summary>
  /// Returns the report score awarded for the current weekday holiday.
  /// Months and days use one-based numbering.
  /// </summary>
  public static float VacationBonusForDay(
    int day, float first, float second) {
    // Only the values 1 and 2 earn a bonus, and negative inputs are clamped to 0. For example,
    // VacationBonusForDay(1, 6, 3) returns 6 and VacationBonusForDay(5, 6, 3) returns 0.
    const int firstOfWeekend = 1;
    const int secondOfWeekend = 2;
    return day switch {
      secondOfWeekend => Mathf.Max(0f, second),
      firstOfWeekend => Mathf.Max(0f, first),
      _ => 0f
    };
  }

  /// <summary>
  /// Returns -1 for a bad day, 0 for a neutral day,
  /// and 1 for a good day.
  /// </summary>
  public static int EvaluateDay(float score) {
    // Both thresholds are inclusive: -1 and 1 already count as bad and good, while -0.99 and 0.99
    // are neutral.
    if (score <= -1f) { return -1; }
    return score >= 1f ? 1 : 0;
  }

  /// <summary>
  /// Rewards or penalizes happiness points: -2 below 2, 0 from 2 to 4,
  /// +0.5 at 5, +1 at 6 or more.
  /// </summary>
  private float CalculateHappyPointsModifier() {
    // The checks run from the extremes inward, so only 2, 3 and 4 fall through to 0.
    if (_reportHappyPoints < 2) { return -2f; }
    if (_reportHappyPoints >= 6) { return 1f; }
    if (_reportHappyPoints == 5) { return 0.5f; }
    return 0f;
  }

  private void BuildCategoryList() {
    foreach (Transform child in categoryContainer) {
      // Destroy takes effect only at the end of the frame, so the old rows are hidden first to
      // keep them from showing next to the new ones.
      child.gameObject.SetActive(false);
      Destroy(child.gameObject);
    }
    _categories.Clear();
    _scores.Clear();

    foreach (DailyReportCategoryDatabase database in categoryList) {
      GameObject instance = Instantiate(categoryPrefab, categoryContainer);
      DailyCategory category = instance.GetComponent<DailyCategory>();
      category.SetBase(database.Icon, database.Category);
      _categories.Add(category);
      // Every database gets one row, even when its score is 0; the reveal then skips the transfer
      // for that row.
      _scores.Add(CalculateCategoryScore(database));
    }
  }

  private float CalculateCategoryScore(DailyReportCategoryDatabase database) {
    float total = 0f;
    // Prevents a secondary tag rule from reading the same action twice.
    HashSet<ReportTag> appliedTags = new();

    foreach (ReportAction action in database.Actions) {
      // Actions count once each, by their own score, when done today; their tags are gathered for
      // the rule pass below.
      if (SceneVariables.Instance.DidTodayAction(action.id)) {
        total += action.score;
        foreach (ReportTag tag in action.tags) { appliedTags.Add(tag); }
      }
    }

    foreach (ReportRule rule in database.Rules) {
      bool hasTag = appliedTags.Contains(rule.tag);
      // Present applies when the tag was collected; any other condition applies when it was not.
      // For example, an action worth 2 tagged x, a Present-x rule of +1 and a non-Present rule on
      // an absent tag y of -1 sum to 2.
      bool shouldApply =
        rule.condition == ReportRuleCondition.Present ? hasTag : !hasTag;
      if (shouldApply) { total += rule.score; }
    }

    return total;
  }

  private System.Collections.IEnumerator RevealReport() {
    // Order of reveal: vacation bonus, happy points, happy modifier, categories, job odds,
    // verdict, then capacity change; each step waits for the one before it.
    if (_vacationBonus > 0f) {
      TMP_Text sticker = feedback != null
        ? feedback.ShowVacation(_vacationBonus)
        : null;
      PlaySound("ReportVacation");
      ShakePaper(0.6f);
      yield return new WaitForSeconds(0.25f);
      yield return AddContribution(sticker, _vacationBonus);
    }

    if (beforeHappyDelay > 0f) {
      yield return new WaitForSeconds(beforeHappyDelay);
    }
    // The callback fires once per revealed point, giving each stamp its sound and shake.
    yield return happyPointsManager.RevealReportPoints(
      _reportHappyPoints, happyPointInterval, _ => {
        PlaySound("ReportStamp");
        ShakePaper(0.2f);
      });
    ShowHappyModifier();
    if (!Mathf.Approximately(_happyModifier, 0f)) {
      PlaySound(_happyModifier > 0f
        ? "ReportPositive" : "ReportNegative");
      if (feedback != null && happyModifierText != null) {
        feedback.PlayRow(happyModifierText.rectTransform, _happyModifier);
      }
      yield return new WaitForSeconds(0.15f);
      yield return AddContribution(happyModifierText, _happyModifier);
    }

    for (int i = 0; i < _categories.Count; i++) {
      float score = _scores[i];
      _presentationSequence =
        _categories[i].AnimateCountChange(score, scoreCountDuration);
      if (!Mathf.Approximately(score, 0f)) {
        PlaySound(score > 0f ? "ReportPositive" : "ReportNegative");
        if (feedback != null) {
          feedback.PlayRow(_categories[i].ScoreRect, score);
        }
        ShakePaper(score > 0f ? 0.18f : 0.3f);
      }
      // Waits for the row's count animation before moving its score into the total.
      while (_presentationSequence.isAlive) { yield return null; }

      yield return AddContribution(_categories[i].ScoreText, score);
      if (categoryRevealDelay > 0f) {
        yield return new WaitForSeconds(categoryRevealDelay);
      }
    }

    yield return RevealJobChance();
    if (beforeResultDelay > 0f) {
      yield return new WaitForSeconds(beforeResultDelay);
    }
    SetResultVisual();
    // The icon and text start enlarged and shrink back to their cached scales with an OutBack
    // ease.
    dayResultIcon.transform.localScale = _resultIconScale * 1.7f;
    dayResultText.transform.localScale = _resultTextScale * 1.15f;
    _presentationSequence = Sequence.Create()
      .Group(Tween.Scale(dayResultIcon.transform, _resultIconScale, 0.23f, Ease.OutBack))
      .Group(Tween.Scale(dayResultText.transform, _resultTextScale, 0.23f, Ease.OutBack))
      .ChainCallback(this, report => {
        report.PlaySound(report.ResultSound());
        // A neutral day gets a lighter shake (0.35) than a good or bad one (1).
        report.ShakePaper(report.HappyLimitChange == 0 ? 0.35f : 1f);
        if (report.feedback != null) {
          report.feedback.PlayResult(
            report.dayResultIcon.rectTransform, report.HappyLimitChange);
        }
      });
    while (_presentationSequence.isAlive) { yield return null; }
    yield return new WaitForSeconds(0.3f);

    // Animates capacity from _baseLimit to the clamped _nextLimit; the callback receives a slot
    // index and whether that slot was restored or broken.
    yield return happyPointsManager.RevealLimitChange(
      _baseLimit, _nextLimit, (index, restored) => {
        PlaySound(restored ? "ReportRestore" : "ReportBreak");
        ShakePaper(restored ? 0.35f : 0.6f);
        if (feedback != null) {
          feedback.PlayCapacity(
            happyPointsManager.GetSlotRect(index), restored);
        }
      });

    if (resultHoldDuration > 0f) {
      yield return new WaitForSeconds(resultHoldDuration);
    }
    // Only now can a press close the report; until then a press skips instead.
    _canClose = true;
    _reportRoutine = null;
  }

  private System.Collections.IEnumerator AddContribution(
    TMP_Text source, float amount) {
    // Zero contributions add nothing and play no sound, so an empty category adds no pause here.
    if (Mathf.Approximately(amount, 0f)) { yield break; }
    if (feedback != null && source != null) {
      // Physical move first: small sticky -> paper total.
      yield return feedback.Transfer(
        source, totalScore, amount, transferDuration);
    }
    float from = _shownScore;
    _shownScore += amount;
    // The total is colored by the verdict of the running sum, so 0.5 shows neutral and 1 shows
    // good, matching the final verdict colors.
    totalScore.color = ScoreColor(_shownScore, true);
    _scoreSequence = Sequence.Create()
      .Group(Tween.Custom(from, _shownScore,
        Mathf.Max(0.01f, scoreCountDuration),
        value => totalScore.text = Format(value), Ease.OutCubic))
      .Group(Tween.PunchScale(totalScore.transform, _totalScale * 0.12f, 0.22f, 2f))
      .ChainCallback(this, report => {
        // Sets the exact text once the count animation finishes.
        report.totalScore.text = Format(report._shownScore);
      });
    PlaySound("ReportTotal");
    if (feedback != null) {
      feedback.PlayImpact(totalScore.rectTransform, amount);
    }
    while (_scoreSequence.isAlive) { yield return null; }
  }

  private System.Collections.IEnumerator RevealJobChance() {
    // On a first report this counts from 15000 to the new odds; later reports count from the last
    // shown value.
    int start = _lastShownJobChanceOutOf > 0
      ? _lastShownJobChanceOutOf
      : 15000;
    // Sets the final value first, so when start equals the target nothing animates and that value
    // stays.
    ShowJobChance(_reportJobChanceOutOf);
    if (start != _reportJobChanceOutOf) {
      ShowJobChance(start);
      if (beforeJobChanceDelay > 0f) {
        yield return new WaitForSeconds(beforeJobChanceDelay);
      }
      if (jobChanceAnticipation > 0f) {
        yield return new WaitForSeconds(jobChanceAnticipation);
      }
      _presentationSequence = Sequence.Create()
        .Chain(Tween.Custom(start, _reportJobChanceOutOf,
          Mathf.Max(0.01f, jobChanceCountDuration),
          value => ShowJobChance(
            Mathf.Max(1, Mathf.RoundToInt(value))), Ease.OutCubic))
        .ChainCallback(this, report => report.PlaySound("ReportJob"))
        .Chain(Tween.PunchScale(
          jobChance.transform, _jobScale * 0.1f, 0.2f, 2f));
      while (_presentationSequence.isAlive) { yield return null; }
    }
    ShowJobChance(_reportJobChanceOutOf);
    _lastShownJobChanceOutOf = _reportJobChanceOutOf;
  }

  private void ShowHappyModifier() {
    if (happyModifierText == null) { return; }
    happyModifierText.text = Format(_happyModifier);
    // Colored by sign alone, not by verdict, so +0.5 shows the good color.
    happyModifierText.color = ScoreColor(_happyModifier);
  }

  private void SetResultVisual() {
    dayResultText.text = ResultText();
    Sprite icon = HappyLimitChange > 0
      ? goodResultSprite
      : HappyLimitChange < 0 ? badResultSprite : neutralResultSprite;
    dayResultIcon.sprite = icon;
    // With a sprite assigned, the cached tint is kept; without one, the color follows the sign of
    // HappyLimitChange.
    dayResultIcon.color = icon != null
      ? _resultIconColor : ScoreColor(HappyLimitChange);
    dayResultIcon.transform.localScale = _resultIconScale;
    dayResultText.transform.localScale = _resultTextScale;
  }

  /// <summary>
  /// Report sound separates the day's three
  /// major reaction categories.
  /// </summary>
  private string ResultSound() {
    if (HappyLimitChange > 0) { return "ReportGood"; }
    return HappyLimitChange < 0 ? "ReportBad" : "ReportNeutral";
  }

  private static string Format(float value) {
    return GameLocalization.FormatScore(value);
  }

  private string ResultText() {
    string key = HappyLimitChange > 0 ? "report.good"
      : HappyLimitChange < 0 ? "report.bad" : "report.neutral";
    return GameLocalization.Text(key);
  }

  private void ShowJobChance(int value) {
    // Stored so RefreshLanguage can re-render the value currently on screen, even mid-count.
    _shownJobChanceOutOf = value;
    jobChance.text = GameLocalization.Text("report.job_odds", value);
  }

  private void OnEnable() { GameLocalization.Changed += RefreshLanguage; }

  /// <summary>
  /// Refresh already revealed visible text without restarting
  /// the report routine.
  /// </summary>
  private void RefreshLanguage() {
    // Fields still empty have not been revealed yet and are left blank, so a language change does
    // not reveal them early.
    if (!_isReportOpen) { return; }
    monthCount.text = GameLocalization.Text("report.month", _reportMonth);
    totalScore.text = Format(_shownScore);
    if (!string.IsNullOrEmpty(jobChance.text)) {
      ShowJobChance(_shownJobChanceOutOf);
    }
    if (!string.IsNullOrEmpty(dayResultText.text)) {
      dayResultText.text = ResultText();
    }
    if (happyModifierText != null
      && !string.IsNullOrEmpty(happyModifierText.text)) {
      ShowHappyModifier();
    }
  }

  /// <summary>
  /// Returns the color band for either the final verdict or the total.
  /// </summary>
  private Color ScoreColor(float score, bool verdict = false) {
    // Verdict mode uses EvaluateDay's thresholds, for example 0.5 gives neutral; otherwise any
    // nonzero sign picks good or bad, so 0.5 gives good.
    if (verdict) {
      int verdictValue = EvaluateDay(score);
      return verdictValue < 0
        ? badColor : verdictValue == 0 ? neutralColor : goodColor;
    }
    return score < 0f ? badColor : score > 0f ? goodColor : neutralColor;
  }

  /// <summary>
  /// Treat any press (accept button or mouse) as an advance or skip signal.
  /// </summary>
  private void OnUse(
    InputAction.CallbackContext context) {
    // Fires on every press of the shared action; only respond while open.
    if (!_isReportOpen || _closing || Time.unscaledTime < _inputReadyAt) {
      return;
    }
    // The first press during the reveal jumps to the final state, and the 0.2 second delay keeps
    // the same burst of input from closing it at once.
    if (!_canClose) {
      FinishPresentation();
      _inputReadyAt = Time.unscaledTime + 0.2f;
      return;
    }

    CloseReport();
  }

  private void FinishPresentation() {
    StopAnimations();
    // Places the panel at home in case the skip happened during the slide-in.
    reportPanel.anchoredPosition = _panelHomePosition;
    // Remove sticky/pop clones; keep the paper totals authoritative.
    if (feedback != null) {
      feedback.StopFeedback();
      // The vacation sticker is shown again after StopFeedback so it stays on the completed
      // report.
      if (_vacationBonus > 0f) { feedback.ShowVacation(_vacationBonus); }
    }
    for (int i = 0; i < _categories.Count; i++) {
      _categories[i].CompleteReveal(_scores[i]);
    }
    // Applies the new capacity immediately, the same end state that RevealLimitChange animates
    // toward.
    happyPointsManager.CompleteReportPoints(
      _reportHappyPoints, _nextLimit);
    ShowHappyModifier();
    _shownScore = _finalScore;
    totalScore.text = Format(_finalScore);
    totalScore.color = ScoreColor(_finalScore, true);
    ShowJobChance(_reportJobChanceOutOf);
    _lastShownJobChanceOutOf = _reportJobChanceOutOf;
    SetResultVisual();
    // Stops any reveal sounds still playing so the verdict sound is heard on its own.
    if (reportAudio != null) { reportAudio.StopAllSounds(); }
    PlaySound(ResultSound());
    _canClose = true;
  }

  private void CloseReport() {
    // _closing and the removed handler make further presses during the slide-out do nothing.
    _closing = true;
    _canClose = false;
    InputSystem_Actions.MiniGamesActions controls =
      InputManager.Controls.MiniGames;
    controls.Use1.performed -= OnUse;
    if (feedback != null) { feedback.ClearTransient(); }
    PlaySound("ReportClose");
    _panelSequence = Sequence.Create()
      .Chain(Tween.UIAnchoredPosition(
        reportPanel,
        _panelHomePosition + Vector2.down * 1000f, 0.35f, Ease.InSine))
      .ChainCallback(this, report => {
        // The callback is cleared and the report marked closed before it is invoked, so the
        // callback can open a new report on this instance.
        var onComplete = report._onComplete;
        report._onComplete = null;
        report._isReportOpen = false;
        if (report.feedback != null) { report.feedback.StopFeedback(); }
        InputManager.StopMiniGame(false);
        report.reportPanel.gameObject.SetActive(false);
        onComplete?.Invoke();
      });
  }

  private void CachePresentation() {
    // Captured once per instance, on the first open; later shows reuse these rest values as the
    // targets for resets.
    if (_cached) { return; }
    _cached = true;
    _panelHomePosition = reportPanel.anchoredPosition;
    _totalScale = totalScore.transform.localScale;
    _resultIconScale = dayResultIcon.transform.localScale;
    _resultTextScale = dayResultText.transform.localScale;
    _resultIconColor = dayResultIcon.color;
    _resultTextColor = dayResultText.color;
    _jobScale = jobChance.transform.localScale;
    _happyModifierScale = happyModifierText != null
      ? happyModifierText.transform.localScale : Vector3.one;
    if (feedbackPaper != null) {
      _paperPosition = feedbackPaper.localPosition;
      _paperRotation = feedbackPaper.localRotation;
    }
  }

  private void ShakePaper(float strength) {
    // Does nothing when there is no paper or it is inactive in the hierarchy.
    if (feedbackPaper == null || !feedbackPaper.gameObject.activeInHierarchy) {
      return;
    }
    // Ending the previous shake first resets the paper to its rest pose, so overlapping shakes do
    // not build up an offset.
    StopPaperShake();
    _paperShakeTween = Tween.ShakeLocalPosition(
      feedbackPaper,
      new Vector3(paperShake, paperShake * 0.4f, 0f) * strength, 0.23f, 22f);
    _paperRotationTween = Tween.PunchLocalRotation(
      feedbackPaper, new Vector3(0f, 0f, strength), 0.23f, 3f);
  }

  private void StopPaperShake() {
    if (_paperShakeTween.isAlive) { _paperShakeTween.Stop(); }
    if (_paperRotationTween.isAlive) { _paperRotationTween.Stop(); }
    // Restoring the pose needs the values recorded by CachePresentation; before the first open
    // there is nothing to restore to.
    if (_cached && feedbackPaper != null) {
      feedbackPaper.localPosition = _paperPosition;
      feedbackPaper.localRotation = _paperRotation;
    }
  }

  /// <summary>
  /// One-shot report SFX. No per-frame: callers
  /// invoke once per count/reveal event.
  /// </summary>
  private void PlaySound(string id) {
    if (reportAudio != null && reportAudio.isActiveAndEnabled) {
      reportAudio.PlayCharacterSound(id);
    }
  }

  private void StopAnimations() {
    // Stopping the coroutine also stops any tween sequence it started, through the checks below.
    if (_reportRoutine != null) { StopCoroutine(_reportRoutine); }
    _reportRoutine = null;
    if (_panelSequence.isAlive) { _panelSequence.Stop(); }
    if (_presentationSequence.isAlive) { _presentationSequence.Stop(); }
    if (_scoreSequence.isAlive) { _scoreSequence.Stop(); }
    foreach (DailyCategory category in _categories) {
      if (category != null) { category.StopAnimation(); }
    }
    StopPaperShake();
    if (!_cached) { return; }
    // Punch tweens stopped midway can leave the scale enlarged, so the cached scales are restored.
    totalScore.transform.localScale = _totalScale;
    jobChance.transform.localScale = _jobScale;
  }

  /// <summary>
  /// Restore the happiness capacity if the report is interrupted,
  /// and remove the input callback when this report is disabled.
  /// </summary>
  private void OnDisable() {
    GameLocalization.Changed -= RefreshLanguage;
    // Cleanup below runs only when a report was open; the language handler is removed either way.
    if (!_isReportOpen) { return; }
    InputSystem_Actions.MiniGamesActions controls =
      InputManager.Controls.MiniGames;
    controls.Use1.performed -= OnUse;
    StopAnimations();
    // An interrupted report restores the original capacity rather than applying the day's change.
    happyPointsManager.CompleteReportPoints(
      _reportHappyPoints, _baseLimit);
    if (feedback != null) { feedback.StopFeedback(); }
    if (reportAudio != null) { reportAudio.StopAllSounds(); }
    _isReportOpen = _canClose = _closing = false;
    // The completion callback is dropped without being called when the report is disabled before
    // it closes.
    _onComplete = null;
    InputManager.StopMiniGame(false);
    reportPanel.gameObject.SetActive(false);
  }
}
