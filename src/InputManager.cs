/*
 * A static hub that owns the generated controls and binding settings and decides which of the
 * Player, SmartPhone and MiniGames maps are enabled as play moves between normal control, phone,
 * mini-games, phone calls, game over and suspension. Most entry points check the game-over and
 * phone-call flags first and route to ApplyGameOverInput or ApplyPhoneCallInput. Those disable
 * every gameplay map and enable at most Player/Move. While gameplay is suspended the maps stay
 * off, and requested actions are queued in SavedActions for ResumeGameplay to enable. It also
 * tracks the last keyboard or gamepad to perform an action, for hints and labels, and a short
 * window during which "use" counts as blocked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public static class InputManager
{
    public static InputSystem_Actions Controls { get; private set; }
    public static InputBindingSettings Bindings { get; private set; }
    /// <summary>
    /// Looked up by name with throwOnNotFound set, so the static constructor fails if any of the
    /// three maps is absent.
    /// </summary>
    private static readonly InputActionMap[] GameplayMaps;
    /// <summary>
    /// Actions to enable on ResumeGameplay. SuspendGameplay fills it, and so do requests made while
    /// suspended; phone-call and game-over transitions empty it.
    /// </summary>
    private static readonly List<InputAction> SavedActions = new List<InputAction>();
    private static bool _gameplaySuspended;
    private static bool _phoneCallActive;
    private static bool _phoneCallMovementEnabled;
    private static bool _gameOverActive;
    private static bool _gameOverMovementEnabled;
    /// <summary>
    /// The unscaled-time deadline for the use block. _useBlockedFrame also blocks the very frame in
    /// which BlockUseFor was called, even with zero seconds.
    /// </summary>
    private static float _useBlockedUntil;
    private static int _useBlockedFrame = -1;

    public static bool IsUseBlocked
    {
        get
        {
            return _phoneCallActive
                || _gameOverActive
                || _gameplaySuspended
                || Time.timeScale <= 0f
                || Time.frameCount == _useBlockedFrame
                || Time.unscaledTime < _useBlockedUntil;
        }
    }

    /// <summary>
    /// Also requires Player/Move to be enabled. A null GameManager counts as having no day
    /// transition or game over.
    /// </summary>
    public static bool CanMoveDuringPhoneCall
    {
        get
        {
            return _phoneCallActive
                && _phoneCallMovementEnabled
                && !_gameOverActive
                && !_gameplaySuspended
                && Time.timeScale > 0f
                && Controls.Player.Move.enabled
                && (GameManager.Instance == null
                    || (!GameManager.Instance.IsDayTransitionActive
                        && !GameManager.Instance.IsGameOverActive));
        }
    }

    /// <summary>
    /// True only when no phone, mini-game, call, game over or suspension is active, time is
    /// running, and the Player smartphone action is enabled.
    /// </summary>
    public static bool CanOpenSmartphone
    {
        get
        {
            return !_phoneCallActive
                && !_gameOverActive
                && !_gameplaySuspended
                && Time.timeScale > 0f
                && Controls.Player.Smartphone.enabled
                && !Controls.SmartPhone.enabled
                && !Controls.MiniGames.enabled
                && (MiniGameManager.Instance == null || !MiniGameManager.Instance.IsPlaying)
                && (GameManager.Instance == null
                    || (!GameManager.Instance.IsDayTransitionActive
                        && !GameManager.Instance.IsGameOverActive));
        }
    }

    /// <summary>
    /// The deadline only ever moves later. At unscaled time 10, the default gives 10.2, and a later
    /// call with 0 keeps 10.2. Negative seconds clamp to 0 but still block the current frame.
    /// </summary>
    public static void BlockUseFor(float seconds = 0.2f)
    {
        _useBlockedFrame = Time.frameCount;
        _useBlockedUntil = Mathf.Max(_useBlockedUntil, Time.unscaledTime + Mathf.Max(0f, seconds));
    }
    public static InputDevice ActiveDevice { get; private set; }
    /// <summary>
    /// False while no device has been recorded yet.
    /// </summary>
    public static bool IsGamepad { get { return ActiveDevice is Gamepad; } }

    public static event Action ActiveDeviceChanged;

    /// <summary>
    /// Bindings are loaded before any map is enabled, so saved overrides are in place first.
    /// InitializeDeviceTracking also runs at load through its attribute, and because it
    /// unsubscribes before subscribing, the handlers are attached only once.
    /// </summary>
    static InputManager()
    {
        Controls = new InputSystem_Actions();
        Bindings = InputBindingSettings.Load(Controls.asset);

        InitializeDeviceTracking();
        GameplayMaps = new[]
        {
            Controls.asset.FindActionMap("Player", true),
            Controls.asset.FindActionMap("SmartPhone", true),
            Controls.asset.FindActionMap("MiniGames", true)
        };

        Application.quitting += StopInput;

        // Gameplay input should work immediately.
        if (Application.isPlaying)
            Controls.Player.Enable();
    }

    /// <summary>
    /// Disables every map, detaches the device handlers and clears suspension state. The phone-call
    /// and game-over flags are left as they are.
    /// </summary>
    private static void StopInput()
    {
        if (Controls != null && Controls.asset != null)
            Controls.Disable();
        InputSystem.onActionChange -= OnInputActionChanged;
        InputSystem.onDeviceChange -= OnInputDeviceChanged;
        SavedActions.Clear();
        _gameplaySuspended = false;
    }

    /// <summary>
    /// Repeated calls do nothing. The flag is set before the maps are disabled, and only actions
    /// that were enabled are recorded.
    /// </summary>
    public static void SuspendGameplay()
    {
        if (_gameplaySuspended)
            return;

        SavedActions.Clear();
        foreach (InputActionMap map in GameplayMaps)
        {
            foreach (InputAction action in map.actions)
            {
                if (action.enabled)
                    SavedActions.Add(action);
            }
        }
        _gameplaySuspended = true;
        DisableGameplayMaps();
    }

    /// <summary>
    /// Game over takes priority over a phone call, which takes priority over replaying the saved
    /// actions.
    /// </summary>
    public static void ResumeGameplay()
    {
        if (!_gameplaySuspended)
            return;
        DisableGameplayMaps();
        _gameplaySuspended = false;

        if (_gameOverActive)
        {
            // Do not resurrect the pre-pause map; game over owns gameplay input.
            SavedActions.Clear();
            ApplyGameOverInput();
            return;
        }

        if (_phoneCallActive)
        {
            ApplyPhoneCallInput();
            return;
        }

        foreach (InputAction action in SavedActions)
            action.Enable();
        SavedActions.Clear();
    }

    /// <summary>
    /// Clears every mode, timer and queue. With enablePlayer it starts a fresh use block and then
    /// enables Player.
    /// </summary>
    public static void ResetGameplay(bool enablePlayer)
    {
        _phoneCallActive = false;
        _phoneCallMovementEnabled = false;
        _gameOverActive = false;
        _gameOverMovementEnabled = false;
        _useBlockedUntil = 0f;
        _useBlockedFrame = -1;
        DisableGameplayMaps();
        SavedActions.Clear();
        _gameplaySuspended = false;
        if (enablePlayer)
        {
            BlockUseFor();
            Controls.Player.Enable();
        }
    }

    private static void DisableGameplayMaps()
    {
        foreach (InputActionMap map in GameplayMaps)
            map.Disable();
    }

    /// <summary>
    /// Ends any phone call and disables all maps. Nothing is enabled until
    /// SetGameOverMovement(true).
    /// </summary>
    public static void EnterGameOverMode()
    {
        _phoneCallActive = false;
        _phoneCallMovementEnabled = false;
        _gameOverActive = true;
        _gameOverMovementEnabled = false;
        SavedActions.Clear();
        DisableGameplayMaps();
    }

    public static void SetGameOverMovement(bool enabled)
    {
        if (!_gameOverActive)
            return;

        _gameOverMovementEnabled = enabled;
        ApplyGameOverInput();
    }

    /// <summary>
    /// While suspended, movement stays off; ResumeGameplay calls this again to turn it back on.
    /// </summary>
    private static void ApplyGameOverInput()
    {
        DisableGameplayMaps();
        if (_gameOverMovementEnabled && !_gameplaySuspended)
            Controls.Player.Move.Enable();
    }

    /// <summary>
    /// Ignored during game over. Movement starts off until SetPhoneCallMovement(true).
    /// </summary>
    public static void EnterPhoneCallMode()
    {
        if (_gameOverActive)
            return;

        _phoneCallActive = true;
        _phoneCallMovementEnabled = false;
        BlockUseFor();
        ApplyPhoneCallInput();
    }

    public static void SetPhoneCallMovement(bool enabled)
    {
        if (!_phoneCallActive)
            return;

        _phoneCallMovementEnabled = enabled;
        ApplyPhoneCallInput();
    }

    /// <summary>
    /// Clearing SavedActions stops ResumeGameplay from restoring maps from before the call. Only
    /// Move can be enabled, and only when movement is allowed and no suspension, game over or
    /// GameManager day transition is active.
    /// </summary>
    private static void ApplyPhoneCallInput()
    {
        SavedActions.Clear();
        DisableGameplayMaps();
        if (_phoneCallMovementEnabled && !_gameplaySuspended && !_gameOverActive
            && (GameManager.Instance == null
                || (!GameManager.Instance.IsDayTransitionActive
                    && !GameManager.Instance.IsGameOverActive)))
        {
            Controls.Player.Move.Enable();
        }
    }

    /// <summary>
    /// With restoreInput false, all gameplay maps stay disabled.
    /// </summary>
    public static void ExitPhoneCallMode(bool restoreInput)
    {
        if (!_phoneCallActive)
            return;

        _phoneCallActive = false;
        _phoneCallMovementEnabled = false;
        SavedActions.Clear();
        DisableGameplayMaps();
        BlockUseFor();

        if (restoreInput)
            EnablePlayerControls();
    }

    /// <summary>
    /// Ignored during game over or a call; otherwise swaps Player for SmartPhone.
    /// </summary>
    public static void EnterPhoneMode()
    {
        if (_gameOverActive || _phoneCallActive)
            return;

        BlockUseFor();
        Controls.Player.Disable();
        Controls.SmartPhone.Enable();
    }

    /// <summary>
    /// While suspended, queued SmartPhone actions are dropped so resuming does not reopen the
    /// phone, and EnablePlayerControls queues Player instead.
    /// </summary>
    public static void ExitPhoneMode()
    {
        if (_gameOverActive)
        {
            ApplyGameOverInput();
            return;
        }

        if (_phoneCallActive)
        {
            ApplyPhoneCallInput();
            return;
        }

        BlockUseFor();
        Controls.SmartPhone.Disable();
        if (_gameplaySuspended)
            SavedActions.RemoveAll(action => action.actionMap == Controls.SmartPhone.Get());
        EnablePlayerControls();
    }

    /// <summary>
    /// While suspended, each Player action is queued once instead of being enabled.
    /// </summary>
    public static void EnablePlayerControls()
    {
        if (_gameOverActive)
        {
            ApplyGameOverInput();
            return;
        }
        if (_phoneCallActive)
        {
            ApplyPhoneCallInput();
            return;
        }
        if (!_gameplaySuspended)
        {
            Controls.Player.Enable();
            return;
        }

        foreach (InputAction action in Controls.Player.Get().actions)
        {
            if (!SavedActions.Contains(action))
                SavedActions.Add(action);
        }
    }

    public static void StartMiniGame()
    {
        if (_gameOverActive || _phoneCallActive)
            return;

        BlockUseFor();
        Controls.Player.Disable();
        Controls.MiniGames.Enable();
    }

    /// <summary>
    /// During a call only the call input is reapplied. When returnToPhone is set, SmartPhone
    /// replaces Player; while suspended, the queued Player actions are swapped for SmartPhone
    /// actions instead. In the other branch, game over is handled inside EnablePlayerControls.
    /// </summary>
    public static void StopMiniGame(bool returnToPhone = false)
    {
        BlockUseFor();
        if (_phoneCallActive)
        {
            ApplyPhoneCallInput();
            return;
        }

        Controls.MiniGames.Disable();

        if (_gameplaySuspended)
            SavedActions.RemoveAll(action => action.actionMap == Controls.MiniGames.Get());

        if (!returnToPhone)
        {
            EnablePlayerControls();
        }
        else
        {
            if (_gameOverActive)
            {
                ApplyGameOverInput();
                return;
            }

            Controls.Player.Disable();
            if (!_gameplaySuspended)
            {
                Controls.SmartPhone.Enable();
            }
            else
            {
                SavedActions.RemoveAll(action => action.actionMap == Controls.Player.Get());
                foreach (InputAction action in Controls.SmartPhone.Get().actions)
                {
                    if (!SavedActions.Contains(action))
                        SavedActions.Add(action);
                }
            }
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void InitializeDeviceTracking()
    {
        // Rebinding list/control operations disable and re-enable actions.
        // A generic input change is not device activity, so accept only actual
        // triggered keyboard or gamepad control presses.
        InputSystem.onActionChange -= OnInputActionChanged;
        InputSystem.onActionChange += OnInputActionChanged;
        InputSystem.onDeviceChange -= OnInputDeviceChanged;
        InputSystem.onDeviceChange += OnInputDeviceChanged;

        // Avoid restoring a gamepad focus from the previous session.
        ActiveDevice = null;
    }

    /// <summary>
    /// Only performed actions whose active control belongs to a keyboard or gamepad count. A
    /// control magnitude below 0.5, such as a stick at 0.3, is ignored.
    /// </summary>
    private static void OnInputActionChanged(object sender, InputActionChange change)
    {
        if (change != InputActionChange.ActionPerformed)
            return;
        InputAction action = sender as InputAction;
        if (action == null)
            return;
        InputControl control = action.activeControl;
        if (control == null)
            return;
        InputDevice device = control.device;

        // Ignore mouse/touch and back-end noise — only keyboard and gamepad count.
        if (!(device is Keyboard) && !(device is Gamepad))
            return;
        if (control.EvaluateMagnitude() < 0.5f)
            return;
        SetActiveDevice(device);
    }

    /// <summary>
    /// Only changes to the active device matter. Keyboard.current may be null, in which case the
    /// hint and label helpers return nothing or "?".
    /// </summary>
    private static void OnInputDeviceChanged(InputDevice device, InputDeviceChange change)
    {
        if (device != ActiveDevice)
            return;

        // The active Gamepad can be removed without a replacement control press.
        // Retaining it would strand focus on an invalid device; return to the
        // Keyboard instead.
        if (change == InputDeviceChange.Disconnected || change == InputDeviceChange.Removed ||
            change == InputDeviceChange.Disabled)
        {
            SetActiveDevice(Keyboard.current);
        }
    }

    /// <summary>
    /// The event fires only when the device actually changes.
    /// </summary>
    private static void SetActiveDevice(InputDevice device)
    {
        if (ActiveDevice == device)
            return;

        ActiveDevice = device;
        if (ActiveDeviceChanged != null)
            ActiveDeviceChanged();
    }

    // Fills `result` with the concrete controls the player should use for this action.
    // A gamepad may bind several buttons (e.g. interact) — collect all of them.
    // `result` should be a reusable list; it is cleared each call.
    public static void GetHintControls(InputAction action, List<InputControl> result)
    {
        // With no recorded device this falls back to the keyboard. Only controls on that device
        // are added, each one once.
        result.Clear();

        InputDevice device = ActiveDevice ?? Keyboard.current;
        if (action == null || device == null)
            return;

        foreach (InputControl control in action.controls)
        {
            if (control.device != device)
                continue;
            if (result.Contains(control))
                continue;
            result.Add(control);
        }
    }

    // Short label for the first control of the active device, e.g. "E" or "A".
    public static string GetButtonLabel(InputAction action)
    {
        // Uses the first control on the device in action.controls order and prefers
        // shortDisplayName. Returns "?" when there is no action, no device, or no control on the
        // device.
        InputDevice device = ActiveDevice ?? Keyboard.current;
        if (action == null || device == null)
            return "?";

        foreach (InputControl control in action.controls)
        {
            if (control.device != device)
                continue;
            return string.IsNullOrEmpty(control.shortDisplayName)
                ? control.displayName
                : control.shortDisplayName;
        }

        return "?";
    }
}
