/*
 * Adds a key-binding page to an existing settings menu. Attach clones the settings page's first
 * non-language button into an entry that opens the page, and links it into the menu's vertical
 * navigation. Open hides the settings page and, on first use, builds a translucent panel with
 * keyboard and gamepad tabs, a clipped scrolling list of binding rows, status and hint labels, and
 * Reset and Back buttons. Clicking a row disables the UI input module and runs an Input System
 * rebinding operation whose chosen path goes to InputManager.Bindings.TryAssign. Afterwards Update
 * waits a short delay and for every key and gamepad button to be released before re-enabling the
 * module, while BlockBack time windows keep one press from being handled twice.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

/// <summary>
/// The dedicated binding page.
/// </summary>
public sealed class ControlsSettingsUI : MonoBehaviour
{
    /// <summary>
    /// Default text colour; BuildEntry replaces it with the style's Ink.
    /// </summary>
    Color _ink = new Color(1f,0.95f,0.83f);
    /// <summary>
    /// One binding row: the entry it edits, its clickable button, and the right-hand text showing
    /// the entry's current DisplayName.
    /// </summary>
    private sealed class Row { public InputBindingSettings.BindingEntry entry; public Button button; public
TMP_Text value; }

    GameObject _settingsPage, _panel;
    Button _entryButton, _keyboard, _gamepad, _back, _reset;
    TMP_Text _status;
    MenuPageStyle _style;
    Image _keyboardMark, _gamepadMark;
    InputSystemUIInputModule _uiModule;
    RectTransform _content, _viewport, _card;
    ScrollRect _scroll;
    /// <summary>
    /// The running rebinding operation; it is non-null only while a capture is in progress, which
    /// IsCapturing and the guards on every action rely on.
    /// </summary>
    InputActionRebindingExtensions.RebindingOperation _capture;
    Row _capturingRow;
    readonly List<Row> _rows = new();
    /// <summary>
    /// Every keyed label paired with its localization key so RefreshText can retranslate it;
    /// RebuildRows drops the pairs whose label it destroys.
    /// </summary>
    readonly List<(TMP_Text text, string key)> _labels = new();
    /// <summary>
    /// _restoreModule is true from the end of a capture until Update re-enables the UI module;
    /// while it is set, Back, device switching, Reset and new captures are refused.
    /// </summary>
    bool _gamepadSelected, _moduleWasEnabled, _restoreModule, _cursorWasVisible;
    /// <summary>
    /// _restoreAfter is the earliest unscaled time the module may be restored; _ignoreBackUntil
    /// ends the current Back-suppression window.
    /// </summary>
    float _restoreAfter, _ignoreBackUntil;
    int _ignoreBackFrame = -1;
    /// <summary>
    /// The row button to reselect once the UI module is back on.
    /// </summary>
    GameObject _captureSelection;

    public bool IsOpen => _panel != null && _panel.activeSelf;
    public bool IsCapturing => _capture != null;

    /// <summary>
    /// Returns null when either argument is null. The host object sits beside the settings page
    /// under the same parent; the localization subscription made here is removed in OnDestroy.
    /// </summary>
    public static ControlsSettingsUI Attach(
        GameObject settingsPage, InputSystemUIInputModule module)
    {
        if (settingsPage == null || module == null) return null;
        var go = new GameObject(
            "ControlsSettings", typeof(RectTransform));
        go.transform.SetParent(settingsPage.transform.parent, false);
        var ui = go.AddComponent<ControlsSettingsUI>();
        ui._settingsPage = settingsPage;
        ui._uiModule = module;
        ui.BuildEntry();
        GameLocalization.Changed += ui.RefreshText;
        return ui;
    }

    void BuildEntry()
    {
        // Our own row is an ordinary button: no arrows or slider semantics.
        var back = System.Array.Find(
            _settingsPage.GetComponentsInChildren<Button>(true),
            button => !(button is LanguageSelector));
        // back is the first Button under the settings page, inactive ones included, that is not a
        // LanguageSelector; it is the template for both the style and the cloned entry.
        if (back == null)
            throw new System.InvalidOperationException(
                "Controls settings needs the settings Back button.");
        _style = new MenuPageStyle(back);
        _ink = _style.Ink;
        _entryButton = Object.Instantiate(back, _settingsPage.transform);
        _entryButton.name = "ControlsButton";
        // A fresh event drops the listeners copied from the template, so the entry only opens this
        // page.
        _entryButton.onClick = new Button.ButtonClickedEvent();
        _entryButton.onClick.AddListener(Open);
        // Taking the template's sibling index pushes the template down one slot, placing the entry
        // just above it.
        _entryButton.transform.SetSiblingIndex(
            back.transform.GetSiblingIndex());

        // Fresh the instantiated button carries the prefab's Back text and
        // localization reference; set the key before the label initializes.
        foreach (var localized in _entryButton
                     .GetComponentsInChildren<UnityEngine.Localization.Components
                         .LocalizeStringEvent>(true))
            localized.StringReference.TableEntryReference = "controls.title";
        // Auto-sizing lets longer translations shrink from 42 down to 30 points.
        var label = _entryButton.GetComponentInChildren<TMP_Text>(true);
        label.fontSizeMax = 42f;
        label.fontSizeMin = 30f;
        label.enableAutoSizing = true;
        label.text = GameLocalization.Text("controls.title");
        ((RectTransform)_entryButton.transform).SetSizeWithCurrentAnchors(
            RectTransform.Axis.Horizontal, 480f);

        // Grow the settings box to make room for the new entry.
        var panel = (RectTransform)_settingsPage.transform;
        var layout = _settingsPage
            .GetComponent<VerticalLayoutGroup>();
        // The page grows by the entry's height plus the layout spacing, or 20 without a
        // VerticalLayoutGroup; for example 400 + 60 + 20 = 480.
        panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            panel.rect.height
            + ((RectTransform)_entryButton.transform).rect.height
            + (layout != null ? layout.spacing : 20f));

        var slider =
            _settingsPage.GetComponentInChildren<Slider>(true);
        var language =
            _settingsPage.GetComponentInChildren<LanguageSelector>(true);
        // Builds a wrapping vertical loop slider → language → entry → back → slider; SetNavigation
        // skips a null target, but a null neighbour leaves that link empty.
        SetNavigation(slider, back, language);
        SetNavigation(language, slider, _entryButton);
        SetNavigation(_entryButton, language, back);
        SetNavigation(back, _entryButton, slider);
    }

    /// <summary>
    /// The panel is built once and reused. Cursor visibility is saved for HideImmediately to
    /// restore, the device tab follows the current input, and BlockBack stops the press that opened
    /// the page from also closing it.
    /// </summary>
    public void Open()
    {
        if (IsOpen) return;
        if (_panel == null) BuildPanel();
        _cursorWasVisible = Cursor.visible;
        Cursor.visible = true;
        _gamepadSelected = InputManager.IsGamepad;
        _style.HideChrome(_settingsPage.transform);
        _settingsPage.SetActive(false);
        _panel.SetActive(true);
        _panel.transform.SetAsLastSibling();
        FitCard();
        RebuildRows();
        RefreshText();
        _status.text = "";
        Select(_gamepadSelected ? _gamepad : _keyboard);
        BlockBack();
    }

    /// <summary>True means "consume this Back request".</summary>
    public bool HandleBack()
    {
        // Inside a Back-suppression window the request is consumed even when the page is closed.
        // While capturing, Back cancels the capture; while the module is still being restored, it
        // is consumed without closing.
        if (_ignoreBackFrame == Time.frameCount ||
            Time.unscaledTime < _ignoreBackUntil)
            return true;
        if (!IsOpen) return false;
        if (_capture != null) _capture.Cancel();
        else if (!_restoreModule) Close();
        return true;
    }

    /// <summary>
    /// The cursor is restored only when the page is open, because _cursorWasVisible is recorded
    /// only by Open. OnDisable and OnDestroy also call this, so every step tolerates the panel not
    /// yet being built.
    /// </summary>
    public void HideImmediately()
    {
        if (IsOpen) Cursor.visible = _cursorWasVisible;
        DisposeCapture();
        RestoreModule();
        if (_panel != null) _panel.SetActive(false);
        if (_style != null) _style.RestoreChrome();
    }

    /// <summary>
    /// Refused during a capture or module restore; otherwise it returns to the settings page with
    /// the entry selected.
    /// </summary>
    void Close()
    {
        if (_capture != null || _restoreModule) return;
        HideImmediately();
        _settingsPage.SetActive(true);
        Select(_entryButton);
        BlockBack();
    }

    /// <summary>
    /// The panel is parented to the settings page's canvas and stretched over it. It starts
    /// inactive so Open controls when it appears.
    /// </summary>
    void BuildPanel()
    {
        // The settings page supplies the exact authored menu canvas. The
        // surrounding panel is a translucent scrim, not an opaque page.
        var canvas = _settingsPage.GetComponentInParent<Canvas>();
        var panel = Rect("ControlsPage", canvas.transform);
        _panel = panel.gameObject;
        Stretch(panel);
        panel.gameObject.AddComponent<Image>().color =
            new Color(0.025f, 0.02f, 0.018f, 0.66f);
        _panel.SetActive(false);

        // The card is laid out at a fixed 900×700; FitCard scales it down on smaller screens.
        var card = _card = Rect("Content", panel);
        card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
        card.pivot = new Vector2(0.5f, 0.5f);
        card.sizeDelta = new Vector2(900f, 700f);

        var title = Label(card, "controls.title", 46f,
            new Vector2(0.035f, 0.915f), new Vector2(1f, 1f));
        title.color = _style.Accent;

        _keyboard = Button(card, "controls.keyboard",
            () => SwitchDevice(false),
            new Vector2(0f, 0.83f), new Vector2(0.48f, 0.9f));
        _gamepad = Button(card, "controls.gamepad",
            () => SwitchDevice(true),
            new Vector2(0.52f, 0.83f), new Vector2(1f, 0.9f));
        _keyboardMark = DeviceMark(_keyboard);
        _gamepadMark = DeviceMark(_gamepad);

        // The list occupies the band from 25.5% to 81% of the card's height.
        _viewport = Rect("Viewport", card);
        _viewport.anchorMin = new Vector2(0f, 0.255f);
        _viewport.anchorMax = new Vector2(1f, 0.81f);
        _viewport.offsetMin = _viewport.offsetMax = Vector2.zero;
        // Every row is always laid out. Alpha alone cannot crop mouse events
        // or the navigation bounds of a tall binding list.
        _viewport.gameObject.AddComponent<Image>().color = Color.clear;
        _viewport.gameObject.AddComponent<RectMask2D>();
        _content = Rect("Bindings", _viewport);
        // Content hangs from the viewport's top with its pivot at the top, so RebuildRows' height
        // extends downward and a positive anchored y scrolls down.
        _content.anchorMin = new Vector2(0, 1);
        _content.anchorMax = Vector2.one;
        _content.pivot = new Vector2(0.5f, 1f);
        _content.sizeDelta = Vector2.zero;
        _scroll = _viewport.gameObject.AddComponent<ScrollRect>();
        _scroll.viewport = _viewport;
        _scroll.content = _content;
        _scroll.horizontal = false;
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 35f;
        _scroll.inertia = false;

        // A fixed rail in the card's right gutter: the list clips above and
        // below, and the drag-only handle shows the window's position.
        var railRect = Rect("Scrollbar", card);
        // The rail lies just outside the card's right edge, from x 1.008 to 1.018 of its width, at
        // the same height as the viewport.
        railRect.anchorMin = new Vector2(1.008f, 0.255f);
        railRect.anchorMax = new Vector2(1.018f, 0.81f);
        railRect.offsetMin = railRect.offsetMax = Vector2.zero;
        railRect.gameObject.AddComponent<Image>().color = Color.clear;
        var track = _style.MakeUnderline(railRect, "TrackStroke");
        Stretch(track.rectTransform);
        var trackColor = track.color;
        trackColor.a = 0.22f;
        track.color = trackColor;
        var handle = Rect("Handle", railRect);
        Stretch(handle);
        var stroke = _style.MakeUnderline(handle, "HandleStroke");
        Stretch(stroke.rectTransform);
        stroke.raycastTarget = true;
        var bar = railRect.gameObject.AddComponent<Scrollbar>();
        bar.handleRect = handle;
        bar.targetGraphic = stroke;
        bar.direction = Scrollbar.Direction.BottomToTop;
        // With no navigation the scrollbar is never a stop when moving between controls with a
        // gamepad or keys.
        bar.navigation = new Navigation { mode = Navigation.Mode.None };
        _scroll.verticalScrollbar = bar;

        // The status label has no key, so it stays out of _labels and its text is set directly.
        _status = Label(card, null, 25f,
            new Vector2(0.035f, 0.175f), new Vector2(1f, 0.25f));
        _status.color = _style.Accent;
        var hint = Label(card, "controls.hints_notice", 23f,
            new Vector2(0.035f, 0.125f), new Vector2(1f, 0.173f));
        hint.alpha = 0.75f;
        var navHint = Label(card, "controls.navigation_notice", 23f,
            new Vector2(0.035f, 0.078f), new Vector2(1f, 0.126f));
        navHint.alpha = 0.75f;

        _reset = Button(card, "controls.reset", ResetDevice,
            new Vector2(0f, 0f), new Vector2(0.65f, 0.065f));
        _back = Button(card, "controls.back", Close,
            new Vector2(0.71f, 0f), new Vector2(1f, 0.065f));
    }

    /// <summary>
    /// The scale is the smallest of 1, 80% of the panel width over 900, and 88% of the height over
    /// 700. For example a 900×600 panel gives min(1, 0.8, 0.754) = 0.754, and a card is never
    /// enlarged. Max(1, …) keeps a zero-size rect from producing zero.
    /// </summary>
    void FitCard()
    {
        if (_card == null) return;
        var rect = ((RectTransform)_panel.transform).rect;
        float scale = Mathf.Min(1f,
            Mathf.Max(1f, rect.width) * 0.80f / 900f,
            Mathf.Max(1f, rect.height) * 0.88f / 700f);
        _card.localScale = Vector3.one * scale;
    }

    /// <summary>
    /// Refitting every frame while open follows changes to the panel's size.
    /// </summary>
    void LateUpdate()
    {
        if (IsOpen) FitCard();
    }

    /// <summary>
    /// Ignored during a capture or module restore; otherwise it rebuilds the list for the chosen
    /// device and reselects its tab.
    /// </summary>
    void SwitchDevice(bool gamepad)
    {
        if (_capture != null || _restoreModule) return;
        _gamepadSelected = gamepad;
        RebuildRows();
        _status.text = "";
        Select(gamepad ? _gamepad : _keyboard);
    }

    /// <summary>
    /// Each old child is deactivated at once because Destroy takes effect later in the frame, and
    /// its labels leave _labels first so RefreshText never writes to them.
    /// </summary>
    void RebuildRows()
    {
        _scroll.StopMovement();
        for (int i = _content.childCount - 1; i >= 0; --i)
        {
            var child = _content.GetChild(i);
            _labels.RemoveAll(pair =>
                pair.text != null && pair.text.transform.IsChildOf(child));
            child.gameObject.SetActive(false);
            Release(child.gameObject);
        }
        _rows.Clear();
        float y = 0f;
        string group = null;
        // A heading (42 high) is inserted whenever GroupKey differs from the previous entry's, and
        // each row is 54 high on a 60 stride. For example a heading plus two rows puts rows at 42
        // and 102, giving a content height of 162 + 6 = 168.
        foreach (var entry in InputManager.Bindings.Entries(_gamepadSelected))
        {
            if (entry.GroupKey != group)
            {
                var heading = Label(_content, entry.GroupKey, 25f,
                    Vector2.zero, Vector2.one);
                PlaceRow(heading.rectTransform, y, 42f);
                heading.margin = new Vector4(36, 0, 0, 0);
                heading.color = _style.Accent;
                y += 42f;
                group = entry.GroupKey;
            }
            var row = new Row { entry = entry };
            row.button = Button(_content, null, () => BeginCapture(row),
                Vector2.zero, Vector2.one);
            PlaceRow((RectTransform)row.button.transform, y, 54f);
            var label = Label(row.button.transform, entry.LabelKey,
                29f, new Vector2(.06f,.06f), new Vector2(.65f,.94f));
            label.alignment =
                TextAlignmentOptions.MidlineLeft;
            row.value = Label(row.button.transform, null,
                27f, new Vector2(.67f,.06f), new Vector2(.98f,.94f));
            row.value.alignment =
                TextAlignmentOptions.MidlineRight;
            row.value.text = entry.DisplayName;
            _style.Decorate(
                row.button, label, 25f, 130);
            row.button.gameObject.AddComponent<ControlsBindingRowSelection>()
                .Initialize(this);
            _rows.Add(row);
            y += 60f;
        }
        _content.sizeDelta = new Vector2(0f, y + 6f);
        _content.anchoredPosition = Vector2.zero;
        _scroll.verticalNormalizedPosition = 1f;
        // Rows form a vertical chain: the first row goes up to the active device tab and the last
        // goes down to Reset.
        for (int i = 0; i < _rows.Count; ++i)
            SetNavigation(_rows[i].button,
                i == 0 ? (_gamepadSelected ? _gamepad : _keyboard)
                    : _rows[i - 1].button,
                i == _rows.Count - 1 ? _reset : _rows[i + 1].button);
        // Both tabs go up to Back and down to the first row, and left or right toggles between
        // them; Reset and Back go up to the last row, down to the keyboard tab, and sideways to
        // each other.
        SetNavigation(_keyboard, _back, _rows[0].button, _gamepad, _gamepad);
        SetNavigation(_gamepad, _back, _rows[0].button, _keyboard, _keyboard);
        SetNavigation(_reset, _rows[^1].button, _keyboard, _back, _back);
        SetNavigation(_back, _rows[^1].button, _keyboard, _reset, _reset);
        // The underline and full opacity mark the selected device; the other tab's label is dimmed
        // to 0.6.
        _keyboardMark.gameObject.SetActive(!_gamepadSelected);
        _gamepadMark.gameObject.SetActive(_gamepadSelected);
        _keyboard.GetComponentInChildren<TMP_Text>().alpha =
            _gamepadSelected ? 0.6f : 1f;
        _gamepad.GetComponentInChildren<TMP_Text>().alpha =
            _gamepadSelected ? 1f : 0.6f;
    }

    /// <summary>
    /// Resets the selected device's bindings, then refreshes the displayed values in place without
    /// rebuilding the rows.
    /// </summary>
    void ResetDevice()
    {
        if (_capture != null || _restoreModule) return;
        InputManager.Bindings.Reset(_gamepadSelected);
        RefreshValues();
        _status.text = GameLocalization.Text("controls.reset_done");
    }

    /// <summary>
    /// The UI module is disabled during a capture so the pressed input does not also navigate or
    /// submit; its previous state is saved for RestoreModule.
    /// </summary>
    void BeginCapture(Row row)
    {
        if (_capture != null || _restoreModule) return;
        _capturingRow = row;
        _captureSelection = row.button.gameObject;
        _moduleWasEnabled = _uiModule.enabled;
        _uiModule.enabled = false;
        _status.text = GameLocalization.Text(row.entry.IsVector ? "controls.wait_vector"
            : _gamepadSelected ? "controls.wait_button" : "controls.wait_key");
        row.value.text = "…";
        BlockBack();
        try
        {
            // Captures only controls on the selected device class, of the expected type, pressed
            // past magnitude 0.65. Escape and Start are excluded from binding; Escape cancels here
            // and Start cancels in Update. The capture times out after 12 seconds and waits 0.08
            // seconds for a better match.
            _capture = new InputActionRebindingExtensions.RebindingOperation()
                .WithExpectedControlType(row.entry.IsVector ? "Vector2" : "Button")
                .WithControlsHavingToMatchPath(_gamepadSelected ? "<Gamepad>" : "<Keyboard>")
                .WithControlsExcluding("<Keyboard>/escape")
                .WithControlsExcluding("<Gamepad>/start")
                .WithMagnitudeHavingToBeGreaterThan(.65f)
                .WithMatchingEventsBeingSuppressed()
                .WithCancelingThrough("<Keyboard>/escape")
                .WithTimeout(12f)
                .OnMatchWaitForAnother(.08f)
                .OnGeneratePath(c => CanonicalPath(c))
                .OnApplyBinding((_, path) =>
                {
                    // On success the status shows the saved message. Otherwise it shows the
                    // conflict message, with the translated conflict key as its argument, when
                    // TryAssign reports one, and the invalid message when it does not.
                    bool ok = InputManager.Bindings.TryAssign(
                        row.entry, path, out string conflict);
                    _status.text = GameLocalization.Text(ok
                            ? "controls.saved"
                            : string.IsNullOrEmpty(conflict)
                                ? "controls.invalid"
                                : "controls.conflict",
                        string.IsNullOrEmpty(conflict)
                            ? "" : GameLocalization.Text(conflict));
                })
                .OnComplete(_ => EndCapture())
                .OnCancel(_ =>
                {
                    // Every cancellation, whether from Escape, Start, Back or the timeout, shows
                    // this same message.
                    _status.text = GameLocalization.Text("controls.timeout");
                    EndCapture();
                });
            _capture.Start();
        }
        catch (System.Exception exception)
        {
            // If setting up or starting the operation throws, the capture still ends through
            // EndCapture, so the module is restored.
            UnityEngine.Debug.LogException(exception, this);
            _status.text = GameLocalization.Text("controls.invalid");
            EndCapture();
        }
    }

    /// <summary>
    /// Replaces the concrete device prefix with a generic layout root; for example
    /// "/Gamepad1/buttonSouth" becomes "&lt;Gamepad&gt;/buttonSouth". Any device that is not a
    /// Gamepad gets the "&lt;Keyboard&gt;" root.
    /// </summary>
    static string CanonicalPath(InputControl control)
    {
        string root = control.device is Gamepad
            ? "<Gamepad>" : "<Keyboard>";
        return root
            + control.path.Substring(control.device.path.Length);
    }

    /// <summary>
    /// Module restoration is deferred by at least 0.2 seconds, and Update performs it.
    /// </summary>
    void EndCapture()
    {
        DisposeCapture();
        RefreshValues();
        _restoreModule = true;
        _restoreAfter = Time.unscaledTime + .2f;
        BlockBack();
    }

    void Update()
    {
        // Start is excluded from binding, so a press of it is checked here and cancels the
        // capture.
        if (_capture != null && Gamepad.current != null
                && Gamepad.current.startButton.wasPressedThisFrame)
            _capture.Cancel();
        // The module stays off until the delay has passed and no key or gamepad button is held, so
        // a held press cannot reach the restored UI.
        if (!_restoreModule || Time.unscaledTime < _restoreAfter) return;
        if (Keyboard.current != null && Keyboard.current.anyKey.isPressed)
            return;
        if (Gamepad.current != null)
            foreach (var control in Gamepad.current.allControls)
                if (control is ButtonControl button && button.isPressed)
                    return;
        RestoreModule();
        if (_captureSelection != null && _captureSelection.activeInHierarchy)
            EventSystem.current?.SetSelectedGameObject(_captureSelection);
        BlockBack();
    }

    void RestoreModule()
    {
        // The module's state is written back only if a capture actually changed it, so
        // _moduleWasEnabled always holds a recorded value.
        if (_restoreModule || _capturingRow != null)
            if (_uiModule != null) _uiModule.enabled = _moduleWasEnabled;
        _restoreModule = false;
        _capturingRow = null;
    }

    void DisposeCapture()
    {
        // The field is cleared before disposing, so IsCapturing and the guards already read false
        // during disposal.
        var operation = _capture;
        _capture = null;
        operation?.Dispose();
    }

    /// <summary>
    /// Rewrites each row's value text from its entry's current DisplayName.
    /// </summary>
    void RefreshValues()
    {
        foreach (var row in _rows)
            row.value.text = row.entry.DisplayName;
    }

    void RefreshText()
    {
        if (_entryButton != null)
            _entryButton.GetComponentInChildren<TMP_Text>(true).text =
                GameLocalization.Text("controls.title");
        foreach (var pair in _labels)
            if (pair.text != null)
                pair.text.text = GameLocalization.Text(pair.key);
        // While capturing, the row being captured keeps its "…" placeholder.
        if (IsOpen && !IsCapturing) RefreshValues();
    }

    /// <summary>Scrolls only if the panel's own ScrollRect does not show the
    /// given row entirely.</summary>
    public void Reveal(RectTransform row)
    {
        // Content y counts downward from the top. For example, with a 300-high viewport at
        // position 0, a row at top 320 and 54 high ends at 374 > 300, so the position becomes 74.
        // The result is clamped between 0 and the content height minus the viewport height.
        if (_scroll == null || !IsOpen) return;
        Canvas.ForceUpdateCanvases();
        float top = -row.anchoredPosition.y;
        float bottom = top + row.rect.height;
        float position = _content.anchoredPosition.y;
        if (top < position) position = top;
        else if (bottom > position + _viewport.rect.height)
            position = bottom - _viewport.rect.height;
        _scroll.StopMovement();
        _content.anchoredPosition = new Vector2(0f,
            Mathf.Clamp(position, 0f,
                Mathf.Max(0f, _content.rect.height - _viewport.rect.height)));
    }

    /// <summary>
    /// The label is built inactive and enabled only after its font, size and text are set.
    /// Auto-size shrinks to 76% of the given size, for example from 30 down to 22.8. Labels have
    /// raycasting off so clicks reach the button beneath them.
    /// </summary>
    TMP_Text Label(Transform parent, string key, float size,
        Vector2 min, Vector2 max)
    {
        var rect = Rect(key ?? "Label", parent);
        rect.gameObject.SetActive(false);
        rect.anchorMin = min; rect.anchorMax = max;
        rect.offsetMin = new Vector2(8, 0); rect.offsetMax = new Vector2(-8, 0);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        _style.ApplyText(text);
        text.fontSize = text.fontSizeMax = size;
        text.fontSizeMin = size * .76f; text.enableAutoSizing = true;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.raycastTarget = false;
        rect.gameObject.AddComponent<LocalizedUIFont>().role =
            LocalizedFontRole.Menu;
        if (key != null)
        {
            _labels.Add((text, key));
            text.text = GameLocalization.Text(key);
        }
        rect.gameObject.SetActive(true);
        return text;
    }

    /// <summary>
    /// The transparent image gives the button a raycast target, and transitions are off, leaving
    /// visual feedback to the style's Decorate. The Back button is decorated with 85, and every
    /// other keyed button with 140.
    /// </summary>
    Button Button(Transform parent, string key, System.Action click,
        Vector2 min, Vector2 max)
    {
        var rect = Rect(key ?? "Binding", parent);
        rect.anchorMin = min; rect.anchorMax = max;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var image = rect.gameObject.AddComponent<Image>();
        image.color = Color.clear;
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.transition = Selectable.Transition.None;
        button.onClick.AddListener(() => click());
        if (key != null)
        {
            var label = Label(rect, key, 30f,
                new Vector2(.075f,.04f), new Vector2(.97f,.96f));
            _style.Decorate(
                button, label, 27f,
                key == "controls.back" ? 85 : 140);
        }
        return button;
    }

    /// <summary>
    /// A 140×6 underline pinned at the label's lower-left anchor and shifted by the label's left
    /// inset, so it sits under the text's start.
    /// </summary>
    Image DeviceMark(Button button)
    {
        var text = button.GetComponentInChildren<TMP_Text>().rectTransform;
        var underline = _style.MakeUnderline(button.transform, "ActiveDevice");
        var mark = underline.rectTransform;
        var anchor = new Vector2(text.anchorMin.x, text.anchorMin.y);
        mark.anchorMin = mark.anchorMax = anchor; mark.pivot = new(0, .5f);
        mark.anchoredPosition = new Vector2(text.offsetMin.x, 1f);
        mark.sizeDelta = new Vector2(140f, 6f);
        return underline;
    }

    /// <summary>
    /// The new object takes its parent's layer so it renders and raycasts with the menu.
    /// </summary>
    static RectTransform Rect(string name, Transform parent)
    {
        var rect = new GameObject(name,
            typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.gameObject.layer = parent.gameObject.layer;
        return rect;
    }

    static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Anchors the rect across the top of its parent with a 16-unit horizontal inset, y units down,
    /// at the given height.
    /// </summary>
    static void PlaceRow(
        RectTransform rect, float y, float height)
    {
        rect.anchorMin = new Vector2(0, 1);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 1);
        rect.anchoredPosition = new Vector2(0, -y);
        rect.sizeDelta = new Vector2(-16, height);
    }

    /// <summary>
    /// Explicit mode makes navigation follow exactly these links; any neighbour left null becomes a
    /// dead end in that direction.
    /// </summary>
    static void SetNavigation(Selectable target, Selectable up,
        Selectable down, Selectable left = null, Selectable right = null)
    {
        if (target == null) return;
        target.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit,
            selectOnUp = up, selectOnDown = down,
            selectOnLeft = left, selectOnRight = right
        };
    }

    static void Select(Selectable target)
    {
        EventSystem.current?.SetSelectedGameObject(target.gameObject);
    }

    /// <summary>
    /// Destroy is used in play mode, and DestroyImmediate otherwise.
    /// </summary>
    static void Release(GameObject target)
    {
        if (Application.isPlaying) Object.Destroy(target);
        else Object.DestroyImmediate(target);
    }

    /// <summary>
    /// Suppresses Back for the rest of this frame and for 0.15 seconds of unscaled time.
    /// </summary>
    void BlockBack()
    {
        _ignoreBackFrame = Time.frameCount;
        _ignoreBackUntil = Time.unscaledTime + .15f;
    }

    /// <summary>
    /// Disabling the host tears down any capture and hides the page, so the UI module is not left
    /// disabled.
    /// </summary>
    void OnDisable() { HideImmediately(); }

    void OnDestroy()
    {
        // Unsubscribes the handler added in Attach, then releases the separately parented panel.
        GameLocalization.Changed -= RefreshText;
        HideImmediately();
        if (_panel != null) Release(_panel);
    }
}
