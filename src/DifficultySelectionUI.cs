/*
 * Builds and runs a modal difficulty picker layered over the main menu page, plus a
 * display-settings row button and a Y-scale enable animation. Attach creates an empty full-screen
 * root beside the menu page; Show builds the panel on first use, records the cursor state, hides
 * the menu chrome and selects Calm. Finish and HandleBack close the picker through
 * HideImmediately, which restores chrome and cursor before the chosen callback runs. After opening
 * and after closing, a 0.18-second unscaled window plus the current frame swallows accept and Back
 * input, so one key press isn't handled twice. DisplayOptionSelector edits a shared
 * DisplaySettings object by click or Left/Right, and ScaleYOnEnable replays a PrimeTween scale
 * from a flattened Y each time its object is enabled.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Modal difficulty choice displayed over the normal main menu.</summary>
public sealed class DifficultySelectionUI : MonoBehaviour
{
    /// <summary>
    /// Every label made by Label is stored with its locale key so RefreshText can rewrite all of
    /// them on a language change; destroyed labels are skipped by its null check.
    /// </summary>
    readonly System.Collections.Generic.List<(TMP_Text Label, string Key)> _labels = new();
    RectTransform _panel, _card;
    Button _calm, _hard, _hardcore, _back;
    MenuPageStyle _style; Transform _mainPage; Action _selected, _cancelled;
    /// <summary>
    /// -1 means the picker has never opened and Back has never been blocked; these frames and the
    /// two float deadlines together gate input right after an open or a close.
    /// </summary>
    int _openedFrame = -1, _backBlockedFrame = -1;
    bool _cursorWasVisible;
    float _acceptAfter, _backBlockedUntil;
    public bool IsOpen => _panel && _panel.gameObject.activeSelf;

    /// <summary>Creates the hidden page under the normal menu without changing its layout.</summary>
    public static DifficultySelectionUI Attach(GameObject mainPage, Button styleTemplate)
    {
        // Returns null when either argument is missing. The root is made a sibling of mainPage and
        // stretched over their shared parent, so the menu page's own children and layout are
        // untouched.
        if (!mainPage || !styleTemplate) return null;
        var root = Rect("DifficultySelection", mainPage.transform.parent); Stretch(root);
        var page = root.gameObject.AddComponent<DifficultySelectionUI>();
        page._style = new MenuPageStyle(styleTemplate); page._mainPage = mainPage.transform;
        return page;
    }
    /// <summary>Shows the modal. Selected triggers the pending start; Cancelled restores the menu.</summary>
    public void Show(Action selected, Action cancelled)
    {
        // A second Show while open is ignored and keeps the first callbacks; Build runs once
        // because _panel persists afterwards.
        if (IsOpen) return; if (!_panel) Build();
        _selected = selected; _cancelled = cancelled; _cursorWasVisible = Cursor.visible; Cursor.visible = true;
        // Example: opening at unscaled time 10.0 ignores accept until 10.18, and BlockBack also
        // swallows Back for this frame and until 10.18.
        _openedFrame = Time.frameCount; _acceptAfter = Time.unscaledTime + .18f; BlockBack();
        // Unsubscribing first keeps repeated Show calls from registering RefreshText twice; the
        // immediate call fills labels that Build left empty.
        GameLocalization.Changed -= RefreshText; GameLocalization.Changed += RefreshText; RefreshText();
        // SetAsLastSibling draws this root above the menu page and its other siblings.
        _style.HideChrome(_mainPage); transform.SetAsLastSibling(); _panel.gameObject.SetActive(true);
        FitCard();
        Select(_calm);
    }
    /// <summary>Back/Escape action. Returns false when the normal menu should handle Back.</summary>
    public bool HandleBack()
    {
        // While blocked this returns true, so Back is consumed here and the normal menu doesn't
        // act on it either.
        if (_backBlockedFrame == Time.frameCount || Time.unscaledTime < _backBlockedUntil) return true;
        if (!IsOpen) return false;
        Finish(false); return true;
    }
    /// <summary>Closes without invoking callbacks, for application shutdown.</summary>
    public void HideImmediately()
    {
        // Runs even when the picker is closed, because OnDisable and OnDestroy call it; the
        // null-conditional covers a component whose style was never assigned.
        GameLocalization.Changed -= RefreshText; _style?.RestoreChrome();
        if (IsOpen)
        {
            Cursor.visible = _cursorWasVisible;
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // Selection is cleared only when it points into the panel, so hiding doesn't leave the
            // EventSystem on an inactive button while menu selections stay as they are.
            if (selected && selected.transform.IsChildOf(_panel)) EventSystem.current.SetSelectedGameObject(null);
            _panel.gameObject.SetActive(false);
        }
        // Clearing both callbacks means a later close can't fire stale ones.
        _selected = _cancelled = null;
    }
    void Finish(bool accepted)
    {
        // Ignored on the frame Show ran and until _acceptAfter, so the press that opened the
        // picker can't also choose.
        if (!IsOpen || _openedFrame == Time.frameCount || Time.unscaledTime < _acceptAfter) return;
        // The action is captured before HideImmediately nulls the fields; BlockBack then swallows
        // the same Back press if it reaches HandleBack again; the callback runs last, with the
        // menu already restored.
        var action = accepted ? _selected : _cancelled; HideImmediately(); BlockBack(); action?.Invoke();
    }
    /// <summary>Reapplies difficulty locale strings after a language reload.</summary>
    public void RefreshText() { foreach (var (label, key) in _labels) if (label) label.text = GameLocalization.Text(key); }
    /// <summary>
    /// The card is laid out on a fixed 600x460 design; rows are placed by their distance in card
    /// pixels from its top edge.
    /// </summary>
    void Build()
    {
        _panel = Rect("DifficultyPage", transform); Stretch(_panel); _panel.gameObject.SetActive(false);
        _panel.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .38f);
        _card = Rect("Choices", _panel); _card.anchorMin = _card.anchorMax = new Vector2(.5f,.5f);
        _card.sizeDelta = new Vector2(600,460);
        var title = Label(_card,"difficulty.title",46,Vector2.zero,Vector2.one,false); Place(title.rectTransform,0,78);
        title.color = _style.Accent;
        // Only Calm and Back get click handlers; Hard and Hardcore are built non-interactable with
        // a muted "soon" tag.
        _calm = Choice(_card,"Calm","difficulty.calm",112,true,() => Finish(true));
        _hard = Choice(_card,"Hard","difficulty.hard",196,false,null);
        _hardcore = Choice(_card,"Hardcore","difficulty.hardcore",280,false,null);
        _back = Choice(_card,"Back","menu.back",390,true,() => Finish(false));
        // Explicit navigation makes every direction jump between Calm and Back, skipping the
        // disabled rows.
        _calm.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp=_back, selectOnDown=_back, selectOnLeft=_back, selectOnRight=_back };
        _back.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp=_calm, selectOnDown=_calm, selectOnLeft=_calm, selectOnRight=_calm };
    }
    Button Choice(Transform parent,string name,string key,float top,bool available,Action click)
    {
        var rect = Rect(name,parent); Place(rect,top,64);
        var image = rect.gameObject.AddComponent<Image>(); image.color = Color.clear;
        var button = rect.gameObject.AddComponent<Button>(); button.targetGraphic = image; button.transition = Selectable.Transition.None; button.interactable = available;
        // Navigation starts as None on every row; Build then overrides it for the two active
        // buttons.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        if (click != null) button.onClick.AddListener(() => click());
        // Back text uses size 36 and other rows 44; an unavailable label spans only up to 60% of
        // the width, leaving 63–95% for the "soon" tag.
        var label = Label(rect,key,name=="Back"?36:44,new Vector2(.015f,.1f),new Vector2(available?.95f:.6f,.9f),!available);
        // Reuse the game button's menu-specific decoration for active choices.
        if (available) _style.Decorate(button, label, 34, name=="Back"?140:210);
        if (!available) Label(rect,"difficulty.soon",25,new Vector2(.63f,.1f),new Vector2(.95f,.9f),true).alignment=TextAlignmentOptions.Right;
        return button;
    }
    TMP_Text Label(Transform parent,string key,float size,Vector2 min,Vector2 max,bool muted)
    {
        // Inactive initially: LocalizedUIFont caches its role and would miss a deferred role assignment.
        var rect = Rect(key,parent); rect.gameObject.SetActive(false); rect.anchorMin=min; rect.anchorMax=max; rect.offsetMin=rect.offsetMax=Vector2.zero;
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>(); _style.ApplyText(text);
        if (muted) text.color = _style.Muted;
        // Autosizing ranges from 72% to 100% of the requested size, e.g. 44 gives 31.68 to 44.
        text.fontSize = text.fontSizeMax = size; text.fontSizeMin = size * .72f; text.enableAutoSizing = true; text.textWrappingMode=TextWrappingModes.Normal;
        text.alignment=TextAlignmentOptions.MidlineLeft; text.raycastTarget=false;
        // No text is set here; RefreshText in Show fills it from the stored key.
        rect.gameObject.AddComponent<LocalizedUIFont>().role = LocalizedFontRole.Menu; _labels.Add((text,key));
        rect.gameObject.SetActive(true);
        return text;
    }
    static RectTransform Rect(string name,Transform parent)
    {
        var rect = new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();
        // The new object takes its parent's layer so it is rendered and hit-tested like the menu
        // it sits in.
        rect.SetParent(parent,false); rect.gameObject.layer=parent.gameObject.layer; return rect;
    }
    static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
    static void Place(RectTransform rect,float top,float height)
    {
        // A top-left anchor and pivot make top the distance down from the card's top edge; the
        // width is fixed at the card's 600.
        rect.anchorMin=rect.anchorMax=new Vector2(0,1); rect.pivot=new Vector2(0,1);
        rect.anchoredPosition=new Vector2(0,-top); rect.sizeDelta=new Vector2(600,height);
    }
    void FitCard()
    {
        if (!_card) return;
        // Shrink the card to fit the available parent space, never growing
        // beyond its fixed size.
        Vector2 available = _panel.rect.size;
        // Example: a 640x480 panel gives 640*0.78/600 ≈ 0.832 and 480*0.82/460 ≈ 0.856, so scale
        // 0.832.
        float scale = Mathf.Min(1f, available.x * 0.78f / 600f, available.y * 0.82f / 460f);
        // The 0.01 floor keeps a zero-size panel from scaling the card to nothing.
        _card.localScale = Vector3.one * Mathf.Max(0.01f, scale);
    }
    void LateUpdate()
    {
        // Refitting every frame while open applies resolution or window changes immediately.
        if (IsOpen) FitCard();
    }
    static void Select(Selectable target) => EventSystem.current?.SetSelectedGameObject(target.gameObject);
    void BlockBack(){_backBlockedFrame=Time.frameCount;_backBlockedUntil=Time.unscaledTime+.18f;}
    /// <summary>
    /// Disabling or destroying the component closes the picker without invoking either callback.
    /// </summary>
    void OnDisable() => HideImmediately();
    void OnDestroy() => HideImmediately();
}
/// <summary>Row selector whose label shows the current display setting and whose
/// value cycles directly. Clicking or Left/Right changes the frame cap or V-Sync.</summary>
public sealed class DisplayOptionSelector : Button
{
    DisplaySettings _settings;
    public bool IsVSync { get; private set; }
    public TMP_Text Label { get; private set; }

    public void Configure(bool isVSync, DisplaySettings settings, TMP_Text label)
    {
        IsVSync = isVSync; _settings = settings; Label = label;
        // Replacing onClick drops any previously assigned listeners, so a click only cycles
        // forward.
        onClick = new Button.ButtonClickedEvent();
        onClick.AddListener(() => Cycle(1));
        RefreshText();
    }

    public void RefreshText()
    {
        if (_settings is null || !Label) return;
        // The frame-cap row is disabled while V-Sync is on; the V-Sync row stays interactable.
        interactable = IsVSync || !_settings.VSyncEnabled;
        string status = IsVSync ? GameLocalization.Text(_settings.VSyncEnabled ? "display.on" : "display.off")
            : _settings.FrameRateLimit < 0 ? GameLocalization.Text("display.unlimited") : _settings.FrameRateLimit.ToString();
        Label.text = GameLocalization.Text(IsVSync ? "display.vsync" : "display.fps", status);
        // Disabled rows are dimmed to 45% alpha.
        Label.alpha = interactable ? 1f : .45f;
    }

    void Cycle(int direction)
    {
        if (_settings is null || !IsActive() || !IsInteractable()) return;
        MenuButtonDecoration.PlaySelectedPress();
        // V-Sync simply toggles, whatever the direction.
        if (IsVSync) { _settings.SetVSync(!_settings.VSyncEnabled); return; }
        var limits = DisplaySettings.FrameRateOptions; int index = 0;
        // The last matching option wins; if the current limit isn't listed, index stays 0. Example
        // with 4 options: index 0 and direction -1 give (0-1+4)%4 = 3, wrapping to the last.
        for (int i = 0; i < limits.Count; i++) if (limits[i] == _settings.FrameRateLimit) index = i;
        _settings.SetFrameRateLimit(limits[(index + direction + limits.Count) % limits.Count]);
    }

    public override void OnMove(AxisEventData eventData)
    {
        // Only Left and Right are taken for cycling and marked used; Up, Down and moves on an
        // inactive or disabled row fall through to normal navigation.
        if (IsActive() && IsInteractable() && (eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Right))
        {
            Cycle(eventData.moveDir == MoveDirection.Left ? -1 : 1);
            eventData.Use(); return;
        }
        base.OnMove(eventData);
    }
}
/// <summary>Animates the Y scale from zero on enable.</summary>
[DisallowMultipleComponent]
public sealed class ScaleYOnEnable : MonoBehaviour
{
    [SerializeField, Min(.01f)] float duration = .5f;
    [SerializeField] PrimeTween.Ease ease = PrimeTween.Ease.OutBack;
    Vector3 _baseScale; PrimeTween.Tween _tween; bool _initialized;

    void Awake()
    {
        // The scale is captured once here; OnEnable and OnDisable both return to it, overwriting
        // later scale changes made elsewhere.
        _baseScale = transform.localScale; _initialized = true;
    }
    void OnEnable()
    {
        // Skipped outside play mode so editing the object in the editor doesn't flatten it.
        if (!Application.isPlaying) return;
        // A running tween is stopped so re-enabling restarts cleanly from zero Y.
        if (_tween.isAlive) _tween.Stop();
        var start = _baseScale;
        start.y = 0;
        transform.localScale = start;
        _tween = PrimeTween.Tween.Scale(transform, _baseScale, Mathf.Max(.01f, duration), ease);
    }
    void OnDisable()
    {
        if (_tween.isAlive) _tween.Stop();
        // Restores the captured scale once Awake has run, so a tween cut short by disabling
        // doesn't leave the object squashed.
        if (_initialized) transform.localScale = _baseScale;
    }
}
