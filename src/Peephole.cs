/*
 * Lets the player look through a door peephole and, while looking, tap a button to push a door
 * event's progress bar to completion. Enter takes a camera override, hides the in-game UI, freezes
 * movement and interaction, switches to mini-game input and fades a post-process volume in; event
 * taps are enabled once that fade ends. Update steers the camera within angle limits and watches
 * the event session. OnClose fades out and RestoreImmediately undoes every change. SetEventNoise
 * is separate: it lets one running environment event at a time drive a particle effect at the
 * door.
 */
using System.Collections.Generic;
using Unity.Cinemachine;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class Peephole : MonoBehaviour
{
    [SerializeField] private InteractPoint interactPoint;
    [SerializeField] private GameObject peepholeCamera;
    [SerializeField] private Volume peepholeVolume;
    [SerializeField] private CinemachineBrain cameraBrain;
    [SerializeField, Min(0.01f)] private float transitionDuration = 0.15f;

    [Header("Look"),SerializeField, Range(0f, 30f)] private float horizontalLimit = 8f;
    [SerializeField, Range(0f, 30f)] private float verticalLimit = 6f;
    [SerializeField, Min(0f)] private float lookSpeed = 20f;
    [SerializeField, Min(0.01f)] private float lookSmoothness = 12f;

    [Header("Door Event")]
    [SerializeField] private EnvironmentEventManager manager;
    [SerializeField] private Transform socket;
    [SerializeField] private ParticleSystem eventNoiseVFX;
    /// <summary>
    /// The one event currently driving eventNoiseVFX; only a stop request from this same event
    /// clears it.
    /// </summary>
    private EnvironmentEvent _noiseSource;
    [Header("Progress UI")]
    [SerializeField] private CanvasGroup interactionUI;
    [SerializeField] private Image progressFill;
    [SerializeField] private TMP_Text tapText;
    [SerializeField] private TMP_SpriteAsset inputSprites;
    [SerializeField] private Transform punchTarget;
    [SerializeField, Range(0.01f, 1f)] private float fillPerPress = 0.1f;
    [SerializeField, Min(0.01f)] private float fadeDuration = 0.15f;
    [Header("Tap Feedback")]
    [SerializeField] private CharacterAudio catAudio;
    [SerializeField] private CharacterAudio doorAudio;
    [SerializeField] private string meowSoundId = "Meow";
    [SerializeField] private string knockSoundId = "DoorKnock";
    [SerializeField, Min(0f)] private float cameraShake = 0.015f;
    [SerializeField, Min(0f)] private float punchScale = 0.1f;
    [SerializeField, Min(0f)] private float punchRotation = 8f;
    [SerializeField] private UnityEngine.Events.UnityEvent onTapped = new();

    /// <summary>
    /// _owner and _session are set together in BeginEventSession and cleared together in
    /// CloseEventSession; a non-null _session is what IsInteractingWithEvent reports.
    /// </summary>
    private EnvironmentEvent _owner;
    private IEnvironmentEventProgressInteraction _session;
    private bool _eventInteractionEnabled;
    private bool _uiShown;
    private float _fill;
    /// <summary>
    /// Frame on which event interaction was enabled; presses arriving on that frame are ignored.
    /// </summary>
    private int _openedFrame;
    private Tween _fade;
    private Sequence _punch;
    private Vector3 _baseScale;
    private Quaternion _baseRotation;
    private Transform _punchTarget;
    private readonly List<InputControl> _hintControls = new();

    private PlayerController _movement;
    private PlayerInteractActive _interaction;
    private CameraManager _cameraManager;
    /// <summary>
    /// Holds the brain's default blend while Enter's shorter blend is in place; _blendOverridden
    /// says whether it still has to be put back.
    /// </summary>
    private CinemachineBlendDefinition _previousBlend;
    private bool _blendOverridden;

    private Quaternion _homeRotation;
    private Vector2 _targetLook;
    private Vector2 _currentLook;
    private Tween _volumeTween;
    private bool _viewing;
    private bool _closing;
    /// <summary>
    /// Whether the controller was enabled before entering, so leaving only re-enables it if it was.
    /// </summary>
    private bool _restoreMovement;
    /// <summary>
    /// Set only when Enter hid the in-game UI, so teardown shows it again only then.
    /// </summary>
    private bool _uiHidden;
    public bool IsInteractingWithEvent => _session != null;
    public bool IsViewing => _viewing;
    /// <summary>World point rendered by the peephole camera.</summary>
    public Vector3 ViewPosition => peepholeCamera != null ? peepholeCamera.transform.position : transform.position;
    public event System.Action ViewingStarted;

    private void Awake()
    {
        // Clears any leftover noise effect and hides the progress UI before the peephole can be
        // opened.
        StopEventNoise();
        InitializeEventUI();
        if (interactPoint != null)
        {
            interactPoint.Setup(
                Enter,
                _ => Enter()
            );
        }

        if (peepholeCamera != null)
        {
            // The authored local rotation is the centre of the look range; look offsets are
            // applied on top of it every frame.
            _homeRotation = peepholeCamera.transform.localRotation;
            peepholeCamera.SetActive(false);
        }
        if (peepholeVolume != null)
            peepholeVolume.weight = 0f;
        if (cameraBrain == null)
            cameraBrain = FindAnyObjectByType<CinemachineBrain>();
    }

    public void SetEventNoise(EnvironmentEvent source, bool active)
    {
        if (active)
        {
            // Only one event can claim the single visual source; a new occurrence wins.
            if (source == null || !source.IsRunning || !isActiveAndEnabled ||
                _noiseSource == source)
                return;

            _noiseSource = source;
            // The source is recorded even with no effect assigned, so a later stop from the same
            // event still matches.
            if (eventNoiseVFX == null) return;
            eventNoiseVFX.gameObject.SetActive(true);
            eventNoiseVFX.Play();
        }
        else if (_noiseSource == source)
        {
            // Stop requests from any other event are ignored, so an older occurrence cannot clear
            // a newer one's effect.
            StopEventNoise();
        }
    }

    private void StopEventNoise()
    {
        _noiseSource = null;
        if (eventNoiseVFX != null) eventNoiseVFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private InteractionResult Enter()
    {
        // Entering is refused while already viewing or fading out, while paused, or during a day
        // transition; every refusal returns a default result.
        if (_viewing || _closing || !isActiveAndEnabled || Time.timeScale <= 0f ||
            GameManager.Instance == null || GameManager.Instance.IsDayTransitionActive)
            return default;
        GameObject player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        if (player == null || interactPoint == null || peepholeCamera == null || peepholeVolume == null)
        {
            Debug.LogWarning("Peephole: assign Interact Point, Peephole Camera and Peephole Volume.", this);
            return default;
        }

        _movement = player.GetComponent<PlayerController>();
        _interaction = player.GetComponent<PlayerInteractActive>();
        _cameraManager = CameraManager.Instance;
        // A missing player component or camera manager aborts before the camera, blend or input
        // are touched.
        if (_movement == null || _interaction == null || _cameraManager == null) return default;

        // The default blend becomes an ease-in-out of transitionDuration so the camera cut runs
        // alongside the volume fade; the old blend is kept for RestoreCameraBlend.
        if (cameraBrain != null)
        {
            _previousBlend = cameraBrain.DefaultBlend;
            cameraBrain.DefaultBlend = new CinemachineBlendDefinition(
                CinemachineBlendDefinition.Styles.EaseInOut, transitionDuration);
            _blendOverridden = true;
        }
        // If the override is refused, the blend swap is undone and nothing else has changed yet.
        if (!_cameraManager.TryBeginOverride(this, peepholeCamera))
        {
            RestoreCameraBlend();
            return default;
        }

        _viewing = true;
        ViewingStarted?.Invoke();
        GameManager.Instance.SetInGameUIVisible(false, 0f);
        _uiHidden = true;
        // The view always starts centred.
        _targetLook = _currentLook = Vector2.zero;
        peepholeCamera.transform.localRotation = _homeRotation;
        _restoreMovement = _movement.enabled;
        _movement.enabled = false;
        _interaction.SetUseEventsSuspended(true);
        InputManager.StartMiniGame();
        // Both Close and Use2 exit; these handlers are removed again in OnClose and
        // RestoreImmediately.
        InputManager.Controls.MiniGames.Close.performed += OnClose;
        InputManager.Controls.MiniGames.Use2.performed += OnClose;
        peepholeVolume.gameObject.SetActive(true);
        peepholeVolume.enabled = true;
        FadeVolume(1f);
        // Event taps turn on only after the fade-in finishes, and only if the view is still open
        // then.
        _volumeTween.OnComplete(() =>
        {
            if (_viewing) EnableEventInteraction();
        });
        return default;
    }

    private void Update()
    {
        if (!_viewing && !_closing) return;
        // A day transition starting mid-view forces an immediate teardown without restoring
        // mini-game input.
        if (GameManager.Instance == null || GameManager.Instance.IsDayTransitionActive)
        {
            RestoreImmediately(false);
            return;
        }
        // During the closing fade only the transition check above runs; look and event handling
        // stop.
        if (!_viewing || Time.timeScale <= 0f) return;

        if (_eventInteractionEnabled)
        {
            // The session is cancelled if its event object is gone, disabled, or no longer reports
            // an active interaction.
            if (IsInteractingWithEvent &&
                (_owner == null || !_owner.isActiveAndEnabled || !_session.IsInteractionActive))
                CloseEventSession(cancel: true);
            RefreshEventAvailability();
        }

        Vector2 input = Vector2.ClampMagnitude(
            InputManager.Controls.MiniGames.Move.ReadValue<Vector2>(), 1f);
        // With lookSpeed 20 and the stick fully right, the target moves 20 degrees per second and
        // reaches horizontalLimit 8 after 0.4 s.
        _targetLook += input * (lookSpeed * Time.deltaTime);
        _targetLook.x = Mathf.Clamp(_targetLook.x, -horizontalLimit, horizontalLimit);
        _targetLook.y = Mathf.Clamp(_targetLook.y, -verticalLimit, verticalLimit);
        // Frame-rate independent smoothing: with lookSmoothness 12 at 60 fps the factor is 1 -
        // e^-0.2, about 0.18 of the remaining gap per frame.
        _currentLook = Vector2.Lerp(_currentLook, _targetLook,
            1f - Mathf.Exp(-lookSmoothness * Time.deltaTime));

        // Positive vertical input gives a negative pitch, which tilts the camera up.
        peepholeCamera.transform.localRotation = _homeRotation *
            Quaternion.Euler(-_currentLook.y, _currentLook.x, 0f);
    }

    private void OnClose(InputAction.CallbackContext context)
    {
        // _viewing is cleared first, so a second press during the fade-out does nothing.
        if (!context.performed || !_viewing || Time.timeScale <= 0f) return;
        _viewing = false;
        _closing = true;
        DisableEventInteraction();
        InputManager.Controls.MiniGames.Close.performed -= OnClose;
        InputManager.Controls.MiniGames.Use2.performed -= OnClose;
        // The override ends at the start of the fade-out, so the camera blends back while the
        // volume fades.
        if (_cameraManager != null) _cameraManager.EndOverride(this);
        FadeVolume(0f);
        // Mini-game input is handed back only once the fade-out completes.
        _volumeTween.OnComplete(() => RestoreImmediately(true));
    }

    private void FadeVolume(float target)
    {
        // Stopping a running fade first makes the new tween start from the current weight, so
        // reversing mid-fade has no jump.
        if (_volumeTween.isAlive) _volumeTween.Stop();
        _volumeTween = Tween.Custom(
            peepholeVolume.weight,
            target,
            transitionDuration,
            value =>
            {
                if (peepholeVolume != null) peepholeVolume.weight = value;
            },
            Ease.InOutSine);
    }

    /// <summary>
    /// Undoes everything Enter changed; each step is guarded by a null check or its own flag, and
    /// the flags are reset, so repeated calls do not restore things twice.
    /// </summary>
    private void RestoreImmediately(bool restoreInput)
    {
        _viewing = _closing = false;
        DisableEventInteraction();
        InputManager.Controls.MiniGames.Close.performed -= OnClose;
        InputManager.Controls.MiniGames.Use2.performed -= OnClose;
        if (_volumeTween.isAlive) _volumeTween.Stop();
        if (peepholeVolume != null) peepholeVolume.weight = 0f;
        if (_uiHidden && GameManager.Instance != null)
            GameManager.Instance.SetInGameUIVisible(true, 0.15f);
        _uiHidden = false;
        if (_cameraManager != null) _cameraManager.EndOverride(this);
        if (peepholeCamera != null) peepholeCamera.transform.localRotation = _homeRotation;
        RestoreCameraBlend();
        if (_interaction != null) _interaction.SetUseEventsSuspended(false);
        if (_movement != null && _restoreMovement) _movement.enabled = true;
        _restoreMovement = false;
        // Day transitions and teardown while unloading pass false and leave input handling alone.
        if (restoreInput) InputManager.StopMiniGame(false);
    }

    private void RestoreCameraBlend()
    {
        if (_blendOverridden && cameraBrain != null)
            cameraBrain.DefaultBlend = _previousBlend;
        _blendOverridden = false;
    }

    private void InitializeEventUI()
    {
        if (interactionUI != null)
        {
            interactionUI.alpha = 0f;
            interactionUI.interactable = interactionUI.blocksRaycasts = false;
            // Punches act on punchTarget or, if unset, the UI itself; its rest scale and rotation
            // are stored so ResetPunch can return to them.
            _punchTarget = punchTarget != null ? punchTarget : interactionUI.transform;
            _baseScale = _punchTarget.localScale;
            _baseRotation = _punchTarget.localRotation;
        }
        if (progressFill != null) progressFill.fillAmount = 0f;
    }

    private void EnableEventInteraction()
    {
        if (_eventInteractionEnabled || !_viewing || !isActiveAndEnabled) return;
        // With none of the four door-event references set the peephole is view-only and stays
        // silent; a partial setup logs a warning instead.
        if (manager == null && socket == null && interactionUI == null && progressFill == null) return;
        if (interactionUI == null || progressFill == null || manager == null || socket == null)
        { Debug.LogWarning("Peephole: assign Manager, Socket, Interaction UI and Progress Fill for door events.", this); return; }
        _eventInteractionEnabled = true;
        _fill = progressFill.fillAmount = 0f;
        _openedFrame = Time.frameCount;
        // Falls back to the player's CharacterAudio for the meow sound when none is assigned.
        if (catAudio == null && SceneVariables.Instance != null && SceneVariables.Instance.player != null)
            catAudio = SceneVariables.Instance.player.GetComponent<CharacterAudio>();
        InputManager.Controls.MiniGames.Use1.performed += OnEventUse;
        // The tap hint is rebuilt on device change, language change and rebinding.
        InputManager.ActiveDeviceChanged += RefreshEventHint;
        GameLocalization.Changed += RefreshEventHint;
        InputSystem.onActionChange += OnActionChange;
        RefreshEventHint();
        RefreshEventAvailability();
    }
    private bool TryGetAvailableEvent(out EnvironmentEvent owner, out IEnvironmentEventProgressInteraction session)
    {
        owner = null; session = null;
        // An event is available only if the manager allows interaction at the socket, an event is
        // registered there, and its progress interaction reports CanInteract.
        if (manager == null || !manager.CanInteract(socket) || !manager.TryGetEvent(socket, out owner)) return false;
        session = owner.GetComponent<IEnvironmentEventProgressInteraction>();
        return session != null && session.CanInteract;
    }
    private void RefreshEventAvailability()
    {
        bool available = IsInteractingWithEvent || TryGetAvailableEvent(out _, out _);
        // The fill resets only when the UI is first appearing for an idle event, so a session in
        // progress keeps its fill.
        if (available && !_uiShown && !IsInteractingWithEvent) _fill = progressFill.fillAmount = 0f;
        SetUIVisible(available);
    }
    private bool BeginEventSession()
    {
        // The session is only adopted if Interact() on it succeeds.
        if (!TryGetAvailableEvent(out EnvironmentEvent e, out IEnvironmentEventProgressInteraction s) || !s.Interact()) return false;
        _owner = e; _session = s; _fill = progressFill.fillAmount = 0f;
        _session.InteractionEnded += OnEventInteractionEnded;
        return true;
    }
    private void DisableEventInteraction()
    {
        if (_eventInteractionEnabled)
        {
            _eventInteractionEnabled = false;
            InputManager.Controls.MiniGames.Use1.performed -= OnEventUse;
            InputManager.ActiveDeviceChanged -= RefreshEventHint;
            GameLocalization.Changed -= RefreshEventHint;
            InputSystem.onActionChange -= OnActionChange;
        }
        // Any open session is cancelled and the UI hidden at once, even when interaction was
        // already disabled.
        CloseEventSession(true);
        SetUIVisible(false, true);
    }
    private void OnEventUse(InputAction.CallbackContext context)
    {
        if (!context.performed || !_viewing || !_eventInteractionEnabled || Time.timeScale <= 0f ||
            Time.frameCount == _openedFrame ||
            GameManager.Instance == null || GameManager.Instance.IsDayTransitionActive) return;
        // The first press both starts the session and counts as a tap.
        if (!IsInteractingWithEvent && !BeginEventSession()) return;
        if (_owner == null || !_owner.isActiveAndEnabled || !_session.IsInteractionActive) return;

        // fillPerPress is clamped again to 0.01..1; with the default 0.1, ten presses fill the
        // bar, and a total just under 1 from rounding snaps to 1.
        _fill = Mathf.Clamp01(_fill + Mathf.Clamp(fillPerPress, 0.01f, 1f));
        if (_fill > 0.9999f) _fill = 1f;
        progressFill.fillAmount = _fill;
        if (catAudio != null) catAudio.PlayCharacterSound(meowSoundId);
        if (doorAudio != null) doorAudio.PlayCharacterSound(knockSoundId);
        if (CameraManager.Instance != null && cameraShake > 0f) CameraManager.Instance.ShakeCamera(cameraShake, 0.2f);
        ResetPunch();
        if (_punchTarget != null && punchScale > 0f)
            _punch = Sequence.Create().Group(Tween.PunchScale(_punchTarget, Vector3.one * punchScale,
                0.2f, 3f));
        if (_punchTarget != null && punchRotation > 0f)
        {
            if (!_punch.isAlive) _punch = Sequence.Create();
            _punch.Group(Tween.PunchLocalRotation(_punchTarget, new Vector3(0f, 0f, punchRotation),
                0.2f, 2f));
        }
        onTapped.Invoke();
        if (!IsInteractingWithEvent || _fill < 1f) return;

        // References are kept before the session is detached without cancelling, then used to
        // complete the event.
        IEnvironmentEventProgressInteraction session = _session;
        EnvironmentEvent eventOwner = _owner;
        CloseEventSession(false);
        if (eventOwner != null) session.CompleteInteraction();
        // While still viewing, the UI is refreshed so it hides or resets for the next event.
        if (_viewing) RefreshEventAvailability();
    }
    /// <summary>
    /// The session ended on its own, so it is detached without cancelling and the UI fades out.
    /// </summary>
    private void OnEventInteractionEnded() { CloseEventSession(false); SetUIVisible(false); }
    private void CloseEventSession(bool cancel)
    {
        if (!IsInteractingWithEvent) return;
        IEnvironmentEventProgressInteraction session = _session;
        EnvironmentEvent eventOwner = _owner;
        _session = null; _owner = null;
        session.InteractionEnded -= OnEventInteractionEnded;
        ResetPunch();
        // Only explicit cancellations call CancelInteraction; completions and sessions that ended
        // on their own are just detached.
        if (cancel && eventOwner != null) session.CancelInteraction();
    }
    private void SetUIVisible(bool visible, bool immediate = false)
    {
        // immediate forces the update even when visibility is unchanged, snapping alpha during
        // teardown.
        if (_uiShown == visible && !immediate) return;
        _uiShown = visible;
        if (interactionUI == null) return;
        if (_fade.isAlive) _fade.Stop();
        if (visible) interactionUI.gameObject.SetActive(true); else ResetPunch();
        float target = visible ? 1f : 0f;
        if (immediate) interactionUI.alpha = target;
        else if (!Mathf.Approximately(interactionUI.alpha, target))
            _fade = Tween.Alpha(interactionUI, target, fadeDuration, Ease.InOutSine);
    }
    private void ResetPunch()
    {
        if (_punch.isAlive) _punch.Stop();
        if (_punchTarget == null) return;
        _punchTarget.localScale = _baseScale;
        _punchTarget.localRotation = _baseRotation;
    }
    private void OnActionChange(object changed, InputActionChange change)
    { if (change == InputActionChange.BoundControlsChanged) RefreshEventHint(); }
    private void RefreshEventHint()
    {
        if (tapText == null) return;
        tapText.richText = true;
        tapText.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);
        var action = InputManager.Controls.MiniGames.Use1;
        InputManager.GetHintControls(action, _hintControls);
        string sprite = InputManager.GetButtonLabel(action);
        // When a bound control is found and the glyph asset has a sprite named keyboard_ or
        // gamepad_ plus the control name, that sprite replaces the generic button label.
        if (_hintControls.Count > 0 && tapText.spriteAsset != null)
        {
            var control = _hintControls[0];
            string prefix = control.device is Keyboard ? "keyboard_" : "gamepad_";
            int index = tapText.spriteAsset.GetSpriteIndexFromName(prefix + control.name);
            if (index >= 0) sprite = $"<sprite index={index}>";
        }
        tapText.text = GameLocalization.Text("hint.tap_button", sprite);
    }

    private void OnDisable()
    {
        StopEventNoise();
        if (!_viewing && !_closing) return;
        // Input is restored only if the scene is still loaded, the global action map is enabled
        // and no day transition is running.
        bool restoreInput = gameObject.scene.isLoaded && InputManager.Controls.Global.enabled &&
            (GameManager.Instance == null || !GameManager.Instance.IsDayTransitionActive);
        RestoreImmediately(restoreInput);
    }
}
