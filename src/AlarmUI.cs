/*
 * A smartphone app panel that shows the alarm hour and on/off state, steps the hour with
 * horizontal Move input and toggles the alarm with Use. Open slides it up from below, and Back
 * slides it down and then deactivates it. Hour and enabled state live in SceneVariables: the hour
 * is written directly, while toggling goes through GameManager. Every handler first checks
 * AcceptInput, and Refresh runs each frame but only rewrites the text and icons when a shown value
 * changes. OnDisable puts scales and position back, and closes the smartphone app once the object
 * is inactive.
 */
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class AlarmUI : MonoBehaviour, IMorningSaveParticipant
{
    [SerializeField] private SmartPhone_Main smartphone;
    [SerializeField] private TMP_Text hourText;
    [SerializeField] private GameObject alarmOn, alarmOff;
    [Header("Feedback")]
    [SerializeField] private Transform hourFeedback;
    [SerializeField] private Transform toggleFeedback;
    [SerializeField] private Transform leftFeedback;
    [SerializeField] private Transform rightFeedback;
    [Header("Optional input tips")]
    [SerializeField] private TMP_Text useTip;
    [SerializeField] private TMP_Text backTip;
    [SerializeField] private TMP_SpriteAsset inputSprites;
    [SerializeField, Min(0.01f)] private float transitionDuration = 0.22f;
    [SerializeField, Min(0)] private float slideDistance = 500f;
    /// <summary>
    /// OnMove reads directions only through TryRead on this gate, and OnEnable resets it against
    /// the Move action.
    /// </summary>
    private readonly DiscreteMoveGate _moveGate = new(0.1f);
    /// <summary>
    /// Rest scale of each feedback transform, stored once, so every punch restarts from it rather
    /// than from a scale caught mid-punch.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Transform, Vector3> _scales = new();
    /// <summary>
    /// Live punch tween per target, so a new punch on the same target stops the old one first.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Transform, Tween> _punches = new();
    /// <summary>
    /// Reused buffer that InputManager.GetHintControls fills in SetTip.
    /// </summary>
    private readonly System.Collections.Generic.List<InputControl> _hintControls = new();
    private RectTransform _rect;
    private Vector2 _homePosition;
    private Vector3 _homeScale;
    private Tween _transition;
    /// <summary>
    /// BeginInputGuard sets these two fields: input is refused during the opening frame and until
    /// transitionDuration of unscaled time has passed.
    /// </summary>
    private int _openedFrame;
    private float _allowInputAt;
    private bool _closing;
    /// <summary>
    /// Last values written to the UI; while _hasDisplayedState is false, the next Refresh writes
    /// both.
    /// </summary>
    private bool _displayedEnabled;
    private bool _hasDisplayedState;
    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 440;
    /// <summary>
    /// A panel that is sliding out is saved as closed.
    /// </summary>
    public string CaptureSave() => JsonUtility.ToJson(new AlarmViewSave { open = gameObject.activeSelf && !_closing });
    public void RestoreSave(string json)
    {
        var save = JsonUtility.FromJson<AlarmViewSave>(json);
        // Any version other than 1 is rejected.
        if (save == null || save.version != 1)
            throw new System.InvalidOperationException("Invalid saved alarm location.");
        // Clearing _hasDisplayedState forces a full redraw, since the scene values may differ from
        // what was shown before.
        _closing = false; _hasDisplayedState = false;
        gameObject.SetActive(save.open);
    }
    [System.Serializable] private sealed class AlarmViewSave { public int version = 1; public bool open; }

    private void Awake()
    {
        // This cast requires a RectTransform; the home position and scale captured here are the
        // slide target and the values OnDisable restores.
        _rect = (RectTransform)transform;
        _homePosition = _rect.anchoredPosition;
        _homeScale = transform.localScale;
        Remember(hourFeedback); Remember(toggleFeedback); Remember(leftFeedback); Remember(rightFeedback);
    }
    public void Open()
    {
        gameObject.SetActive(true);
        _closing = false;
        BeginInputGuard();
        InputManager.BlockUseFor(transitionDuration);
        StopTransition();
        // Snapping to the closed spot first makes each slide start from the same place; home (0,0)
        // with slideDistance 500 starts it at (0,-500).
        _rect.anchoredPosition = ClosedPosition;
        _transition = Tween.UIAnchoredPosition(_rect, _homePosition, transitionDuration, Ease.OutSine);
        Refresh();
    }
    private Vector2 ClosedPosition => _homePosition - new Vector2(0f, slideDistance);

    private void OnEnable()
    {
        _closing = false; _hasDisplayedState = false;
        BeginInputGuard(); _moveGate.Reset(InputManager.Controls.SmartPhone.Move);
        InputManager.Controls.SmartPhone.Move.performed += OnMove;
        InputManager.Controls.SmartPhone.Move.canceled += OnMove;
        InputManager.Controls.SmartPhone.Use.performed += OnUse;
        InputManager.Controls.SmartPhone.Exit.performed += OnBack;
        InputManager.ActiveDeviceChanged += RefreshTips;
        GameLocalization.Changed += RefreshTips;
        InputSystem.onActionChange += OnActionChange;
        Refresh(); RefreshTips();
    }
    private void OnDisable()
    {
        InputManager.Controls.SmartPhone.Move.performed -= OnMove;
        InputManager.Controls.SmartPhone.Move.canceled -= OnMove;
        InputManager.Controls.SmartPhone.Use.performed -= OnUse;
        InputManager.Controls.SmartPhone.Exit.performed -= OnBack;
        InputManager.ActiveDeviceChanged -= RefreshTips;
        GameLocalization.Changed -= RefreshTips;
        InputSystem.onActionChange -= OnActionChange;
        StopTransition();
        foreach (var punch in _punches) if (punch.Value.isAlive) punch.Value.Stop();
        _punches.Clear();
        foreach (var pair in _scales) if (pair.Key != null) pair.Key.localScale = pair.Value;
        transform.localScale = _homeScale;
        if (_rect != null) _rect.anchoredPosition = _homePosition;
        // If the component is disabled mid slide-out while the object is still active,
        // deactivating it keeps the panel closed. Only an inactive object closes the smartphone
        // app.
        if (_closing && gameObject.activeSelf) gameObject.SetActive(false);
        if (!gameObject.activeSelf) smartphone?.CloseApp();
    }
    private void BeginInputGuard() { _openedFrame = Time.frameCount; _allowInputAt = Time.unscaledTime + transitionDuration; }
    /// <summary>
    /// Input is refused during phone calls, while closing, while time is paused, in the opening
    /// frame, before the guard time, while Use is blocked, and while the phone is being put away.
    /// </summary>
    private bool AcceptInput => !PhoneCallManager.BlocksPhoneApps && !_closing && Time.timeScale > 0 && Time.frameCount != _openedFrame && Time.unscaledTime >= _allowInputAt && !InputManager.IsUseBlocked
        && (smartphone == null || !smartphone.IsPuttingAway);

    private void OnMove(InputAction.CallbackContext context)
    {
        // Input with no horizontal part is ignored.
        if (!_moveGate.TryRead(context, out var direction) || !AcceptInput || direction.x == 0) return;
        SceneVariables variables = SceneVariables.Instance;
        if (variables == null) return;
        int delta = direction.x > 0 ? 1 : -1;
        // Clamp, step and wrap: 23+1+24=48, 48%24=0, and 0-1+24=23, 23%24=23; the +24 keeps the
        // value non-negative before the modulo.
        variables.alarmHours = (Mathf.Clamp(variables.alarmHours, 0, 23) + delta + 24) % 24;
        Refresh();
        Punch(hourFeedback, 0.08f);
        Punch(delta > 0 ? rightFeedback : leftFeedback, 0.12f);
        smartphone?.NavigationAnimate(new Vector2(delta, 0), true);
    }
    private void OnUse(InputAction.CallbackContext context)
    {
        if (!context.performed || !AcceptInput) return;
        SceneVariables variables = SceneVariables.Instance;
        GameManager game = GameManager.Instance;
        if (variables == null || game == null) return;
        // Enabling passes the current hour, so the alarm is set to what the panel shows.
        if (variables.alarmEnabled) game.DisableAlarm(); else game.SetAlarm(variables.alarmHours);
        // IsUseBlocked feeds AcceptInput, so no second toggle can land within 0.2 seconds.
        InputManager.BlockUseFor(0.2f);
        Refresh();
        Punch(toggleFeedback, 0.1f);
        smartphone?.ActionAnimate(0.7f);
        smartphone?.PlaySound("Confirm");
    }
    private void OnBack(InputAction.CallbackContext context)
    {
        if (!context.performed || !AcceptInput) return;
        // Setting this first makes AcceptInput refuse input during the slide-out; SetActive(false)
        // on completion then runs OnDisable, which closes the app.
        _closing = true;
        smartphone?.PlaySound("Back");
        smartphone?.ActionAnimate(0.5f);
        StopTransition();
        _transition = Tween.UIAnchoredPosition(_rect, ClosedPosition, transitionDuration, Ease.InSine).OnComplete(() => gameObject.SetActive(false));
    }
    private void Update()
    {
        // Polling shows changes made elsewhere; it stays cheap because Refresh writes only on
        // change.
        Refresh();
    }

    private int _displayedHour = -1;
    private void Refresh()
    {
        SceneVariables variables = SceneVariables.Instance;
        if (variables == null) return;
        // The shown hour is clamped, so 25 displays as 23, and D2 pads 7 to "07".
        int hour = Mathf.Clamp(variables.alarmHours, 0, 23);
        if (!_hasDisplayedState || _displayedHour != hour)
        {
            _displayedHour = hour;
            if (hourText != null) hourText.text = hour.ToString("D2");
        }
        if (!_hasDisplayedState || _displayedEnabled != variables.alarmEnabled)
        {
            _displayedEnabled = variables.alarmEnabled;
            if (alarmOn != null) alarmOn.SetActive(_displayedEnabled);
            if (alarmOff != null) alarmOff.SetActive(!_displayedEnabled);
        }
        _hasDisplayedState = true;
    }
    private void Remember(Transform target) { if (target != null && !_scales.ContainsKey(target)) _scales.Add(target, target.localScale); }
    private void Punch(Transform target, float strength)
    {
        if (target == null) return; Remember(target);
        if (_punches.TryGetValue(target, out Tween previous) && previous.isAlive) previous.Stop();
        // Resetting to rest scale before the new punch keeps repeated punches from drifting; the
        // punch size is rest scale times strength, e.g. 1 × 0.12.
        target.localScale = _scales[target];
        _punches[target] = Tween.PunchScale(target, _scales[target] * strength, 0.22f, 2, true, Ease.Default);
    }
    private void StopTransition() { if (_transition.isAlive) _transition.Stop(); }
    private void OnActionChange(object sender, InputActionChange change)
    {
        // Only binding changes affect which glyph the tips show.
        if (change == InputActionChange.BoundControlsChanged) RefreshTips();
    }
    private void RefreshTips()
    {
        SetTip(useTip, InputManager.Controls.SmartPhone.Use, "hint.alarm_toggle");
        SetTip(backTip, InputManager.Controls.SmartPhone.Exit, "hint.back_button");
    }
    private void SetTip(TMP_Text label, InputAction action, string key)
    {
        if (label == null) return;
        label.richText = true;
        label.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);
        InputManager.GetHintControls(action, _hintControls);
        string glyph = InputManager.GetButtonLabel(action);
        // Looks up the first hint control in the sprite asset, e.g. a keyboard control named "e"
        // becomes "keyboard_e". A match replaces the text button label with an inline sprite, and
        // otherwise the label stays.
        if (_hintControls.Count > 0 && label.spriteAsset != null)
        {
            InputControl control = _hintControls[0];
            string prefix = control.device is Keyboard ? "keyboard_" : "gamepad_";
            int index = label.spriteAsset.GetSpriteIndexFromName(prefix + control.name);
            if (index >= 0) glyph = $"<sprite index={index}>";
        }
        // The glyph or label is inserted into the localized hint string.
        label.text = GameLocalization.Text(key, glyph);
    }
}
