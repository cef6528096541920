/*
 * Attach puts this component on the settings page's parent and runs Build, which clones a template
 * button into VSync and frame-rate selectors, adds a VSync note after the language row, then turns
 * off both pages' automatic layout so rows are placed by hand. RefreshText runs when display
 * settings or the language change: it updates the labels, shows the note only while VSync is on,
 * and then calls RefreshLayout and RefreshNavigation. RefreshLayout stacks the active rows, scales
 * each page down to fit its parent, and records the parent size and active main-row count.
 * LateUpdate compares these each frame and lays out again when either changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Adds controls and adaptive measurements around the authored menu pages.
/// The source layout keeps its original panels, buttons, fonts, and slider. This
/// component receives those objects, inserts persistent display choices after
/// Interface language, and rescales each page to its host's actual safe width.</summary>
public sealed class MenuSettingsLayout : MonoBehaviour
{
    /// <summary>
    /// _lastParentSize and _mainActiveCount are snapshots taken by RefreshLayout for LateUpdate to
    /// compare against.
    /// </summary>
    RectTransform _main, _page;
    Slider _volume;
    DisplaySettings _settings;
    DisplayOptionSelector _vsync, _fps;
    TMPro.TMP_Text _note;
    bool _pause;
    Vector2 _lastParentSize;
    int _mainActiveCount;

    public static MenuSettingsLayout Attach(GameObject mainPage, GameObject settingsPage,
        Slider masterVolume, bool pauseMenu = false, DisplaySettings settings = null)
    {
        // The settings page must have a parent; the component and its LateUpdate check live there.
        var layout = settingsPage.transform.parent.gameObject.AddComponent<MenuSettingsLayout>();
        layout._main = (RectTransform)mainPage.transform;
        layout._page = (RectTransform)settingsPage.transform;
        layout._volume = masterVolume;
        layout._pause = pauseMenu;
        // A null settings argument falls back to DisplaySettings.Current.
        layout._settings = settings ?? DisplaySettings.Current;

        if (!pauseMenu)
        {
            var scaler = mainPage.GetComponentInParent<CanvasScaler>();
            if (scaler != null)
            {
                // Outside the pause menu the canvas scales by width and height equally, a 0.5
                // blend.
                scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                scaler.matchWidthOrHeight = 0.5f;
            }
        }

        // Build must run before RefreshText is subscribed and called, since RefreshText reads the
        // rows Build creates.
        layout.Build();
        layout._settings.Changed += layout.RefreshText;
        GameLocalization.Changed += layout.RefreshText;
        layout.RefreshText();
        return layout;
    }

    void Build()
    {
        // The first Button under the page, including inactive ones, that is neither a
        // LanguageSelector nor named ControlsButton is cloned; First throws if there is none.
        var model = _page.GetComponentsInChildren<Button>(true)
            .First(b => b is not LanguageSelector && b.name != "ControlsButton");
        // New rows follow the language selector: if it is at sibling index 2, VSync goes to 3, the
        // frame-rate row to 4 and the note to 5.
        int index = _page.GetComponentInChildren<LanguageSelector>(true).transform.GetSiblingIndex() + 1;
        _vsync = MakeOption(model, "VSync", true, index++);
        _fps = MakeOption(model, "FrameRateLimit", false, index++);

        var noteObject = new GameObject("VSyncNote", typeof(RectTransform));
        // The object stays inactive until its components are configured, so they are enabled only
        // after their settings are in place.
        noteObject.SetActive(false);
        noteObject.transform.SetParent(_page, false);
        noteObject.transform.SetSiblingIndex(index);
        noteObject.layer = _page.gameObject.layer;
        _note = noteObject.AddComponent<TMPro.TextMeshProUGUI>();
        var sample = model.GetComponentInChildren<TMPro.TMP_Text>(true);
        _note.font = sample.font;
        _note.fontSharedMaterial = sample.fontSharedMaterial;
        _note.color = sample.color;
        // Setting alpha after the colour dims the sample's ink to 70 percent.
        _note.alpha = 0.7f;
        _note.raycastTarget = false;
        _note.alignment = TMPro.TextAlignmentOptions.TopLeft;
        _note.enableAutoSizing = true;
        _note.fontSizeMax = _pause ? 21 : 19;
        _note.fontSizeMin = _pause ? 18 : 16;
        _note.textWrappingMode = TMPro.TextWrappingModes.Normal;
        noteObject.AddComponent<LocalizedUIFont>().role = LocalizedFontRole.Menu;
        noteObject.SetActive(true);

        ConfigurePage(_page, true);
        ConfigurePage(_main, false);
        RefreshLayout();
    }

    DisplayOptionSelector MakeOption(Button template, string name, bool vsync, int index)
    {
        // Cloning under an inactive object delays the copy's Awake and OnEnable until its Button
        // has been replaced.
        var staging = new GameObject("Settings row staging");
        staging.SetActive(false);
        var instance = Instantiate(template, staging.transform);
        instance.name = name;
        // A fresh onClick drops the template's handlers, and the localization events are disabled
        // and removed so they cannot overwrite the text the selector writes.
        instance.onClick = new Button.ButtonClickedEvent();
        foreach (var localized in instance.GetComponentsInChildren<UnityEngine.Localization.Components.LocalizeStringEvent>(true))
        { localized.enabled = false; Release(localized); }
        // The graphic and colour tint are read before the Button is removed, then handed to the
        // selector.
        var graphic = instance.targetGraphic;
        var colors = instance.colors;
        var copyObject = instance.gameObject;
        // DestroyImmediate removes the Button at once rather than at the end of the frame, before
        // the selector is added.
        DestroyImmediate(instance);

        var selector = copyObject.AddComponent<DisplayOptionSelector>();
        selector.targetGraphic = graphic;
        selector.colors = colors;
        selector.Configure(vsync, _settings, copyObject.GetComponentInChildren<TMPro.TMP_Text>(true));
        copyObject.transform.SetParent(_page, false);
        copyObject.transform.SetSiblingIndex(index);
        copyObject.SetActive(true);
        Release(staging);
        return selector;
    }

    void ConfigurePage(RectTransform page, bool settings)
    {
        // Both pages lose their layout group and size fitter so that only LayoutPage positions the
        // rows.
        var vertical = page.GetComponent<VerticalLayoutGroup>();
        if (vertical != null) vertical.enabled = false;
        var fitter = page.GetComponent<ContentSizeFitter>();
        if (fitter != null) fitter.enabled = false;

        foreach (var button in page.GetComponentsInChildren<Button>(true))
        {
            var text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (text == null) continue;
            text.enableAutoSizing = true;
            // Settings rows auto-size between 24 and 32, or 36 in the pause menu; main-page rows
            // between 34 and 56, or between 28 and 40 in the pause menu.
            text.fontSizeMax = settings
                ? _pause ? 36 : 32
                : _pause ? 40 : 56;
            text.fontSizeMin = settings ? 24 : _pause ? 28 : 34;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            var textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Text fills the button, inset 3 units at top and bottom and 24 units from the right.
            textRect.offsetMin = new Vector2(0f, 3f);
            textRect.offsetMax = new Vector2(-24f, -3f);

            var decoration = button.transform.Find("SelectionDecoration");
            if (decoration == null) continue;
            foreach (var image in decoration.GetComponentsInChildren<Image>(true))
            {
                var rect = image.rectTransform;
                if (image.name.IndexOf("Paw", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    rect.anchorMax = rect.anchorMin = new Vector2(0f, 0.5f);
                    rect.anchoredPosition = new Vector2(settings || _pause ? -26f : -34f, 0f);
                    rect.sizeDelta = settings || _pause ? new Vector2(32f, 32f) : new Vector2(44f, 44f);
                }
                else
                {
                    // Every non-paw image is placed like the underline in MenuPageStyle.Decorate,
                    // at the bottom-left corner.
                    rect.anchorMax = rect.anchorMin = new Vector2(0f, 0f);
                    rect.pivot = new Vector2(0f, 0.5f);
                    rect.anchoredPosition = new Vector2(0f, 1f);
                    rect.sizeDelta = new Vector2(settings || _pause ? 130f : 190f, 6f);
                }
            }
        }

        if (!settings) return;
        // The slider's parent is treated as the volume row, and its label is taken from that row.
        var volumeLabel = _volume.transform.parent as RectTransform;
        var text2 = volumeLabel.GetComponentInChildren<TMPro.TMP_Text>(true);
        text2.enableAutoSizing = true;
        text2.fontSizeMax = _pause ? 36 : 32;
        text2.fontSizeMin = 24f;
        text2.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        Place(text2.rectTransform, 0f, _pause ? 42 : 36, 456f);

        // The slider starts 1 unit below the label: the label is 36 tall and the slider begins at
        // 37, or 42 and 43 in the pause menu.
        Place((RectTransform)_volume.transform, _pause ? 43 : 37, 22f, _pause ? 340f : 300f);
        var decoration2 = _volume.transform.Find("SelectionDecoration") as RectTransform;
        if (decoration2 != null)
        {
            // A negative top shifts the decoration up by the slider's offset, so it spans the
            // label above the slider.
            Place(decoration2, _pause ? -43 : -37, _pause ? 42 : 36, 456f);
            foreach (var image in decoration2.GetComponentsInChildren<Image>(true))
            {
                var rect = image.rectTransform;
                rect.anchorMax = rect.anchorMin = new Vector2(0f, 0.5f);
                // Every image here, whatever its name, is placed like a paw.
                rect.anchoredPosition = new Vector2(-26f, 0f);
                rect.sizeDelta = new Vector2(32f, 32f);
            }
        }
    }

    public void RefreshText()
    {
        // Until Build has created the rows, including when OnEnable runs during Attach's
        // AddComponent, nothing is refreshed.
        if (_vsync == null) return;
        _vsync.RefreshText();
        _fps.RefreshText();
        _note.text = _settings.VSyncEnabled
            ? GameLocalization.Text("display.vsync_note")
            : "";
        // A hidden note is skipped by both LayoutPage and RefreshNavigation.
        _note.gameObject.SetActive(_settings.VSyncEnabled);
        RefreshLayout();
        RefreshNavigation();
        // Once navigation is rebuilt, focus on the frame-rate row moves to the VSync row whenever
        // VSync is on.
        if (_settings.VSyncEnabled && EventSystem.current != null &&
            EventSystem.current.currentSelectedGameObject == _fps.gameObject)
            EventSystem.current.SetSelectedGameObject(_vsync.gameObject);
    }

    /// <summary>Navigation is recomputed after language/value changes remove or
    /// insert selectable rows. Focus wraps from the last row to the first.</summary>
    void RefreshNavigation()
    {
        var rows = new List<Selectable>();
        // Only direct children count, each by its first Selectable including itself; the volume
        // row counts through its child slider.
        foreach (Transform child in _page)
        {
            var item = child.GetComponentInChildren<Selectable>(true);
            if (item != null && child.gameObject.activeSelf && item.IsInteractable()) rows.Add(item);
        }
        // With 4 rows, row 0 goes up to (0+3)%4 = 3 and row 3 goes down to (3+1)%4 = 0; an empty
        // list leaves navigation untouched.
        for (int i = 0; i < rows.Count; i++)
            rows[i].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = rows[(i + rows.Count - 1) % rows.Count],
                selectOnDown = rows[(i + 1) % rows.Count],
            };
    }

    /// <summary>Measures the exact row count and width, then scales the complete
    /// page down so it fits the space left in its parent.</summary>
    public void RefreshLayout()
    {
        if (_page == null) return;
        // The main page is laid out first, then the settings page, and the snapshot is taken last
        // so LateUpdate sees a settled state.
        LayoutPage(_main, false);
        LayoutPage(_page, true);
        _lastParentSize = ((RectTransform)_page.parent).rect.size;
        _mainActiveCount = ActiveChildren(_main);
    }

    void LayoutPage(RectTransform page, bool settings)
    {
        const float width = 480f;
        float y = 0f;
        foreach (RectTransform row in page)
        {
            if (!row.gameObject.activeSelf) continue;
            // Settings rows are 42 tall, or 48 in the pause menu, and the volume row is 66 or 72;
            // main-page rows are 66, or 54 in the pause menu; the note is 48.
            float height = settings ? _pause ? 48f : 42f : _pause ? 54f : 66f;
            if (settings && _volume.transform.IsChildOf(row)) height = _pause ? 72f : 66f;
            if (row.gameObject == _note?.gameObject) height = 48f;
            Place(row, y, height, width);
            y += height + (settings ? 5f : 9f);
        }
        // The last gap is removed: three main-page rows of 66 end at y = 225, giving 216. With no
        // active rows the result is clamped to 1.
        float contentHeight = Mathf.Max(1f, y - (settings ? 5f : 9f));
        page.sizeDelta = new Vector2(width, contentHeight);

        var parent = page.parent as RectTransform;
        if (_pause)
        {
            page.anchorMin = page.anchorMax = new Vector2(0.5f, 0.5f);
            page.pivot = new Vector2(0f, 1f);
            page.anchoredPosition = new Vector2(60f, 62f);
            // The page hangs from the parent's centre, so only about half the parent is available;
            // scale is capped at 1 and only ever shrinks.
            float availableHeight = parent.rect.height * 0.5f + 32f;
            float availableWidth = parent.rect.width * 0.5f - 90f;
            float scale = Mathf.Min(1f, Mathf.Max(1f, availableHeight) / contentHeight,
                Mathf.Max(1f, availableWidth) / width);
            page.localScale = Vector3.one * scale;
        }
        else
        {
            page.anchorMin = page.anchorMax = new Vector2(0f, 1f);
            page.pivot = new Vector2(0f, 1f);
            page.anchoredPosition = new Vector2(139f, -318f);
            // For example, a parent 900 tall leaves 552, so a 600-tall page is scaled to 0.92.
            float availableHeight = parent.rect.height - 348f;
            float availableWidth = parent.rect.width - 200f;
            float scale = Mathf.Min(1f, Mathf.Max(1f, availableHeight) / contentHeight,
                Mathf.Max(1f, availableWidth) / width);
            page.localScale = Vector3.one * scale;
        }
    }

    static void Place(RectTransform rect, float top, float height, float width)
    {
        // Rows pin to the parent's top-left corner, and top is measured downward, hence the
        // negated y.
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(0f, -top);
        rect.sizeDelta = new Vector2(width, height);
    }

    void LateUpdate()
    {
        // Because RefreshLayout updates both snapshots, a single size or row-count change triggers
        // one relayout, not one every frame.
        if (_page != null && (((RectTransform)_page.parent).rect.size != _lastParentSize
            || ActiveChildren(_main) != _mainActiveCount)) RefreshLayout();
    }

    static int ActiveChildren(Transform parent)
    {
        int count = 0;
        // activeSelf is used, so a row counts by its own flag regardless of its parents.
        foreach (Transform child in parent) if (child.gameObject.activeSelf) count++;
        return count;
    }

    void OnEnable()
    {
        if (_page != null) { RefreshText(); RefreshLayout(); }
    }

    void OnDestroy()
    {
        // Unsubscribing keeps the settings and static localization events from calling a destroyed
        // component.
        if (_settings != null) _settings.Changed -= RefreshText;
        GameLocalization.Changed -= RefreshText;
    }

    static void Release(UnityEngine.Object target)
    {
        // Destroy is deferred and used during play; outside play mode, where Destroy is not
        // allowed, DestroyImmediate is used.
        if (Application.isPlaying) Destroy(target);
        else DestroyImmediate(target);
    }
}
