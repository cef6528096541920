/*
 * Draws short-lived ink effects over a report paper and animates a score label that flies from one
 * text to another. Initialize creates a child RectTransform that holds a DailyReportInk graphic.
 * The Play methods and ShowVacation queue Mark values, and Update ages those marks, drops expired
 * ones and flags the graphic's vertices as dirty. The graphic's OnPopulateMesh then calls Draw,
 * which rebuilds the whole mesh each time from the vacation sticker and the current marks. Until
 * Initialize succeeds, Ready is false, and the public calls do nothing or return null.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections.Generic;

public class DailyReportVFX : MonoBehaviour
{
    /// <summary>
    /// Selects the branch of Draw that renders a mark; Capacity is handled by the final else
    /// branch.
    /// </summary>
    private enum Kind
    {
        Row,
        Impact,
        Result,
        Capacity,
        Trail
    }

    /// <summary>
    /// Origin and size are in _root local space, and age is advanced by Update. The sign of amount
    /// picks the tint, and a Result amount of exactly 2 marks the vacation sticker's burst.
    /// </summary>
    private struct Mark
    {
        public Kind kind;
        public Vector2 origin;
        public Vector2 size;
        public float age;
        public float duration;
        public float amount;
    }

    [Header("Ink palette")]
    [SerializeField] private Color positiveInk = new Color(0.22f, 0.49f, 0.23f);
    [SerializeField] private Color negativeInk = new Color(0.68f, 0.21f, 0.18f);
    [SerializeField] private Color neutralInk = new Color(0.43f, 0.31f, 0.19f);
    [SerializeField] private Color goldInk = new Color(0.86f, 0.58f, 0.18f);
    /// <summary>
    /// Scales only the alpha of the Row highlight polygon, not its burst strokes.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float markerOpacity = 0.17f;
    /// <summary>
    /// Base lifetime of a mark: Row uses it as is, Result 1.6x, Capacity 1.25x and the vacation
    /// burst 1.4x.
    /// </summary>
    [SerializeField, Min(0.1f)] private float burstDuration = 0.55f;
    /// <summary>
    /// Used only inside Burst, where it scales the outward offset and the stroke sizes but not the
    /// base radius.
    /// </summary>
    [SerializeField, Range(0.25f, 2f)] private float effectScale = 1f;

    [Header("Vacation sticker")]
    [SerializeField] private Vector2 vacationPosition = new Vector2(-245f, -248f);
    [SerializeField] private RectTransform vacationAnchor;
    [SerializeField] private Vector2 vacationSize = new Vector2(300f, 40f);
    [SerializeField] private Color vacationPaper = new Color(1f, 0.86f, 0.49f);

    /// <summary>
    /// Add caps the list at 32 by dropping the oldest mark, but Trail and vacation marks are
    /// appended directly and skip that cap.
    /// </summary>
    private readonly List<Mark> _marks = new List<Mark>(24);
    private RectTransform _root;
    private DailyReportInk _ink;
    private TMP_Text _style;
    private TMP_Text _flying;
    private TMP_Text _vacation;
    /// <summary>
    /// Bumped by ClearTransient and each new Transfer so that a running Transfer coroutine sees the change and stops
    /// without destroying a newer label.
    /// </summary>
    private int _version;
    /// <summary>
    /// Drives the sticker's pop-in scale; Update stops advancing it at 0.3, and ClearTransient sets
    /// it to 1 to end the pop at once.
    /// </summary>
    private float _vacationAge;
    private float _vacationAmount;
    private Vector2 _vacationPoint;

    /// <summary>
    /// Calling again with the same paper only refreshes the text style. A different paper stops all
    /// feedback and destroys the old root, which also removes the labels parented under it.
    /// </summary>
    public void Initialize(RectTransform paper, TMP_Text textStyle)
    {
        if (paper == null)
            return;

        _style = textStyle;
        if (_root != null && _root.parent == paper)
            return;

        StopFeedback();
        if (_root != null)
            Destroy(_root.gameObject);

        _root = new GameObject("Report ink VFX", typeof(RectTransform), typeof(CanvasRenderer)).GetComponent<RectTransform>();
        _root.gameObject.layer = paper.gameObject.layer;
        _root.SetParent(paper, false);
        _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 0.5f);
        // The root is at least 1040 by 563 units, or the paper's size when that is larger.
        _root.sizeDelta = new Vector2(Mathf.Max(1040f, paper.rect.width), Mathf.Max(563f, paper.rect.height));
        // Placing the root last among its siblings makes the ink render above the paper's other
        // children.
        _root.SetAsLastSibling();
        _ink = _root.gameObject.AddComponent<DailyReportInk>();
        _ink.Owner = this;
        _ink.raycastTarget = false;
        // The old sticker label was a child of the destroyed root, so the next ShowVacation must
        // build a new one.
        _vacation = null;
    }

    public void PlayRow(RectTransform target, float amount)
    {
        // Zero amounts are ignored here and in PlayImpact, while PlayResult and PlayCapacity
        // always add a mark.
        if (!Mathf.Approximately(amount, 0f))
            Add(Kind.Row, target, amount, burstDuration);
    }

    public void PlayImpact(RectTransform target, float amount)
    {
        if (!Mathf.Approximately(amount, 0f))
            Add(Kind.Impact, target, amount, 0.32f);
    }

    public void PlayResult(RectTransform target, int result)
    {
        // A positive result draws gold stars and paws, a negative one adds smoke, and exactly zero
        // draws 7 strokes instead of 11.
        Add(Kind.Result, target, result, burstDuration * 1.6f);
    }

    public void PlayCapacity(RectTransform target, bool restored)
    {
        // Restored capacity draws stars with falling sparkle ticks; lost capacity draws hooked
        // strokes and an X.
        Add(Kind.Capacity, target, restored ? 1f : -1f, burstDuration * 1.25f);
    }

    /// <summary>
    /// Must be driven by StartCoroutine. Only one flying label exists at a time: a new call
    /// destroys the previous label and bumps _version, so the older loop exits without touching the
    /// newer label.
    /// </summary>
    public System.Collections.IEnumerator Transfer(TMP_Text source, TMP_Text target, float amount, float duration)
    {
        if (!Ready || source == null || target == null || Mathf.Approximately(amount, 0f))
            yield break;

        DestroyFlying();
        int version = ++_version;
        TMP_Text flying = _flying = CreateLabel("Score transfer", source);
        flying.text = GameLocalization.FormatScore(amount);
        flying.color = Tint(amount);
        Rect start = VisualBounds(source.rectTransform);
        flying.enableAutoSizing = false;
        flying.fontSize = source.fontSize;
        flying.rectTransform.sizeDelta = source.rectTransform.rect.size;
        flying.ForceMeshUpdate();
        Bounds flyingBounds = flying.textBounds;
        // Matches the visible glyph height to the source's height; for example, a visible height
        // of 30 and copied text bounds 40 high give a scale of 0.75.
        float baseScale = start.height / Mathf.Max(0.001f, flyingBounds.size.y);
        Vector2 startPoint = start.center;
        Vector2 end = VisualBounds(target.rectTransform).center;
        // The control point sits above the midpoint by 16% of the distance, capped at 45; a
        // distance of 200 lifts it 32, and a distance of 400 lifts it only 45.
        Vector2 bend = (startPoint + end) * 0.5f + Vector2.up * Mathf.Min(45f, Vector2.Distance(startPoint, end) * 0.16f);
        float elapsed = 0f;
        float nextDot = 0.04f;
        duration = Mathf.Max(0.01f, duration);

        while (elapsed < duration && version == _version && Ready && flying != null)
        {
            float u = Mathf.Clamp01(elapsed / duration);
            // Smoothstep easing feeds a quadratic Bezier built from nested lerps through the bend
            // point.
            float m = u * u * (3f - 2f * u);
            Vector2 point = Vector2.Lerp(Vector2.Lerp(startPoint, bend, m), Vector2.Lerp(bend, end, m), m);
            float scale = baseScale * Mathf.Lerp(1f, 0.9f, u);
            // Text bounds need not be centered on the pivot, so their scaled center is subtracted
            // to put the glyphs' visual center on the curve.
            flying.rectTransform.anchoredPosition = point - (Vector2)flyingBounds.center * scale;
            flying.rectTransform.localScale = Vector3.one * scale;
            Color color = Tint(amount);
            // Alpha stays full until u reaches 0.82 and then falls linearly to 0; at u = 0.91 it
            // is 0.09 / 0.18 = 0.5.
            color.a *= Mathf.Clamp01((1f - u) / 0.18f);
            flying.color = color;

            // The first dot appears after 0.04 s and then one every 0.045 s, each lasting 0.22 s.
            if (elapsed >= nextDot)
            {
                _marks.Add(new Mark { kind = Kind.Trail, origin = point, amount = amount, duration = 0.22f });
                nextDot = elapsed + 0.045f;
            }

            yield return null;
            // Time is added after the yield, so the first rendered frame shows the label at u = 0.
            elapsed += Time.deltaTime;
        }

        // When _version has moved on, a newer Transfer or ClearTransient already owns or removed
        // the label.
        if (version == _version)
            DestroyFlying();
    }

    /// <summary>
    /// Reuses a single label and restarts its pop from 1.25x scale. The amount-2 Result mark draws
    /// a gold burst without stars or paws. The label is returned to the caller.
    /// </summary>
    public TMP_Text ShowVacation(float amount)
    {
        if (!Ready)
            return null;
        if (_vacation == null)
            _vacation = CreateLabel("Vacation bonus", _style);
        _vacationPoint = vacationAnchor != null ? Point(vacationAnchor) : vacationPosition;
        _vacation.rectTransform.anchoredPosition = _vacationPoint;
        _vacation.rectTransform.sizeDelta = vacationSize;
        _vacation.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -3f);
        _vacation.fontSize = 21f;
        _vacation.enableAutoSizing = true;
        _vacation.fontSizeMin = 17f;
        _vacation.fontSizeMax = 21f;
        _vacation.color = neutralInk;
        _vacationAmount = amount;
        // Must come after _vacationAmount is set, because the text is built from it.
        RefreshLanguage();
        _vacation.gameObject.SetActive(true);
        _vacationAge = 0f;
        _vacation.rectTransform.localScale = Vector3.one * 1.25f;
        _marks.Add(new Mark { kind = Kind.Result, origin = _vacationPoint, size = vacationSize, amount = 2f, duration = burstDuration * 1.4f });
        _ink.SetVerticesDirty();
        return _vacation;
    }

    /// <summary>
    /// Stops any running Transfer through the version bump and clears all marks. The sticker stays
    /// visible but jumps straight to its final scale, because an age of 1 is past the 0.3 limit in
    /// Update and VacationScale yields 1.
    /// </summary>
    public void ClearTransient()
    {
        _version++;
        _marks.Clear();
        DestroyFlying();
        if (_vacation != null)
        {
            _vacationAge = 1f;
            _vacation.rectTransform.localScale = Vector3.one;
        }
        if (_ink != null)
            _ink.SetVerticesDirty();
    }

    public void HideVacation()
    {
        if (_vacation != null)
            _vacation.gameObject.SetActive(false);
        if (_ink != null)
            _ink.SetVerticesDirty();
    }

    /// <summary>
    /// Also run by OnDisable and by Initialize before a root is replaced.
    /// </summary>
    public void StopFeedback()
    {
        ClearTransient();
        HideVacation();
    }

    private void OnEnable()
    {
        // The handler is subscribed only while enabled, so a language change rewrites the sticker
        // text only then.
        GameLocalization.Changed += RefreshLanguage;
    }

    private void RefreshLanguage()
    {
        if (_vacation != null)
            _vacation.text = GameLocalization.Text("report.vacation_bonus", GameLocalization.FormatScore(_vacationAmount));
    }

    private void OnDisable()
    {
        GameLocalization.Changed -= RefreshLanguage;
        StopFeedback();
    }

    /// <summary>
    /// Requires both this component and the created root to be active; before Initialize, _root is
    /// null.
    /// </summary>
    private bool Ready => isActiveAndEnabled && _root != null && _root.gameObject.activeInHierarchy;

    private Color Tint(float amount)
    {
        return amount > 0f ? positiveInk : amount < 0f ? negativeInk : neutralInk;
    }

    /// <summary>
    /// Converts the center of the target's rect into _root local coordinates.
    /// </summary>
    private Vector2 Point(RectTransform target)
    {
        return _root.InverseTransformPoint(target.TransformPoint(target.rect.center));
    }

    /// <summary>
    /// For TMP text with non-empty bounds, the effect hugs the glyphs instead of the whole rect.
    /// All four corners are transformed and their axis-aligned hull is taken, so any rotation or
    /// scale on the target still yields a box in _root space.
    /// </summary>
    private Rect VisualBounds(RectTransform target)
    {
        Rect rect = target.rect;
        TMP_Text text = target.GetComponent<TMP_Text>();
        if (text != null)
        {
            text.ForceMeshUpdate();
            Bounds bounds = text.textBounds;
            if (bounds.size.x > 0.001f && bounds.size.y > 0.001f)
                rect = new Rect(bounds.min, bounds.size);
        }
        Vector2 a = _root.InverseTransformPoint(target.TransformPoint(new Vector3(rect.xMin, rect.yMin)));
        Vector2 b = _root.InverseTransformPoint(target.TransformPoint(new Vector3(rect.xMin, rect.yMax)));
        Vector2 c = _root.InverseTransformPoint(target.TransformPoint(new Vector3(rect.xMax, rect.yMax)));
        Vector2 d = _root.InverseTransformPoint(target.TransformPoint(new Vector3(rect.xMax, rect.yMin)));
        Vector2 min = Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d));
        Vector2 max = Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d));
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    private void Add(Kind kind, RectTransform target, float amount, float duration)
    {
        if (!Ready || target == null)
            return;

        // Drops the oldest mark so the list holds at most 32 once this one is added.
        if (_marks.Count >= 32)
            _marks.RemoveAt(0);
        Rect bounds = VisualBounds(target);
        // Lifetimes are floored at 0.1 s.
        _marks.Add(new Mark { kind = kind, origin = bounds.center, size = bounds.size, amount = amount, duration = Mathf.Max(0.1f, duration) });
        _ink.SetVerticesDirty();
    }

    /// <summary>
    /// The object stays inactive while it is built, so the text is configured before it first
    /// enables. The font, material and style are copied from the template, and the LocalizedUIFont
    /// role is copied or defaults to UI.
    /// </summary>
    private TMP_Text CreateLabel(string objectName, TMP_Text template)
    {
        GameObject go = new GameObject(objectName, typeof(RectTransform));
        go.SetActive(false);
        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        text.gameObject.layer = _root.gameObject.layer;
        text.transform.SetParent(_root, false);
        text.rectTransform.anchorMin = text.rectTransform.anchorMax = text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        if (template != null)
        {
            text.font = template.font;
            text.fontSharedMaterial = template.fontSharedMaterial;
            text.fontStyle = template.fontStyle;
        }
        var source = template != null ? template.GetComponent<LocalizedUIFont>() : null;
        var target = go.AddComponent<LocalizedUIFont>();
        target.role = source != null ? source.role : LocalizedFontRole.UI;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        go.SetActive(true);
        return text;
    }

    private void DestroyFlying()
    {
        if (_flying == null)
            return;
        // Destroy takes effect only at the end of the frame, so deactivating first hides the label
        // at once.
        _flying.gameObject.SetActive(false);
        Destroy(_flying.gameObject);
        _flying = null;
    }

    /// <summary>
    /// Iterates backward so RemoveAt does not skip items. Marks are structs, so the aged copy is
    /// written back. Because changed is true whenever marks existed, the frame that removes the
    /// last mark still triggers a redraw.
    /// </summary>
    private void Update()
    {
        if (_ink == null || !Ready)
            return;

        bool changed = _marks.Count > 0;
        for (int i = _marks.Count - 1; i >= 0; i--)
        {
            Mark mark = _marks[i];
            mark.age += Time.deltaTime;
            if (mark.age >= mark.duration)
                _marks.RemoveAt(i);
            else
                _marks[i] = mark;
        }
        if (_vacation != null && _vacation.gameObject.activeSelf && _vacationAge < 0.3f)
        {
            _vacationAge += Time.deltaTime;
            _vacation.rectTransform.localScale = Vector3.one * VacationScale;
            changed = true;
        }
        if (changed)
            _ink.SetVerticesDirty();
    }

    /// <summary>
    /// Cubic ease-out from 1.25 down to 1 over 0.25 s; at age 0.125, u = 0.5 and the scale is 1 +
    /// 0.25 × 0.125 = 1.03125.
    /// </summary>
    private float VacationScale
    {
        get
        {
            float u = 1f - Mathf.Clamp01(_vacationAge / 0.25f);
            return 1f + 0.25f * Mathf.Pow(u, 3f);
        }
    }

    /// <summary>
    /// The sticker paper is drawn first so bursts render over it, as a slightly skewed quad that
    /// scales with the pop.
    /// </summary>
    internal void Draw(VertexHelper mesh)
    {
        mesh.Clear();
        if (_vacation != null && _vacation.gameObject.activeSelf)
        {
            Vector2 half = vacationSize * 0.5f * VacationScale;
            Vector2 p = _vacationPoint;
            Polygon(mesh, new[]
            {
                p + new Vector2(-half.x - 3f, -half.y + 5f),
                p + new Vector2(-half.x, half.y),
                p + new Vector2(half.x - 1f, half.y - 4f),
                p + new Vector2(half.x + 2f, -half.y)
            }, vacationPaper);
        }

        foreach (Mark original in _marks)
        {
            Mark mark = original;
            float t = Mathf.Clamp01(mark.age / mark.duration);
            // Fades in over the first 0.025 s and out over the last 45% of the lifetime; at t =
            // 0.78 the fade is 0.22 / 0.45 ≈ 0.49.
            float fade = Mathf.Clamp01(mark.age / 0.025f) * Mathf.Clamp01((1f - t) / 0.45f);
            Color tint = Tint(mark.amount);
            tint.a *= fade;
            Vector2 origin = mark.origin;
            if (mark.kind == Kind.Trail)
            {
                Disc(mesh, origin, new Vector2(2.3f, 1.7f) * (1f - t), tint);
                continue;
            }
            if (mark.kind == Kind.Row)
            {
                // The right edge of the highlight polygon sweeps from left to right during the
                // first 22% of the lifetime, and a 3-stroke burst follows.
                float inset = Mathf.Max(4f, mark.size.y * 0.18f);
                Vector2 half = mark.size * 0.5f + Vector2.one * inset;
                Color marker = tint;
                marker.a *= markerOpacity;
                float right = Mathf.Lerp(-half.x, half.x, Mathf.Clamp01(t / 0.22f));
                float shadow = inset * 0.35f;
                Polygon(mesh, new[]
                {
                    origin + new Vector2(-half.x, -half.y + shadow),
                    origin + new Vector2(-half.x + shadow, half.y),
                    origin + new Vector2(right, half.y - shadow),
                    origin + new Vector2(right - shadow, -half.y)
                }, marker);
                Burst(mesh, origin, half, t, tint, mark.amount > 0f, 3, false);
            }
            else if (mark.kind == Kind.Impact)
            {
                Burst(mesh, origin, mark.size * 0.5f + Vector2.one * Mathf.Max(4f, mark.size.y * 0.18f), t, tint, mark.amount > 0f, 5, false);
            }
            else if (mark.kind == Kind.Result)
            {
                // The half-extent follows the target but is clamped to 35–110 wide and 28–100
                // high.
                Vector2 half = new Vector2(Mathf.Clamp(mark.size.x * 0.48f, 35f, 110f), Mathf.Clamp(mark.size.y * 0.45f, 28f, 100f));
                if (mark.amount > 0f)
                    tint = new Color(goldInk.r, goldInk.g, goldInk.b, goldInk.a * fade);
                int count = mark.amount == 0f ? 7 : 11;
                // An amount of exactly 2, as ShowVacation sets it, keeps the gold tint but draws
                // plain strokes instead of stars and paws.
                bool vacation = mark.amount == 2f;
                Burst(mesh, origin, half, t, tint, mark.amount > 0f && !vacation, count, mark.amount > 0f && !vacation);
                if (mark.amount < 0f)
                {
                    // Five faint discs spaced 13 units apart form a smoke band under a negative
                    // result.
                    Color smoke = tint;
                    smoke.a *= 0.1f;
                    for (int i = 0; i < 5; i++)
                        Disc(mesh, origin + new Vector2((i - 2) * 13f, Mathf.Sin(i * 3f) * 9f), new Vector2(22f, 13f), smoke);
                }
            }
            else
            {
                // Capacity marks use a fixed 20-unit radius: restored draws 4 items plus six
                // drifting ticks, lost draws 7 hooked strokes.
                Burst(mesh, origin, new Vector2(20f, 20f), t, tint, mark.amount > 0f, mark.amount > 0f ? 4 : 7, false);
                if (mark.amount > 0f)
                {
                    Color sparkle = neutralInk;
                    sparkle.a *= fade * (1f - t);
                    for (int i = 0; i < 6; i++)
                    {
                        float side = (i % 3 - 1) * 9f;
                        float start = i < 3 ? side : -side;
                        Vector2 drift = new Vector2((i % 2 == 0 ? -1f : 1f) * (11f + i * 3f), 10f - i * 4f);
                        Vector2 point = origin + new Vector2(side, start) + drift * t + Vector2.down * (12f * t * t);
                        Vector2 tick = new Vector2(2.2f, i < 3 ? 2.2f : -2.2f) * (1f - t * 0.6f);
                        Stroke(mesh, point - tick, point + tick, 1.7f, sparkle);
                    }
                }
                if (mark.amount < 0f)
                {
                    // The two diagonals of the X grow from their start corners over the first 30%
                    // of the lifetime.
                    float split = Mathf.Clamp01(t / 0.3f);
                    Stroke(mesh, origin + new Vector2(-13f, 15f), origin + Vector2.Lerp(new Vector2(-13f, 15f), new Vector2(13f, -15f), split), 2.5f, tint);
                    Stroke(mesh, origin + new Vector2(-13f, -15f), origin + Vector2.Lerp(new Vector2(-13f, -15f), new Vector2(13f, 15f), split), 2.2f, tint);
                }
            }
        }
    }

    /// <summary>
    /// Places count items around an ellipse whose radius grows by (8 + 25t)·effectScale, with each
    /// angle offset by 17° plus a sine jitter. For positive bursts, even indices get a star, or a
    /// paw when paws is set and i % 4 == 0. Odd indices, and every item of a negative burst, get a
    /// bent two-segment stroke.
    /// </summary>
    private void Burst(VertexHelper mesh, Vector2 origin, Vector2 radius, float t, Color tint, bool positive, int count, bool paws)
    {
        for (int i = 0; i < count; i++)
        {
            float angle = (i * 360f / count + 17f + Mathf.Sin(i * 4f) * 9f) * Mathf.Deg2Rad;
            Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Vector2 point = origin + Vector2.Scale(direction, radius + Vector2.one * (8f + t * 25f) * effectScale);
            // Items are 5 units when positive and 7 when negative, shrinking to 55% by the end of
            // the lifetime.
            float stroke = (positive ? 5f : 7f) * effectScale * (1f - t * 0.45f);
            if (positive && i % 2 == 0)
            {
                if (paws && i % 4 == 0)
                    Paw(mesh, point, stroke, tint);
                else
                    Star(mesh, point, stroke, angle + t, tint);
            }
            else
            {
                Vector2 start = point - direction * stroke * 0.45f;
                Vector2 end = point + direction * stroke;
                Vector2 hook = Vector2.Lerp(start, end, 0.45f) + new Vector2(-direction.y, direction.x) * (i % 2 == 0 ? 1.2f : -0.8f);
                Stroke(mesh, start, hook, 1.5f * effectScale, tint);
                Stroke(mesh, hook, end, 1.2f * effectScale, tint);
            }
        }
    }

    /// <summary>
    /// Traces ten segments that alternate between the full radius and 0.43 of it, giving a
    /// five-pointed star outline that returns to its start.
    /// </summary>
    private static void Star(VertexHelper mesh, Vector2 p, float size, float angle, Color tint)
    {
        Vector2 first = p + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * size;
        for (int i = 1; i <= 10; i++)
        {
            float a = angle + i * Mathf.PI / 5f;
            Vector2 next = p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * size * (i % 2 == 0 ? 1f : 0.43f);
            Stroke(mesh, first, next, 1.3f, tint);
            first = next;
        }
    }

    /// <summary>
    /// Draws one pad disc with four toe discs in an arc above it; the two middle toes sit highest.
    /// </summary>
    private static void Paw(VertexHelper mesh, Vector2 p, float size, Color tint)
    {
        Disc(mesh, p + Vector2.down * size * 0.15f, new Vector2(size * 0.6f, size * 0.48f), tint);
        for (int i = 0; i < 4; i++)
            Disc(mesh, p + new Vector2((i - 1.5f) * size * 0.46f, size * (0.5f + (0.5f - Mathf.Abs(i - 1.5f)) * 0.2f)), Vector2.one * size * 0.21f, tint);
    }

    /// <summary>
    /// Builds an 8-vertex ellipse as a fan of 6 triangles and skips nearly transparent tints.
    /// </summary>
    private static void Disc(VertexHelper mesh, Vector2 p, Vector2 radius, Color tint)
    {
        if (tint.a <= 0.001f)
            return;
        int first = mesh.currentVertCount;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI * 0.25f;
            mesh.AddVert(p + new Vector2(Mathf.Cos(angle) * radius.x, Mathf.Sin(angle) * radius.y), tint, Vector2.zero);
        }
        for (int i = 1; i < 7; i++)
            mesh.AddTriangle(first, first + i, first + i + 1);
    }

    /// <summary>
    /// Builds a quad of the given width centered on segment a–b.
    /// </summary>
    private static void Stroke(VertexHelper mesh, Vector2 a, Vector2 b, float width, Color tint)
    {
        Vector2 normal = new Vector2(a.y - b.y, b.x - a.x).normalized * width * 0.5f;
        if (tint.a <= 0.001f)
            return;
        int first = mesh.currentVertCount;
        mesh.AddVert(a - normal, tint, Vector2.zero);
        mesh.AddVert(a + normal, tint, Vector2.zero);
        mesh.AddVert(b + normal, tint, Vector2.zero);
        mesh.AddVert(b - normal, tint, Vector2.zero);
        mesh.AddTriangle(first, first + 1, first + 2);
        mesh.AddTriangle(first, first + 2, first + 3);
    }

    /// <summary>
    /// Fan triangulation, so the points must describe a convex polygon in order.
    /// </summary>
    private static void Polygon(VertexHelper mesh, Vector2[] points, Color tint)
    {
        if (tint.a <= 0.001f)
            return;
        int first = mesh.currentVertCount;
        for (int i = 0; i < points.Length; i++)
            mesh.AddVert(points[i], tint, Vector2.zero);
        for (int i = 1; i < points.Length - 1; i++)
            mesh.AddTriangle(first, first + i, first + i + 1);
    }
}

/// <summary>
/// Delegates mesh building to its owner and renders nothing when no owner is set.
/// </summary>
public class DailyReportInk : MaskableGraphic
{
    public DailyReportVFX Owner { get; set; }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        if (Owner != null)
            Owner.Draw(mesh);
        else
            mesh.Clear();
    }
}
