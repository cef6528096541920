/*
 * A supply pack that also shows one cell of a logo atlas and reports its own install interaction
 * type. Every time the box is enabled, after the base OnEnable has run, the chosen line and column
 * are written into a per-renderer property block for a single material slot. The shared material
 * itself is never changed.
 */
using UnityEngine;

public sealed class FurnitureBox : SupplyPack
{
    [SerializeField] private string variantId;

    [Header("Logo atlas")]
    [SerializeField] private Renderer logoRenderer;

    [Tooltip("Leave empty to use the atlas assigned to the shared material.")]
    [SerializeField] private Texture2D atlasOverride;

    [Tooltip("Zero is the top line.")]
    [SerializeField, Min(0)] private int line;

    [Tooltip("Zero is the leftmost column.")]
    [SerializeField, Min(0)] private int column;

    private static readonly int CurrentLine = Shader.PropertyToID("_CurrentLine");
    private static readonly int CurrentColumn = Shader.PropertyToID("_CurrentRow");
    private static readonly int TextureId = Shader.PropertyToID("_Texture");

    [SerializeField] private InteractionType installType = InteractionType.ReplaceChair;
    [SerializeField, Min(0)] private int logoMaterialIndex = 1;

    public string VariantId => variantId;
    public override InteractionType usingInteractType => installType;

    protected override void OnEnable()
    {
        base.OnEnable();
        ApplyLogo();
    }

    private void ApplyLogo()
    {
        // this == null also catches a destroyed Unity object.
        if (this == null || logoRenderer == null)
            return;
        Material[] materials = logoRenderer.sharedMaterials;
        // An out-of-range slot, or a material that lacks either index property, makes this a
        // silent no-op.
        if (logoMaterialIndex < 0 || logoMaterialIndex >= materials.Length)
            return;
        Material material = materials[logoMaterialIndex];
        if (material == null || !material.HasProperty(CurrentLine) || !material.HasProperty(CurrentColumn))
            return;

        MaterialPropertyBlock block = new MaterialPropertyBlock();
        // Reads the existing block first, so other per-renderer overrides on that slot are kept.
        logoRenderer.GetPropertyBlock(block, logoMaterialIndex);
        block.SetFloat(CurrentLine, line);
        block.SetFloat(CurrentColumn, column);
        // Without an override, the shared material's _Texture is copied into the block. If neither
        // texture exists, the texture is left untouched.
        Texture atlas = atlasOverride != null ? atlasOverride : material.GetTexture(TextureId);
        if (atlas != null)
            block.SetTexture(TextureId, atlas);
        logoRenderer.SetPropertyBlock(block, logoMaterialIndex);
    }
}
