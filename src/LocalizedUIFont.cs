/*
 * Makes a TextMeshPro text use the font for its role from the localized font set. The font is
 * applied again whenever the localized asset changes, such as on a locale switch.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
[DisallowMultipleComponent, RequireComponent(typeof(TMP_Text))]
public sealed class LocalizedUIFont : MonoBehaviour
{
    public LocalizedFontRole role;
    [SerializeField] private LocalizedAsset<LocalizedFontSet> fonts = new LocalizedAsset<LocalizedFontSet>
    {
        TableReference = "UIFonts",
        TableEntryReference = "Interface"
    };
    private TMP_Text _text;
    /// <summary>
    /// The text component is cached before the handler is attached, so Apply can use it as soon as
    /// the asset arrives.
    /// </summary>
    private void OnEnable() { _text = GetComponent<TMP_Text>(); fonts.AssetChanged += Apply; }
    private void OnDisable() { fonts.AssetChanged -= Apply; }
    private void Apply(LocalizedFontSet set)
    {
        if (_text == null || set == null) return;
        TMP_FontAsset font = set.GetFont(role); if (font == null) return;
        _text.font = font;
        // Menu text uses the set's menu material when one is assigned; every other case uses the
        // chosen font's own material.
        _text.fontSharedMaterial = role == LocalizedFontRole.Menu && set.menuMaterial != null ? set.menuMaterial : font.material;
    }
}
