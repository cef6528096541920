/*
 * Asset that holds one TextMeshPro font per UI role, plus a material for menu text. GetFont maps a
 * role to its font, and any role not listed gets the ui font.
 */
using TMPro;
using UnityEngine;
[CreateAssetMenu(menuName = "Localization/UI font set")]
public sealed class LocalizedFontSet : ScriptableObject
{
    public TMP_FontAsset ui, menu, paper, computer, computerHeading; public Material menuMaterial;
    public TMP_FontAsset GetFont(LocalizedFontRole role) => role switch
    {
        LocalizedFontRole.Menu => menu, LocalizedFontRole.Paper => paper, LocalizedFontRole.Computer => computer,
        LocalizedFontRole.ComputerHeading => computerHeading, _ => ui
    };
}
