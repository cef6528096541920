/*
 * Drives the on-screen feedback for a workout minigame from values an owning controller pushes in:
 * a progress fill, a pointer and target zone, round marks, a timer with penalty flashes, a
 * countdown and a star-rated result screen. Each visual's authored rest state (scales, colours,
 * positions) is captured once by CachePresentation, and every animation restarts from or snaps
 * back to those values. Initialize resets everything for a new run. SetPhase, SetProgress,
 * SetPointer, SetZoneInside, Tap, SetRoundComplete, UpdateTime and ShowPenalty then update the
 * screen during play. ShowResult ends the run and calls back once the stars have been revealed.
 */
using System.Collections;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

/// <summary>
/// Presentation for the workout minigame. It receives normalized state from the owning
/// minigame and performs no input or round decisions.
/// </summary>
public class WorkoutMiniGameUI : MonoBehaviour
{
    [Header("Exercise")]
    [SerializeField] private Image fill;
    [SerializeField] private Image zone;
    [SerializeField] private RectTransform pointer;
    [SerializeField] private Image[] roundMarks = System.Array.Empty<Image>();
    [SerializeField] private TMP_Text phaseLabel;
    [SerializeField] private TMP_Text timerLabel;

    [Header("Countdown")]
    [SerializeField] private Image countdownImage;
    [SerializeField] private Sprite[] countdownSprites = System.Array.Empty<Sprite>();

    [Header("Result")]
    [SerializeField] private RectTransform winScreen;
    [SerializeField] private TMP_Text resultTimer;
    [SerializeField] private RectTransform[] resultStars = System.Array.Empty<RectTransform>();
    [SerializeField] private GameObject recordMark;

    [SerializeField] private RectTransform gamePaper;
    [Header("Paper feedback")]
    [SerializeField] private RectTransform[] paperRoots = System.Array.Empty<RectTransform>();
    [SerializeField] private RectTransform tapRoot;
    /// <summary>
    /// Tint for a failed round mark, the penalty timer and the zone while the pointer is outside;
    /// only its RGB is used, with alpha taken from the cached originals.
    /// </summary>
    [SerializeField] private Color redZoneColor = new Color(0.72f, 0.13f, 0.1f, 1f);
    [SerializeField, Min(0)] private float tapPunch = 0.12f;
    [SerializeField, Min(0)] private float paperShake = 5f;
    /// <summary>
    /// How long the penalty text replaces the running time before RestoreTimer puts the clock back.
    /// </summary>
    [SerializeField, Min(0.1f)] private float penaltyDisplayDuration = 0.7f;

    /// <summary>
    /// Rest values captured by CachePresentation, index-aligned with paperRoots, roundMarks and
    /// resultStars; they are sized to those arrays on the first cache only.
    /// </summary>
    private Vector3[] _paperScales = System.Array.Empty<Vector3>();
    private Vector3[] _markScales = System.Array.Empty<Vector3>();
    private Vector3[] _starScales = System.Array.Empty<Vector3>();
    private Color[] _markColors = System.Array.Empty<Color>();
    /// <summary>
    /// Reused buffer for GetWorldCorners so zone bounds can be read every frame without allocating.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
    private Vector3 _pointerPosition;
    private Vector3 _tapScale;
    private Vector3 _phaseScale;
    private Vector3 _timerScale;
    private Vector3 _countdownScale;
    private Vector3 _resultScale;
    private Vector3 _paperPosition;
    private Quaternion _paperRotation;
    private Color _goldZoneColor;
    private Color _timerColor;
    private Tween[] _paperTweens = System.Array.Empty<Tween>();
    private Tween[] _markTweens = System.Array.Empty<Tween>();
    private Tween[] _starTweens = System.Array.Empty<Tween>();
    private Tween _tapTween;
    private Tween _phaseTween;
    private Tween _zoneTween;
    private Tween _timerPunchTween;
    private Tween _timerColorTween;
    private Tween _paperShakeTween;
    private Tween _paperRotationTween;
    private Tween _countdownTween;
    private Tween _resultTween;
    private Coroutine _penaltyRoutine;
    private Coroutine _resultRoutine;
    /// <summary>
    /// Last time passed to UpdateTime; it is kept even while a penalty is shown so the clock can be
    /// restored to the current value.
    /// </summary>
    private float _time;
    /// <summary>
    /// Kept so a locale change can re-render the penalty text while it is on screen.
    /// </summary>
    private float _penaltySeconds;
    private bool _cached;
    /// <summary>
    /// Set by the first SetPhase after Initialize, so the phase punch only plays on a real
    /// lift/lower change.
    /// </summary>
    private bool _hasPhase;
    private bool _lowering;
    /// <summary>
    /// Cleared on each phase change so the next zone colour is applied instantly instead of
    /// tweened.
    /// </summary>
    private bool _hasZoneState;
    private bool _insideZone;

    public bool IsConfigured => fill != null && zone != null && pointer != null;
    public int CountdownCount => countdownImage == null ? 0 : countdownSprites.Length;
    /// <summary>
    /// Midpoint of the zone in normalized fill coordinates, e.g. bounds 0.6 and 0.8 give 0.7; 0.5
    /// when the zone cannot be measured.
    /// </summary>
    public float ZoneCenter
    {
        get
        {
            GetZoneBounds(out float bottom, out float top);
            return Mathf.Clamp01((bottom + top) * 0.5f);
        }
    }

    /// <summary>
    /// Subscribing here and unsubscribing in OnDisable keeps exactly one handler while the object
    /// is active; the immediate refresh covers a locale change made while disabled.
    /// </summary>
    private void OnEnable()
    {
        GameLocalization.Changed += RefreshLocalizedText;
        RefreshLocalizedText();
    }

    /// <summary>
    /// Re-renders only text that is currently showing: the phase label once a phase is set, and the
    /// penalty text while its routine is running.
    /// </summary>
    private void RefreshLocalizedText()
    {
        if (_hasPhase && phaseLabel != null)
            phaseLabel.text = GameLocalization.Text(_lowering ? "gameplay.workout.lower" : "gameplay.workout.lift");
        if (_penaltyRoutine != null && timerLabel != null)
            timerLabel.text = FormatPenalty(_penaltySeconds);
    }

    /// <summary>
    /// Formats with at most one decimal in the selected locale's formatter, e.g. 2.5 gives "2.5"
    /// and 3 gives "3", then inserts it into the localized penalty string.
    /// </summary>
    private static string FormatPenalty(float seconds)
    {
        var formatter = LocalizationSettings.SelectedLocale?.Formatter;
        return GameLocalization.Text("gameplay.workout.penalty", seconds.ToString("0.#", formatter));
    }

    /// <summary>
    /// Stops running feedback before caching so no tween is mid-flight when rest values are read on
    /// the first call.
    /// </summary>
    public void Initialize()
    {
        StopFeedback();
        CachePresentation();
        _time = 0f;
        _hasPhase = false;
        _hasZoneState = false;

        if (tapRoot != null) tapRoot.localScale = _tapScale;
        if (phaseLabel != null) phaseLabel.transform.localScale = _phaseScale;
        if (timerLabel != null)
        {
            timerLabel.transform.localScale = _timerScale;
            timerLabel.color = _timerColor;
        }
        if (winScreen != null) winScreen.gameObject.SetActive(false);
        HideCountdown();

        // Round marks go back to their cached colour and scale and stay hidden until
        // SetRoundComplete reveals them.
        for (int i = 0; i < roundMarks.Length; i++)
        {
            if (roundMarks[i] == null) continue;
            roundMarks[i].color = _markColors[i];
            roundMarks[i].transform.localScale = _markScales[i];
            roundMarks[i].gameObject.SetActive(false);
        }
        for (int i = 0; i < paperRoots.Length; i++)
        {
            RectTransform paper = paperRoots[i];
            if (paper == null) continue;
            paper.gameObject.SetActive(true);
            // Each paper starts squashed to 98% width and 88% height and springs back, staggered
            // 0.04 s per index; inactive papers are simply set to their rest scale.
            paper.localScale = Vector3.Scale(_paperScales[i], new Vector3(0.98f, 0.88f, 1f));
            if (paper.gameObject.activeInHierarchy)
                _paperTweens[i] = Tween.Scale(paper, _paperScales[i], 0.3f, Ease.OutBack, startDelay: i * 0.04f);
            else
                paper.localScale = _paperScales[i];
        }

        // The exercise starts in the lift phase with an empty fill and the pointer on the zone
        // centre.
        SetPhase(false);
        SetProgress(0f);
        SetPointer(ZoneCenter);
        UpdateTime(0f);
    }

    /// <summary>
    /// Switching to lowering shows the zone and pointer and starts the zone red until SetZoneInside
    /// reports otherwise.
    /// </summary>
    public void SetPhase(bool lowering)
    {
        CachePresentation();
        // False on the first call after Initialize even though lowering defaults to false, so no
        // punch plays for the initial phase.
        bool changed = _hasPhase && _lowering != lowering;
        _hasPhase = true;
        _lowering = lowering;
        _hasZoneState = false;

        if (phaseLabel != null)
            phaseLabel.text = GameLocalization.Text(lowering ? "gameplay.workout.lower" : "gameplay.workout.lift");
        if (zone != null) zone.gameObject.SetActive(lowering);
        if (pointer != null) pointer.gameObject.SetActive(lowering);
        if (lowering) SetZoneInside(false);

        if (changed && phaseLabel != null && phaseLabel.gameObject.activeInHierarchy)
        {
            Stop(ref _phaseTween);
            phaseLabel.transform.localScale = _phaseScale;
            // Punches the label by 12% of its rest scale; the scale is reset first so repeated
            // punches don't accumulate.
            _phaseTween = Tween.PunchScale(phaseLabel.transform, _phaseScale * 0.12f, 0.25f, 3);
        }
    }

    public void SetProgress(float value)
    {
        if (fill != null) fill.fillAmount = Mathf.Clamp01(value);
    }

    /// <summary>
    /// Maps a 0–1 value onto the fill's height, e.g. a rect from -100 to 100 and value 0.25 give y
    /// = -50. The point is carried through world space into the pointer's parent, and only y
    /// changes while x and z stay at the cached rest position.
    /// </summary>
    public void SetPointer(float value)
    {
        if (!IsConfigured || pointer.parent == null) return;
        CachePresentation();
        RectTransform fillRect = fill.rectTransform;
        float localY = Mathf.Lerp(fillRect.rect.yMin, fillRect.rect.yMax, Mathf.Clamp01(value));
        Vector3 position = pointer.parent.InverseTransformPoint(fillRect.TransformPoint(new Vector3(0f, localY, 0f)));
        pointer.localPosition = new Vector3(_pointerPosition.x, position.y, _pointerPosition.z);
    }

    /// <summary>
    /// Inclusive at both ends, and compared against the same normalized space that SetPointer uses.
    /// </summary>
    public bool IsPointerInZone(float value)
    {
        if (!IsConfigured) return false;
        GetZoneBounds(out float bottom, out float top);
        return value >= bottom && value <= top;
    }

    /// <summary>
    /// Converts the zone's four world corners into the fill's local space and normalizes their
    /// lowest and highest y by the fill height. For example, fill yMin -100 with height 200 and
    /// zone corners at 20 and 60 give bottom 0.6 and top 0.8. Bounds default to 0.5 when the zone
    /// or fill is missing or has no height, and the results are clamped to 0–1.
    /// </summary>
    private void GetZoneBounds(out float bottom, out float top)
    {
        bottom = top = 0.5f;
        if (fill == null || zone == null) return;

        RectTransform fillRect = fill.rectTransform;
        if (fillRect.rect.height <= 0f) return;

        zone.rectTransform.GetWorldCorners(_corners);
        float minimum = float.PositiveInfinity;
        float maximum = float.NegativeInfinity;
        for (int i = 0; i < _corners.Length; i++)
        {
            float y = fillRect.InverseTransformPoint(_corners[i]).y;
            minimum = Mathf.Min(minimum, y);
            maximum = Mathf.Max(maximum, y);
        }
        bottom = Mathf.Clamp01((minimum - fillRect.rect.yMin) / fillRect.rect.height);
        top = Mathf.Clamp01((maximum - fillRect.rect.yMin) / fillRect.rect.height);
    }

    public void SetZoneInside(bool inside)
    {
        // Returns early when the zone is already in the requested state; && binds tighter than ||,
        // so the state check only applies once a state has been recorded.
        if (zone == null || _hasZoneState && _insideZone == inside) return;
        CachePresentation();

        // Only a change from a known state fades over 0.07 s; the first state after a phase change
        // snaps.
        bool animated = _hasZoneState;
        _hasZoneState = true;
        _insideZone = inside;
        Color targetColor = inside ? _goldZoneColor : redZoneColor;
        // Both gold and red use the authored zone alpha so the zone's transparency doesn't jump.
        targetColor.a = _goldZoneColor.a;

        Stop(ref _zoneTween);
        if (animated && zone.gameObject.activeInHierarchy)
            _zoneTween = Tween.Color(zone, targetColor, 0.07f, Ease.OutSine);
        else
            zone.color = targetColor;
    }

    public void Tap()
    {
        if (tapRoot == null || !tapRoot.gameObject.activeInHierarchy) return;
        CachePresentation();
        Stop(ref _tapTween);
        tapRoot.localScale = _tapScale;
        // Widens by tapPunch and squashes vertically by 65% of it, both relative to the rest
        // scale; the default 0.12 gives +0.12 x and -0.078 y.
        _tapTween = Tween.PunchScale(tapRoot, Vector3.Scale(_tapScale,
            new Vector3(tapPunch, -tapPunch * 0.65f, 0f)), 0.17f, 3);
    }

    /// <summary>
    /// Out-of-range or missing marks are skipped, but the paper still shakes.
    /// </summary>
    public void SetRoundComplete(int index, bool failed)
    {
        CachePresentation();
        if (index >= 0 && index < roundMarks.Length && roundMarks[index] != null)
        {
            Image mark = roundMarks[index];
            Stop(ref _markTweens[index]);
            mark.gameObject.SetActive(true);
            // A failed round keeps the mark's own alpha but takes the red RGB.
            mark.color = failed
                ? new Color(redZoneColor.r, redZoneColor.g, redZoneColor.b, _markColors[index].a)
                : _markColors[index];
            // The mark appears at 1.35× and settles to its rest scale.
            mark.transform.localScale = _markScales[index] * 1.35f;
            if (mark.gameObject.activeInHierarchy)
                _markTweens[index] = Tween.Scale(mark.transform, _markScales[index], 0.23f, Ease.OutBack);
        }
        // Strength scales both shake and tilt; with paperShake 5 a failure shakes by (5, 2.25) and
        // tilts 1.5°, while a success uses 0.4 of that.
        ShakePaper(failed ? 1f : 0.4f);
    }

    public void UpdateTime(float seconds)
    {
        _time = Mathf.Max(0f, seconds);
        // While a penalty is showing, only _time is updated; RestoreTimer writes the latest value
        // when the penalty ends.
        if (timerLabel != null && _penaltyRoutine == null)
            timerLabel.text = FormatTime(_time);
    }

    public void ShowPenalty(float seconds)
    {
        if (timerLabel == null || !timerLabel.gameObject.activeInHierarchy) return;
        CachePresentation();
        // A new penalty restarts the display window and replaces any earlier penalty.
        if (_penaltyRoutine != null) StopCoroutine(_penaltyRoutine);
        Stop(ref _timerPunchTween);
        Stop(ref _timerColorTween);
        timerLabel.transform.localScale = _timerScale;
        timerLabel.color = new Color(redZoneColor.r, redZoneColor.g, redZoneColor.b, _timerColor.a);

        _penaltySeconds = seconds;
        timerLabel.text = FormatPenalty(seconds);
        _timerPunchTween = Tween.PunchScale(timerLabel.transform, _timerScale * 0.14f, 0.3f, 3);
        _penaltyRoutine = StartCoroutine(RestoreTimer());
    }

    /// <summary>
    /// After the window, _penaltyRoutine is cleared first so UpdateTime resumes writing; then the
    /// colour fades back to the cached timer colour.
    /// </summary>
    private IEnumerator RestoreTimer()
    {
        yield return new WaitForSeconds(penaltyDisplayDuration);
        _penaltyRoutine = null;
        if (timerLabel == null) yield break;
        timerLabel.text = FormatTime(_time);
        if (timerLabel.gameObject.activeInHierarchy)
            _timerColorTween = Tween.Color(timerLabel, _timerColor, 0.2f, Ease.OutSine);
        else
            timerLabel.color = _timerColor;
    }

    /// <summary>
    /// Indices outside the sprite list are ignored; CountdownCount gives callers the valid range,
    /// which is 0 when no image is set.
    /// </summary>
    public void ShowCountdown(int index)
    {
        if (countdownImage == null || index < 0 || index >= countdownSprites.Length) return;
        CachePresentation();
        Stop(ref _countdownTween);
        countdownImage.gameObject.SetActive(true);
        countdownImage.sprite = countdownSprites[index];
        countdownImage.transform.localScale = _countdownScale * 0.7f;
        if (countdownImage.gameObject.activeInHierarchy)
            _countdownTween = Tween.Scale(countdownImage.transform, _countdownScale,
                0.25f, Ease.OutBack);
    }

    public void HideCountdown()
    {
        Stop(ref _countdownTween);
        if (countdownImage != null) countdownImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Without a win screen, ready fires immediately and onStar is not called. Otherwise all
    /// in-flight feedback is snapped to rest, the screen pops in from 80%, and stars are revealed
    /// by RevealStars.
    /// </summary>
    public void ShowResult(float time, int stars, bool record, System.Action ready,
        System.Action<int> onStar = null)
    {
        CachePresentation();
        if (_resultRoutine != null) StopCoroutine(_resultRoutine);
        HideCountdown();

        if (winScreen == null)
        {
            ready?.Invoke();
            return;
        }
        if (_penaltyRoutine != null)
        {
            StopCoroutine(_penaltyRoutine);
            _penaltyRoutine = null;
        }

        // Each paper, mark and star tween is stopped and its object restored to the cached rest
        // scale, so the result screen is shown over a settled layout.
        for (int i = 0; i < paperRoots.Length; i++)
        {
            Stop(ref _paperTweens[i]);
            if (paperRoots[i] != null) paperRoots[i].localScale = _paperScales[i];
        }
        StopPaperShake();
        Stop(ref _tapTween);
        Stop(ref _phaseTween);
        Stop(ref _zoneTween);
        Stop(ref _timerPunchTween);
        Stop(ref _timerColorTween);
        if (tapRoot != null) tapRoot.localScale = _tapScale;
        if (phaseLabel != null) phaseLabel.transform.localScale = _phaseScale;
        if (zone != null)
        {
            // Reapplies the last recorded zone colour, because a stopped colour tween can leave it
            // midway.
            Color zoneColor = _insideZone ? _goldZoneColor : redZoneColor;
            zoneColor.a = _goldZoneColor.a;
            zone.color = zoneColor;
        }
        if (timerLabel != null)
        {
            timerLabel.transform.localScale = _timerScale;
            timerLabel.color = _timerColor;
        }
        UpdateTime(time);

        for (int i = 0; i < roundMarks.Length; i++)
        {
            Stop(ref _markTweens[i]);
            if (roundMarks[i] != null) roundMarks[i].transform.localScale = _markScales[i];
        }
        if (resultTimer != null) resultTimer.text = FormatTime(time);
        if (recordMark != null) recordMark.SetActive(record);
        for (int i = 0; i < resultStars.Length; i++)
        {
            Stop(ref _starTweens[i]);
            if (resultStars[i] != null) resultStars[i].gameObject.SetActive(false);
        }

        Stop(ref _resultTween);
        winScreen.gameObject.SetActive(true);
        winScreen.localScale = _resultScale * 0.8f;
        if (winScreen.gameObject.activeInHierarchy)
            _resultTween = Tween.Scale(winScreen, _resultScale, 0.4f, Ease.OutBack);
        // Stars are clamped to the available slots, e.g. 5 requested with 3 slots reveals 3, and a
        // negative count reveals none.
        _resultRoutine = StartCoroutine(RevealStars(Mathf.Clamp(stars, 0, resultStars.Length), ready, onStar));
    }

    /// <summary>
    /// Waits 0.45 s, reveals one star every 0.25 s and then waits 0.2 s more, so 3 stars take 1.4 s
    /// before ready. onStar fires for each index even if its slot is null.
    /// </summary>
    private IEnumerator RevealStars(int count, System.Action ready, System.Action<int> onStar)
    {
        yield return new WaitForSeconds(0.45f);
        for (int i = 0; i < count; i++)
        {
            RectTransform star = resultStars[i];
            if (star != null)
            {
                star.gameObject.SetActive(true);
                star.localScale = _starScales[i] * 1.4f;
                if (star.gameObject.activeInHierarchy)
                    _starTweens[i] = Tween.Scale(star, _starScales[i], 0.23f, Ease.OutBack);
            }
            onStar?.Invoke(i);
            yield return new WaitForSeconds(0.25f);
        }
        yield return new WaitForSeconds(0.2f);
        _resultRoutine = null;
        ready?.Invoke();
    }

    private void ShakePaper(float strength)
    {
        if (gamePaper == null || !gamePaper.gameObject.activeInHierarchy) return;
        // Stopping first also restores the rest position and rotation, so overlapping shakes don't
        // drift the paper.
        StopPaperShake();
        _paperShakeTween = Tween.ShakeLocalPosition(gamePaper,
            new Vector3(paperShake, paperShake * 0.45f, 0f) * strength, 0.25f, 22f);
        _paperRotationTween = Tween.PunchLocalRotation(gamePaper,
            new Vector3(0f, 0f, 1.5f * strength), 0.25f, 3);
    }

    private void StopPaperShake()
    {
        Stop(ref _paperShakeTween);
        Stop(ref _paperRotationTween);
        // Before caching, the rest pose is unknown, so nothing is restored.
        if (_cached && gamePaper != null)
        {
            gamePaper.localPosition = _paperPosition;
            gamePaper.localRotation = _paperRotation;
        }
    }

    /// <summary>
    /// Runs only once; the canvas update settles layout before values are read. Everything captured
    /// here is treated as the rest state, so it must be first called while the UI is at its
    /// authored pose.
    /// </summary>
    private void CachePresentation()
    {
        if (_cached) return;
        Canvas.ForceUpdateCanvases();
        _cached = true;
        // Yellow, white, zero position and unit scale are used when the matching reference is
        // missing.
        _goldZoneColor = zone != null ? zone.color : Color.yellow;
        _timerColor = timerLabel != null ? timerLabel.color : Color.white;
        _pointerPosition = pointer != null ? pointer.localPosition : Vector3.zero;
        _tapScale = tapRoot != null ? tapRoot.localScale : Vector3.one;
        _phaseScale = phaseLabel != null ? phaseLabel.transform.localScale : Vector3.one;
        _timerScale = timerLabel != null ? timerLabel.transform.localScale : Vector3.one;
        _countdownScale = countdownImage != null ? countdownImage.transform.localScale : Vector3.one;
        _resultScale = winScreen != null ? winScreen.localScale : Vector3.one;
        if (gamePaper != null)
        {
            _paperPosition = gamePaper.localPosition;
            _paperRotation = gamePaper.localRotation;
        }
        _paperScales = new Vector3[paperRoots.Length];
        _paperTweens = new Tween[paperRoots.Length];
        for (int i = 0; i < paperRoots.Length; i++)
            if (paperRoots[i] != null) _paperScales[i] = paperRoots[i].localScale;
        _markScales = new Vector3[roundMarks.Length];
        _markColors = new Color[roundMarks.Length];
        _markTweens = new Tween[roundMarks.Length];
        for (int i = 0; i < roundMarks.Length; i++)
            if (roundMarks[i] != null)
            {
                _markScales[i] = roundMarks[i].transform.localScale;
                _markColors[i] = roundMarks[i].color;
            }
        _starScales = new Vector3[resultStars.Length];
        _starTweens = new Tween[resultStars.Length];
        for (int i = 0; i < resultStars.Length; i++)
            if (resultStars[i] != null) _starScales[i] = resultStars[i].localScale;
    }

    /// <summary>
    /// Shows minutes, seconds and hundredths, truncating rather than rounding: 75.678 s gives 7567
    /// centiseconds, which formats as "01:15:67".
    /// </summary>
    private static string FormatTime(float seconds)
    {
        int centiseconds = Mathf.FloorToInt(Mathf.Max(0f, seconds) * 100f);
        return $"{centiseconds / 6000:D2}:{(centiseconds / 100) % 60:D2}:{centiseconds % 100:D2}";
    }

    /// <summary>
    /// Only live tweens are stopped, so unset or finished handles are harmless to pass.
    /// </summary>
    private static void Stop(ref Tween tween)
    {
        if (tween.isAlive) tween.Stop();
    }

    private void StopFeedback()
    {
        // All coroutine handles are cleared so UpdateTime and RefreshLocalizedText stop treating a
        // penalty as active.
        StopAllCoroutines();
        _penaltyRoutine = _resultRoutine = null;
        Stop(ref _tapTween);
        Stop(ref _phaseTween);
        Stop(ref _zoneTween);
        Stop(ref _timerPunchTween);
        Stop(ref _timerColorTween);
        Stop(ref _countdownTween);
        Stop(ref _resultTween);
        StopPaperShake();
        // The per-element tween arrays are sized when first cached; before that they are empty and
        // these loops do nothing.
        if (_paperTweens != null)
            for (int i = 0; i < _paperTweens.Length; i++) Stop(ref _paperTweens[i]);
        if (_markTweens != null)
            for (int i = 0; i < _markTweens.Length; i++) Stop(ref _markTweens[i]);
        if (_starTweens != null)
            for (int i = 0; i < _starTweens.Length; i++) Stop(ref _starTweens[i]);
    }

    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshLocalizedText;
        StopFeedback();
    }

    private void OnDestroy() => StopFeedback();
}
