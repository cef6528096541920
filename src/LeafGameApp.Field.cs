using UnityEngine;

/// <summary>The field half of the leaf game: field layout from its seed, experience and levels,
/// and the per-frame presentation (loading, fill, flying leaves, the switch to the next field).</summary>
public sealed partial class LeafGameApp
{
    /// <summary>
    /// Lays out the current field. A field with no leaves left (Remaining below 0) gets a new seed
    /// and a full pile; a resumed field keeps its seed, so the same leaves come back in the same
    /// places. The pool grows to the field's size first.
    /// </summary>
    private void PrepareField()
    {
        int size = FieldSize(Field);
        if (Remaining < 0 || Remaining > size)
        {
            FieldSeed = _visualRandom.Next(1, int.MaxValue);
            Remaining = size;
        }
        while (_pool.Count < size) CreateLeaf();
        _flying.Clear();
        var random = new System.Random(FieldSeed);
        Rect area = window.rect;
        float minX = area.xMin + playfieldPadding.x, maxX = area.xMax - playfieldPadding.x;
        float minY = area.yMin + playfieldPadding.y, maxY = area.yMax - playfieldPadding.y;
        for (int i = 0; i < _pool.Count; i++)
        {
            Leaf leaf = _pool[i];
            leaf.image.gameObject.SetActive(false);
            if (i >= size) continue;
            RectTransform layer = leafLayers[random.Next(leafLayers.Length)];
            if (leaf.rect.parent != layer) leaf.rect.SetParent(layer, false);
            leaf.image.sprite = leafSprites[random.Next(leafSprites.Length)];
            float length = Range(random, leafSize.x, leafSize.y);
            leaf.rect.sizeDelta = new Vector2(length, length);
            leaf.rect.anchoredPosition = new Vector2(Range(random, minX, Mathf.Max(minX, maxX)), Range(random, minY, Mathf.Max(minY, maxY)));
            leaf.rect.localRotation = Quaternion.Euler(0f, 0f, Range(random, 0f, 360f));
            leaf.rect.localScale = Vector3.one;
            leaf.image.color = leaf.color;
        }
    }

    /// <summary>
    /// Adds experience; each full level's worth raises the level, with feedback for each.
    /// </summary>
    private void AddXp(int amount)
    {
        Experience = (int)System.Math.Min(int.MaxValue, (long)Experience + Mathf.Max(0, amount));
        while (Experience >= XpRequired(Level) && Level < int.MaxValue)
        {
            Experience -= XpRequired(Level);
            Level++;
            feedback?.ShowLevelUp(Level);
        }
    }

    private void Update()
    {
        if (!_running) return;
        float dt = Time.unscaledDeltaTime;
        if (_presentation != Presentation.Playing) UpdatePresentation(dt);
        UpdateFlyingLeaves(dt);
        if (xpFill != null) xpFill.fillAmount = Mathf.MoveTowards(xpFill.fillAmount, _targetXp, dt * 2f);
        if (_nextFieldTime <= 0f) return;
        _nextFieldTime -= dt;
        if (_nextFieldTime > 0f) return;
        _nextFieldTime = 0f;
        // The cleared field gives way to the next one, which fills in like a fresh game.
        Field++;
        Remaining = -1;
        PrepareField();
        SelectBackground();
        RefreshLabels();
        feedback?.ShowFieldTransition();
        BeginFieldReveal();
    }

    private void UpdateFlyingLeaves(float dt)
    {
        for (int i = _flying.Count - 1; i >= 0; i--)
        {
            Leaf leaf = _flying[i];
            leaf.age += dt;
            float t = Mathf.Clamp01(leaf.age / Mathf.Max(.01f, leaf.duration));
            // Thrown up and sideways, then falling, spinning and fading out.
            leaf.rect.anchoredPosition = leaf.origin + leaf.velocity * leaf.age + new Vector2(0f, -260f * leaf.age * leaf.age);
            leaf.rect.localRotation = Quaternion.Euler(0f, 0f, leaf.angle + leaf.spin * leaf.age);
            Color color = leaf.color;
            color.a *= 1f - t;
            leaf.image.color = color;
            if (t < 1f) continue;
            leaf.image.gameObject.SetActive(false);
            leaf.image.color = leaf.color;
            _flying.RemoveAt(i);
        }
    }
}
