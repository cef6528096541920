/*
 * Captures text settings, ink colour and decoration sprites from one template button at
 * construction, then reapplies them to other menu content. ApplyText restyles text, MakeUnderline
 * builds an underline image, and Decorate uses both captured sprites to build a paw-and-underline
 * subtree aligned with a button's label. HideChrome and RestoreChrome share one list, so a restore
 * reactivates only the objects this instance deactivated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>Shared adapter for menu pages. It copies the fonts, inks, and hand
/// motifs from the existing title buttons into a supplied content page.</summary>
public sealed class MenuPageStyle
{
    /// <summary>
    /// These are filled once by the constructor; the sprites stay null when the template has no
    /// usable decoration, which later disables the images built from them.
    /// </summary>
    readonly TMP_FontAsset _font;
    readonly TMP_Text _templateText;
    readonly Material _material;
    readonly FontStyles _fontStyle;
    readonly float _characterSpacing, _wordSpacing, _lineSpacing;
    readonly Sprite _paw, _underline;
    readonly Color _pawColor, _underlineColor;
    readonly List<GameObject> _hiddenChrome = new List<GameObject>();

    public Color Ink { get; }
    public Color Accent { get; } = new Color(0.98f, 0.43f, 0.37f);
    public Color Muted { get; } = new Color(0.57f, 0.57f, 0.55f);

    public MenuPageStyle(Button template)
    {
        // The passed true means inactive children are searched too, so a hidden label still serves
        // as the source.
        var source = template.GetComponentInChildren<TMP_Text>(true);
        _templateText = source;
        _font = source.font;
        _material = source.fontSharedMaterial;
        _fontStyle = source.fontStyle;
        _characterSpacing = source.characterSpacing;
        _wordSpacing = source.wordSpacing;
        _lineSpacing = source.lineSpacing;
        Ink = source.color;

        var decoration = template.transform.Find("SelectionDecoration");
        // Without a SelectionDecoration child, both sprites and colours keep their defaults.
        if (decoration == null) return;
        foreach (var image in decoration.GetComponentsInChildren<Image>(true))
        {
            // Any image whose name contains "Paw" in any letter case becomes the paw; any other
            // image with a sprite becomes the underline; when several match, the last in hierarchy
            // order wins.
            if (image.name.IndexOf("Paw", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _paw = image.sprite; _pawColor = image.color;
            }
            else if (image.sprite != null)
            {
                _underline = image.sprite; _underlineColor = image.color;
            }
        }
    }

    public void ApplyText(TMP_Text text)
    {
        // The live template's font and material are preferred while the template exists; once it
        // is destroyed, Unity's null check fails and the cached values are used.
        text.font = _templateText != null ? _templateText.font : _font;
        text.fontSharedMaterial = _templateText != null
            ? _templateText.fontSharedMaterial : _material;
        text.fontStyle = _fontStyle;
        text.characterSpacing = _characterSpacing;
        text.wordSpacing = _wordSpacing;
        text.lineSpacing = _lineSpacing;
        text.color = Ink;
    }

    public MenuButtonDecoration Decorate(Button button, TMP_Text text,
        float pawSize = 28f, float underlineWidth = 140f)
    {
        if (button.TryGetComponent<Image>(out var image)) image.color = Color.clear;
        button.transition = Selectable.Transition.None;

        // Keep the exact text box and left inset. Move its own pivot to that
        // vertical centre so the generated hand motif begins at the text's
        // left edge.
        var textRect = text.rectTransform;
        // The pivot setter moves the rect, so the offsets are saved here and reassigned below to
        // keep the text box in place.
        var textMin = textRect.offsetMin;
        var textMax = textRect.offsetMax;
        textRect.pivot = new Vector2(0f, 0.5f);
        textRect.offsetMin = textMin;
        textRect.offsetMax = textMax;

        // The root copies the text rect's anchors, pivot and offsets, so its local space coincides
        // with the text box.
        var decorationRoot = Rect("SelectionDecoration", button.transform);
        decorationRoot.anchorMin = textRect.anchorMin;
        decorationRoot.anchorMax = textRect.anchorMax;
        decorationRoot.pivot = textRect.pivot;
        decorationRoot.offsetMin = textRect.offsetMin;
        decorationRoot.offsetMax = textRect.offsetMax;

        var paw = Rect("Paw", decorationRoot);
        paw.anchorMin = paw.anchorMax = new Vector2(0f, 0.5f);
        // With the default pawSize of 28, the paw's centre sits 22.4 units left of the text, so
        // the icon spans -36.4 to -8.4 and ends just before the text.
        paw.anchoredPosition = new Vector2(-pawSize * 0.80f, 0f); paw.sizeDelta = Vector2.one * pawSize;
        var pawImage = paw.gameObject.AddComponent<Image>();
        pawImage.sprite = _paw; pawImage.color = _pawColor; pawImage.preserveAspect = true;
        pawImage.raycastTarget = false; pawImage.enabled = _paw != null;

        var line = MakeUnderline(decorationRoot, "Underline");
        var r = line.rectTransform;
        // The underline pins to the text box's bottom-left corner, starting at the text's left
        // edge, 1 unit up and 6 units tall.
        r.anchorMin = r.anchorMax = Vector2.zero;
        r.pivot = new Vector2(0f, 0.5f);
        r.anchoredPosition = new Vector2(0f, 1f); r.sizeDelta = new Vector2(underlineWidth, 6f);
        var deco = button.gameObject.AddComponent<MenuButtonDecoration>();
        deco.Initialize(decorationRoot, textRect);
        return deco;
    }

    /// <summary>Hides the logo, title, and daily plans widgets beside the source
    /// page; they are remembered so they can be restored later.</summary>
    public void HideChrome(Transform originalPage)
    {
        var canvas = originalPage.GetComponentInParent<Canvas>();
        // The logo is looked up as a direct child of the nearest Canvas; the title and plans
        // widgets are looked up as siblings of the page.
        Remember(canvas != null ? canvas.transform.Find("Logo") : null);
        if (originalPage.parent == null) return;
        Remember(originalPage.parent.Find("Title"));
        Remember(originalPage.parent.Find("DailyPlans_Pause"));
    }

    public void RestoreChrome()
    {
        foreach (var item in _hiddenChrome)
            if (item != null) item.SetActive(true);
        // Clearing lets a later HideChrome start a fresh list.
        _hiddenChrome.Clear();
    }

    void Remember(Transform item)
    {
        // Missing, already inactive or already listed objects are skipped, so RestoreChrome never
        // activates something that was hidden before this call.
        if (item == null || !item.gameObject.activeSelf ||
            _hiddenChrome.Contains(item.gameObject)) return;
        _hiddenChrome.Add(item.gameObject);
        item.gameObject.SetActive(false);
    }

    public Image MakeUnderline(Transform parent, string name)
    {
        var image = Rect(name, parent).gameObject.AddComponent<Image>();
        image.sprite = _underline; image.color = _underlineColor;
        // An Image with no sprite draws a plain coloured rectangle, so it is disabled when no
        // underline sprite was captured.
        image.raycastTarget = false; image.enabled = _underline != null;
        return image;
    }

    static RectTransform Rect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // Passing false keeps the new rect's default local placement instead of preserving a world
        // position; the layer is copied so the parent canvas draws it.
        rect.SetParent(parent, false);
        rect.gameObject.layer = parent.gameObject.layer;
        return rect;
    }
}
