/*
 * Shows one report category row: an icon, a localized category name and a score whose color
 * follows its sign. SetBase resets the row to a blank neutral score, and CompleteReveal writes the
 * final score. AnimateCountChange writes the score the same way and then punches all three
 * children together. Child references and their rest scales are read lazily once, so the public
 * members work even before Awake runs.
 */
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DailyCategory : MonoBehaviour
{
    [SerializeField] private Color badColor, neutralColor, goodColor;
    private Image _icon;
    private TextMeshProUGUI _name, _count;
    private Sequence _revealSequence;
    private Vector3 _iconScale, _nameScale, _countScale;
    private ReportCategory _category;
    private float _score; private bool _scoreShown;
    private bool _initialized;
    public TMP_Text ScoreText { get { Initialize(); return _count; } }
    public RectTransform ScoreRect { get { Initialize(); return _count.rectTransform; } }

    private void Awake() { Initialize(); }

    private void Initialize()
    {
        if (_initialized) return;
        // Children must be ordered icon, name, count at indices 0, 1 and 2.
        _icon = transform.GetChild(0).GetComponent<Image>();
        _name = transform.GetChild(1).GetComponent<TextMeshProUGUI>();
        _count = transform.GetChild(2).GetComponent<TextMeshProUGUI>();
        // Rest scales are captured once so StopAnimation can snap each child back after an
        // interrupted punch.
        _iconScale = _icon.transform.localScale;
        _nameScale = _name.transform.localScale;
        _countScale = _count.transform.localScale;
        _initialized = true;
    }

    public void SetBase(Sprite icon, ReportCategory category)
    {
        Initialize(); StopAnimation(); _icon.sprite = icon; _category = category;
        // Clearing _scoreShown keeps a language change from bringing back the previous score
        // before the next reveal.
        _name.text = GameLocalization.Text("report.category." + category, System.Array.Empty<object>()); _scoreShown = false; _count.text = string.Empty; _count.color = neutralColor;
    }

    public Sequence AnimateCountChange(float count, float duration = 0.5f)
    {
        CompleteReveal(count);
        // A zero score or inactive object still gets its text and color but no punch, and the
        // returned Sequence is then the default one, so callers must check isAlive.
        if (Mathf.Approximately(count, 0f) || !isActiveAndEnabled) return default;
        // A zero or negative duration is floored at 0.01 so the tweens stay valid.
        float space = Mathf.Max(0.01f, duration);
        return _revealSequence = Sequence.Create()
            .Group(Tween.PunchScale(_count.transform, _countScale * 0.18f, space, 2f))
            .Group(Tween.PunchScale(_icon.transform, _iconScale * 0.12f, space, 2f))
            .Group(Tween.PunchScale(_name.transform, _nameScale * 0.035f, space, 2f));
    }

    public void CompleteReveal(float score)
    {
        Initialize(); StopAnimation(); _score = score; _scoreShown = true;
        _count.text = GameLocalization.FormatScore(score); _count.color = GetScoreColor(score);
    }

    public void StopAnimation()
    {
        if (_revealSequence.isAlive) _revealSequence.Stop();
        if (_icon != null) _icon.transform.localScale = _iconScale;
        if (_name != null) _name.transform.localScale = _nameScale;
        if (_count != null) _count.transform.localScale = _countScale;
    }

    private void OnEnable() { GameLocalization.Changed += RefreshLanguage; }
    private void RefreshLanguage() {
        Initialize(); _name.text = GameLocalization.Text("report.category." + _category, System.Array.Empty<object>());
        if (_scoreShown) _count.text = GameLocalization.FormatScore(_score);
    }
    private void OnDisable() { GameLocalization.Changed -= RefreshLanguage; StopAnimation(); }
    /// <summary>
    /// The sign alone picks the color: -2 is bad, 0 is neutral, 0.5 is good.
    /// </summary>
    private Color GetScoreColor(float score) => score < 0f ? badColor : score > 0f ? goodColor : neutralColor;
}
