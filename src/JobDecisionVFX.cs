/*
 * Draws a brief stamp effect as a UI mesh over its rect: a tinted flash fill, a thin outline, an
 * optional 9x9 pixel glyph and a spray of square particles, all fading out over Duration. Play
 * resets the clock and re-rolls particle motion; Update advances the time and marks the mesh dirty
 * each frame; OnPopulateMesh rebuilds every quad from the elapsed time alone. Every quad goes
 * through Quad, which clips it to the rect and multiplies in the Graphic's color.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Small pixel-stamp flash played over a result card.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public class JobDecisionVFX : UnityEngine.UI.MaskableGraphic {
    [SerializeField] bool correct = true;
    [SerializeField, Min(0.08f)] float duration = 0.24f;
    [SerializeField] Color flashColor = new Color(0.42f, 0.62f, 0.38f, 0.08f);
    [SerializeField] Color symbolColor = new Color(0.27f, 0.45f, 0.22f, 1f);
    [SerializeField, Min(0)] float outlineWidth = 1f;
    [SerializeField, Range(0, 1)] float outlineOpacity = 0.4f;
    [SerializeField] bool showSymbol;
    [SerializeField, Min(8)] float symbolSize = 45f;
    [SerializeField] Vector2 symbolPosition = new Vector2(0.75f, 0.6f);
    [SerializeField, Range(0, 20)] int pixelCount = 7;
    [SerializeField] bool destroyOnComplete = true;

    /// <summary>
    /// Glyph rows run top to bottom; each '#' becomes one filled cell, and any other character is
    /// left empty.
    /// </summary>
    static readonly string[] Check = {
        ".........",
        ".......##",
        "......##.",
        ".....##..",
        "#...##...",
        "##.##....",
        ".###.....",
        "..#......",
        "........."
    };
    static readonly string[] Cross = {
        "##.....##",
        ".##...##.",
        "..##.##..",
        "...###...",
        "....#....",
        "...###...",
        "..##.##..",
        ".##...##.",
        "##.....##"
    };

    /// <summary>
    /// Sized to the maximum pixelCount (20), so all slots are filled on each Play and the drawn
    /// count never exceeds them.
    /// </summary>
    readonly Vector2[] _velocities = new Vector2[20];
    readonly float[] _sizes = new float[20];
    readonly System.Random _visualRandom = new System.Random();
    /// <summary>
    /// Remembered so that re-enabling replays from the last origin given to Play.
    /// </summary>
    Vector2 _origin = new Vector2(0.85f, 0.15f);
    float _strength = 1f, _elapsed;
    bool _playing;
    public float Duration => Mathf.Max(0.08f, duration);

    protected override void OnEnable() {
        base.OnEnable();
        raycastTarget = false;
        // Enabling the component starts the effect immediately.
        Play(_origin);
    }

    public void Play(Vector2 normalizedOrigin, float strength = 1f) {
        _origin = new Vector2(Mathf.Clamp01(normalizedOrigin.x), Mathf.Clamp01(normalizedOrigin.y));
        _strength = Mathf.Clamp01(strength);
        _elapsed = 0;
        _playing = true;
        var visualRandom = _visualRandom;
        for (var i = 0; i < _velocities.Length; i++) {
            // Correct decisions throw particles upward (x in -60..60, y in 45..120); wrong ones
            // drop them (x in -24..24, y in -60..-15).
            _velocities[i] = correct
                ? new Vector2((float)visualRandom.NextDouble() * 120f - 60f, 45f + (float)visualRandom.NextDouble() * 75f)
                : new Vector2((float)visualRandom.NextDouble() * 48f - 24f, -15f - (float)visualRandom.NextDouble() * 45f);
            // Next(3) yields 0 to 2, so particle sizes are 2, 3 or 4 units.
            _sizes[i] = 2f + visualRandom.Next(3);
        }
        SetVerticesDirty();
    }

    void Update() {
        // A zero delta time (for example a paused time scale) freezes the effect.
        if (!_playing || Time.deltaTime <= 0) return;
        _elapsed += Time.deltaTime;
        if (_elapsed >= Duration) {
            _playing = false;
            if (destroyOnComplete) Destroy(gameObject);
        }
        // Still dirtied after stopping so the next rebuild sees _playing false and clears the
        // mesh.
        SetVerticesDirty();
    }

    protected override void OnDisable() {
        _playing = false;
        base.OnDisable();
    }

    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh) {
        mesh.Clear();
        if (!_playing) return;
        var area = rectTransform.rect;
        var normalizedElapsed = Mathf.Clamp01(_elapsed / Duration);
        // Fades in over the first 0.035 seconds to avoid a hard pop.
        var opacity = Mathf.Clamp01(_elapsed / 0.035f);
        var fade = 1f - Mathf.SmoothStep(0, 1, normalizedElapsed);
        var flash = flashColor;
        flash.a *= opacity * fade * _strength;
        Quad(mesh, area, area, flash);
        // Capped at half the shorter side so opposite strips can't overlap; the side strips skip
        // the top and bottom strips to avoid double-blending corners.
        var width = Mathf.Min(outlineWidth, Mathf.Min(area.width, area.height) * 0.5f);
        var outline = symbolColor;
        outline.a *= outlineOpacity * opacity * fade * _strength;
        if (width > 0) {
            Quad(mesh, area, new Rect(area.xMin, area.yMin, area.width, width), outline);
            Quad(mesh, area, new Rect(area.xMin, area.yMax - width, area.width, width), outline);
            Quad(mesh, area, new Rect(area.xMin, area.yMin + width, width, area.height - 2f * width), outline);
            Quad(mesh, area, new Rect(area.xMax - width, area.yMin + width, width, area.height - 2f * width), outline);
        }
        if (showSymbol) {
            // Glyph is fit inside 35% of the width and 50% of the height, split into 9 cells,
            // never below 1 unit per cell.
            var cell = Mathf.Max(1, Mathf.Min(symbolSize, Mathf.Min(area.width * 0.35f, area.height * 0.5f)) / 9f);
            // Starts 15% larger and shrinks to full size over 0.08 seconds for a stamping feel.
            cell *= Mathf.Lerp(1.15f, 1f, Mathf.Clamp01(_elapsed / 0.08f));
            var center = new Vector2(Mathf.Lerp(area.xMin, area.xMax, symbolPosition.x),
                Mathf.Lerp(area.yMin, area.yMax, symbolPosition.y));
            // Full until 45% of the duration, then linear to zero; at 70% this is 0.3 / 0.55 ≈
            // 0.55.
            var symbolOpacity = opacity * Mathf.Clamp01((1f - normalizedElapsed) / 0.55f) * _strength;
            var glyph = correct ? Check : Cross;
            var shadow = new Color(0.16f, 0.12f, 0.08f, symbolOpacity * 0.55f);
            // Dark copy offset one unit right and down, drawn first so the real glyph covers it.
            Glyph(mesh, area, glyph, center + new Vector2(1f, -1f), cell, shadow);
            var stamp = symbolColor;
            stamp.a *= symbolOpacity;
            Glyph(mesh, area, glyph, center, cell, stamp);
        }
        var origin = new Vector2(Mathf.Lerp(area.xMin, area.xMax, _origin.x), Mathf.Lerp(area.yMin, area.yMax, _origin.y));
        // Strength scales the particle count, e.g. 7 × 0.6 = 4.2 rounds to 4.
        var count = Mathf.Clamp(Mathf.RoundToInt(pixelCount * _strength), 0, _velocities.Length);
        for (var i = 0; i < count; i++) {
            // Ballistic path: launch velocity plus a downward pull growing with elapsed time
            // squared; positions are rounded to whole units for a pixel look.
            var position = origin + _velocities[i] * _elapsed + Vector2.down * (160f * _elapsed * _elapsed);
            var size = _sizes[i];
            var color = symbolColor;
            color.a *= fade * _strength;
            Quad(mesh, area, new Rect(Mathf.Round(position.x), Mathf.Round(position.y), size, size), color);
        }
    }

    void Glyph(UnityEngine.UI.VertexHelper mesh, Rect area, string[] glyph, Vector2 center, float cell, Color tint) {
        for (var row = 0; row < glyph.Length; row++)
            for (var column = 0; column < glyph[row].Length; column++)
                if (glyph[row][column] == '#')
                    Quad(mesh, area, new Rect(center.x + (column - 4.5f) * cell,
                        center.y + (3.5f - row) * cell, cell, cell), tint);
    }

    void Quad(UnityEngine.UI.VertexHelper mesh, Rect clip, Rect quad, Color tint) {
        // Invisible or fully clipped quads add no vertices.
        if (tint.a <= 0) return;
        var xMin = Mathf.Max(clip.xMin, quad.xMin);
        var xMax = Mathf.Min(clip.xMax, quad.xMax);
        var yMin = Mathf.Max(clip.yMin, quad.yMin);
        var yMax = Mathf.Min(clip.yMax, quad.yMax);
        if (xMin >= xMax || yMin >= yMax) return;
        var index = mesh.currentVertCount;
        var vertex = UnityEngine.UIVertex.simpleVert;
        vertex.color = tint * color;
        vertex.position = new Vector3(xMin, yMin); mesh.AddVert(vertex);
        vertex.position = new Vector3(xMin, yMax); mesh.AddVert(vertex);
        vertex.position = new Vector3(xMax, yMax); mesh.AddVert(vertex);
        vertex.position = new Vector3(xMax, yMin); mesh.AddVert(vertex);
        mesh.AddTriangle(index, index + 1, index + 2);
        mesh.AddTriangle(index, index + 2, index + 3);
    }
}
