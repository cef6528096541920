/*
 * Builds one side character from authored part lists by picking a species (head, face renderer,
 * optional fixed body and extra parts) and a common outfit. Only those GameObjects among the
 * listed parts stay active. Awake either rolls a random selection or applies the serialized one.
 * Skin color goes into per-slot property blocks on slots using the skin material. The expression
 * is set by writing atlas column and line values into each active face renderer's block, and an
 * animated cell takes precedence over the base one per axis.
 */
using System;
using UnityEngine;

/// <summary>
/// Selects exactly one head/face pair and one body composition in Awake.
/// Tints only the shared skin material and switches a face material's existing expression properties.
/// </summary>
[DisallowMultipleComponent]
public sealed class SideCharacterAppearance : MonoBehaviour
{
    /// <summary>
    /// One species variant, usable only when both head and face are assigned (IsUsable). A non-null
    /// fixedBody replaces the common outfit, and a non-empty skinColors overrides the shared
    /// palette during randomization.
    /// </summary>
    [Serializable]
    public sealed class Species
    {
        public string name;
        public GameObject head;
        public Renderer face;
        [Tooltip("Optional special body. Empty = choose from the common outfits.")]
        public GameObject fixedBody;
        public bool allowRandom = true;
        [Tooltip("Parts exclusive to this variant, e.g. Sullivan's hair.")]
        public GameObject[] extraParts = Array.Empty<GameObject>();
        [Tooltip("Optional species-specific palette. Empty = use the common palette.")]
        public Color[] skinColors = Array.Empty<Color>();
    }

    /// <summary>
    /// A common outfit, eligible for random picks only with a non-null body and allowRandom set.
    /// </summary>
    [Serializable]
    public sealed class Costume
    {
        public string name;
        public GameObject body;
        public bool allowRandom = true;
    }

    [Serializable]
    public struct Face
    {
        public string name;
        [Min(0)] public int column;
        [Min(0)] public int line;
    }

    [Header("Selection")]
    [Tooltip("Use the selection below at startup instead of rolling a new character. Suitable for Sullivan and authored events.")]
    [SerializeField] private bool manualSettings;
    /// <summary>
    /// Indices into species and outfits; randomization overwrites both, and ApplyAppearance rejects
    /// out-of-range values with a warning.
    /// </summary>
    [SerializeField, Min(0)] private int speciesIndex;
    [SerializeField, Min(0)] private int outfitIndex;
    [SerializeField, Min(0)] private int faceColumn;
    [SerializeField, Min(0)] private int faceLine;
    [SerializeField] private Color skinColor = Color.white;
    [Tooltip("Choose a base expression instead of the face material's default. SideCharacterFaceController can temporarily override it during animations.")]
    [SerializeField] private bool overrideFace = true;

    [Header("Variants")]
    [SerializeField] private Species[] species = Array.Empty<Species>();
    [SerializeField] private Costume[] outfits = Array.Empty<Costume>();

    [Header("Materials")]
    [Tooltip("Only slots using this material are tinted. Clothes, hair and eyes keep their own colors.")]
    [SerializeField] private Material skinMaterial;
    [SerializeField] private Color[] skinColors = { Color.white };
    [Tooltip("Only these atlas cells participate in randomization. Do not include blink frames unless intended.")]
    [SerializeField] private Face[] randomFaces =
    {
        new() { name = "Neutral", column = 0, line = 0 },
        new() { name = "Calm", column = 3, line = 0 },
        new() { name = "Smile", column = 5, line = 0 },
        new() { name = "Interested", column = 8, line = 0 }
    };

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColumnId = Shader.PropertyToID("_CurrentRow");
    private static readonly int LineId = Shader.PropertyToID("_CurrentLine");
    private static readonly int DepressionId = Shader.PropertyToID("_DepressionLine");
    private static readonly int ColumnsId = Shader.PropertyToID("_Rows");
    private static readonly int LinesId = Shader.PropertyToID("_Lines");
    private MaterialPropertyBlock properties;
    /// <summary>
    /// Each face renderer's property block as it was before ApplyFace changed it, so RestoreFaces
    /// can put it back before the next write or on destroy.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Renderer, MaterialPropertyBlock> originalFaces = new();
    /// <summary>
    /// -1 means the axis is not animated and falls back to the base selection.
    /// </summary>
    private int animatedFaceColumn = -1;
    private int animatedFaceLine = -1;

    private void Awake()
    {
        if (manualSettings) ApplyAppearance();
        else RandomizeAppearance();
    }

    public void RandomizeAppearance()
    {
        int chosenSpecies = PickSpecies();
        if (chosenSpecies < 0) { Debug.LogWarning($"{nameof(SideCharacterAppearance)}: no usable species enabled for randomization.", this); return; }

        var variant = species[chosenSpecies];
        // A fixed body ignores outfits, so the current outfitIndex is kept instead of rolling one.
        int chosenOutfit = variant.fixedBody != null ? outfitIndex : PickOutfit();
        if (variant.fixedBody == null && chosenOutfit < 0) { Debug.LogWarning($"{nameof(SideCharacterAppearance)}: no usable common outfit enabled for randomization.", this); return; }

        speciesIndex = chosenSpecies;
        outfitIndex = chosenOutfit;

        // The species palette wins over the common palette only when it has at least one color;
        // with both empty, skinColor keeps its previous value.
        var colors = variant.skinColors != null && variant.skinColors.Length > 0 ? variant.skinColors : skinColors;
        if (colors != null && colors.Length > 0) skinColor = colors[UnityEngine.Random.Range(0, colors.Length)];
        // With overrideFace off, no cell is rolled and ApplyFace reads the renderer's or
        // material's own values instead.
        if (overrideFace && randomFaces != null && randomFaces.Length > 0)
        {
            var face = randomFaces[UnityEngine.Random.Range(0, randomFaces.Length)];
            faceColumn = face.column; faceLine = face.line;
        }
        ApplyAppearance();
    }

    public void ApplyAppearance()
    {
        // Requiring a usable species is what lets the visible set below read face.gameObject
        // without a null check.
        if (species == null || speciesIndex < 0 || speciesIndex >= species.Length || !IsUsable(species[speciesIndex]))
        {
            Debug.LogWarning($"{nameof(SideCharacterAppearance)}: selected species has no head or face.", this);
            return;
        }

        var chosenSpecies = species[speciesIndex];
        var body = chosenSpecies.fixedBody;
        // Outfits are consulted only when the species has no fixed body; a missing outfit entry or
        // body ends with the warning below.
        if (body == null && outfits != null && outfitIndex >= 0 && outfitIndex < outfits.Length)
            body = outfits[outfitIndex]?.body;
        if (body == null)
        {
            Debug.LogWarning($"{nameof(SideCharacterAppearance)}: selected outfit has no body.", this);
            return;
        }

        // Holds exactly the parts to keep; every listed part of every species and outfit is
        // compared against it, and the rest are switched off.
        var visible = new System.Collections.Generic.HashSet<GameObject> { chosenSpecies.head, chosenSpecies.face.gameObject, body };
        if (chosenSpecies.extraParts != null) foreach (var part in chosenSpecies.extraParts) if (part != null) visible.Add(part);

        foreach (var variant in species)
        {
            if (variant == null) continue;
            SetPart(variant.head, visible);
            SetPart(variant.face != null ? variant.face.gameObject : null, visible);
            SetPart(variant.fixedBody, visible);
            if (variant.extraParts != null) foreach (var part in variant.extraParts) SetPart(part, visible);
        }
        if (outfits != null) foreach (var outfit in outfits) if (outfit != null) SetPart(outfit.body, visible);
        RefreshAppearanceMaterials();
    }

    /// <summary>
    /// Reapplies material properties after the GameObject becomes visible again.
    /// </summary>
    public void RefreshAppearanceMaterials()
    {
        ApplySkin();
        RefreshFace();
    }

    /// <summary>
    /// Switches a dressing face atlas. The target face material must provide
    /// _CurrentRow, _CurrentLine, _Rows and _Lines numeric properties.
    /// </summary>
    public void SetFace(int column, int line)
    {
        overrideFace = true;
        faceColumn = Mathf.Max(0, column);
        faceLine = Mathf.Max(0, line);
        RefreshFace();
    }

    /// <summary>
    /// Runtime-only channel for momentary expressions. Negative values release
    /// their axis. This never changes the selected face or swaps materials.
    /// </summary>
    public void SetAnimatedFace(int column, int line)
    {
        // Any negative input collapses to -1, so (-5, 2) and (-1, 2) count as the same state and
        // skip the refresh.
        column = Mathf.Max(-1, column);
        line = Mathf.Max(-1, line);
        if (animatedFaceColumn == column && animatedFaceLine == line) return;
        animatedFaceColumn = column;
        animatedFaceLine = line;
        RefreshFace();
    }

    public void ClearAnimatedFace() => SetAnimatedFace(-1, -1);

    private void RefreshFace()
    {
        // Restoring first makes the block captured in ApplyFace the unmodified one; otherwise a
        // second refresh would save the already-changed block as the original.
        RestoreFaces();
        // With neither a base override nor an animated axis, faces are left with their own
        // restored property blocks.
        if ((!overrideFace && animatedFaceColumn < 0 && animatedFaceLine < 0) || species == null) return;
        var refreshed = new System.Collections.Generic.HashSet<Renderer>();
        foreach (var variant in species)
            if (variant?.face != null && variant.face.gameObject.activeSelf && refreshed.Add(variant.face)) ApplyFace(variant.face);
    }

    private static bool IsUsable(Species entry) => entry != null && entry.head != null && entry.face != null;
    /// <summary>
    /// Single-pass uniform pick: the n-th eligible entry replaces the result with chance 1/n. With
    /// three eligible entries, the first is taken, the second replaces it with 1/2 and the third
    /// with 1/3, leaving each at 1/3. Returns -1 when none qualify.
    /// </summary>
    private int PickSpecies() { int result = -1, count = 0; if (species != null) for (int i = 0; i < species.Length; i++) if (IsUsable(species[i]) && species[i].allowRandom && UnityEngine.Random.Range(0, ++count) == 0) result = i; return result; }
    private int PickOutfit() { int result = -1, count = 0; if (outfits != null) for (int i = 0; i < outfits.Length; i++) if (outfits[i] != null && outfits[i].body != null && outfits[i].allowRandom && UnityEngine.Random.Range(0, ++count) == 0) result = i; return result; }
    private static void SetPart(GameObject part, System.Collections.Generic.HashSet<GameObject> visible) { if (part != null && part.activeSelf != visible.Contains(part)) part.SetActive(visible.Contains(part)); }

    private void ApplySkin()
    {
        if (skinMaterial == null) return;
        properties ??= new MaterialPropertyBlock();
        Color color = skinColor; color.a = 1f;
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                // Comparison is by reference to the shared material, so an instanced copy of the
                // skin material is not tinted.
                if (materials[slot] != skinMaterial || !materials[slot].HasProperty(BaseColorId)) continue;
                // Reading the slot's existing block first keeps its other properties and changes
                // only _BaseColor.
                renderer.GetPropertyBlock(properties, slot);
                properties.SetColor(BaseColorId, color);
                renderer.SetPropertyBlock(properties, slot);
            }
        }
    }

    private void ApplyFace(Renderer face)
    {
        var material = face.sharedMaterial;
        if (material == null || !material.HasProperty(ColumnId) || !material.HasProperty(LineId)) return;
        var original = new MaterialPropertyBlock();
        face.GetPropertyBlock(original);
        originalFaces[face] = original;
        properties ??= new MaterialPropertyBlock();
        face.GetPropertyBlock(properties);
        // Atlas size defaults to 10 columns and 5 lines when the material lacks _Rows or _Lines,
        // and is never below 1.
        int columns = material.HasProperty(ColumnsId) ? Mathf.Max(1, Mathf.RoundToInt(material.GetFloat(ColumnsId))) : 10;
        int lines = material.HasProperty(LinesId) ? Mathf.Max(1, Mathf.RoundToInt(material.GetFloat(LinesId))) : 5;
        // Per axis the order is: animated value, then the override selection, then the cell
        // already in the renderer's block, then the material's own value.
        int column = animatedFaceColumn >= 0 ? animatedFaceColumn : overrideFace ? faceColumn : Mathf.RoundToInt(properties.HasFloat(ColumnId) ? properties.GetFloat(ColumnId) : material.GetFloat(ColumnId));
        int line = animatedFaceLine >= 0 ? animatedFaceLine : overrideFace ? faceLine : Mathf.RoundToInt(properties.HasFloat(LineId) ? properties.GetFloat(LineId) : material.GetFloat(LineId));
        properties.SetFloat(ColumnId, Mathf.Clamp(column, 0, columns - 1));
        properties.SetFloat(LineId, Mathf.Clamp(line, 0, lines - 1));
        properties.SetFloat(DepressionId, 0f);
        face.SetPropertyBlock(properties);
    }

    private void RestoreFaces()
    {
        foreach (var entry in originalFaces)
            if (entry.Key != null) entry.Key.SetPropertyBlock(entry.Value.isEmpty ? null : entry.Value);
        originalFaces.Clear();
    }
    private void OnDestroy() => RestoreFaces();
}
