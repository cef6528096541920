// Stand-in for Unity's Input System package (UnityEngine.InputSystem): action assets, maps and
// actions with bindings and overrides, a keyboard that is always there and a gamepad that the
// host may connect, controls that drive the actions bound to them, action callbacks, interactive
// rebinding and the UI input module. Input comes from StandIn.Host's typed commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputActionChange { ActionEnabled, ActionDisabled, ActionMapEnabled, ActionMapDisabled, ActionStarted, ActionPerformed, ActionCanceled, BoundControlsAboutToChange, BoundControlsChanged }
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }
    /// <summary>
    /// Only six keys can be named through this enum, so the Key indexer reaches only these; Unity's
    /// Key enum covers the whole keyboard with its own numbering.
    /// </summary>
    public enum Key { None, Space, Escape, Z, X, F6, F7 }

    public static class InputSystem
    {
        public static event Action<object, InputActionChange> onActionChange;
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        internal static void ActionChange(object sender, InputActionChange change) => onActionChange?.Invoke(sender, change);
        internal static void DeviceChange(InputDevice d, InputDeviceChange change) => onDeviceChange?.Invoke(d, change);
        internal static readonly List<InputAction> enabledActions = new List<InputAction>();
        internal static readonly List<InputDevice> devices = new List<InputDevice>();

        public static InputControlLayout LoadLayout(string name)
        {
            var layout = new InputControlLayout();
            if (name == "Keyboard")
                foreach (var k in Keyboard.KeyNames) layout.controls.Add(new InputControlLayout.ControlItem { name = k, layout = "Key" });
            else if (name == "Gamepad")
                foreach (var b in Gamepad.ButtonNames) layout.controls.Add(new InputControlLayout.ControlItem { name = b, layout = "Button" });
            return layout;
        }

        /// <summary>
        /// Ancestry is three fixed cases plus an equal name, compared without case; Unity walks
        /// each layout's chain of base layouts, so any derived layout counts.
        /// </summary>
        public static bool IsFirstLayoutBasedOnSecond(string first, string second) =>
            string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
            || (second == "Gamepad" && first == "DualShockGamepad")
            || (second == "Button" && first == "Key");
    }

    // ---------------- devices and controls ----------------

    public class InputControl
    {
        internal float value;
        internal int pressedFrame = -1, releasedFrame = -1;
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string shortDisplayName { get; internal set; }
        public string layout { get; internal set; } = "Button";
        public InputDevice device { get; internal set; }
        public string path => device == null || device == this ? "/" + name : device.path + "/" + name;
        public float EvaluateMagnitude() => Math.Abs(value);
        public override string ToString() => path;
    }

    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> controlList = new List<InputControl>();
        public IReadOnlyList<InputControl> allControls => controlList;
        internal T Add<T>(string controlName, string display, string layoutName) where T : InputControl, new()
        {
            var c = new T { name = controlName, displayName = display, shortDisplayName = display, layout = layoutName, device = this };
            controlList.Add(c);
            return c;
        }
        internal InputControl Find(string controlName) => controlList.FirstOrDefault(c => string.Equals(c.name, controlName, StringComparison.OrdinalIgnoreCase));
    }

    public class Keyboard : InputDevice
    {
        internal static readonly string[] KeyNames =
        {
            "space", "enter", "tab", "backquote", "quote", "semicolon", "comma", "period", "slash", "backslash", "leftBracket", "rightBracket", "minus", "equals",
            "a", "b", "c", "d", "e", "f", "g", "h", "i", "j", "k", "l", "m", "n", "o", "p", "q", "r", "s", "t", "u", "v", "w", "x", "y", "z",
            "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "leftShift", "rightShift", "leftAlt", "rightAlt", "leftCtrl", "rightCtrl",
            "escape", "leftArrow", "rightArrow", "upArrow", "downArrow", "backspace", "pageDown", "pageUp", "home", "end", "insert", "delete",
            "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "f11", "f12"
        };
        private static Keyboard _current;
        /// <summary>
        /// The keyboard is built on first read and kept, so current is never null here; Unity's
        /// Keyboard.current is null while no keyboard is present.
        /// </summary>
        public static Keyboard current => _current ??= Create();
        private static Keyboard Create()
        {
            var k = new Keyboard { name = "Keyboard", displayName = "Keyboard", layout = "Keyboard" };
            k.device = k;
            foreach (var n in KeyNames) k.Add<KeyControl>(n, Display(n), "Key");
            k.anyKey = k.Add<AnyKeyControl>("anyKey", "Any Key", "AnyKey");
            // The keyboard joins the device list without an onDeviceChange Added call, unlike the
            // gamepad below and unlike Unity, which reports each added device.
            InputSystem.devices.Add(k);
            return k;
        }
        internal static string Display(string n) => n.Length == 1 ? n.ToUpperInvariant() : char.ToUpperInvariant(n[0]) + System.Text.RegularExpressions.Regex.Replace(n.Substring(1), "([A-Z])", " $1");
        public AnyKeyControl anyKey { get; private set; }
        public KeyControl this[Key key] => (KeyControl)Find(key.ToString());
        public KeyControl spaceKey => (KeyControl)Find("space");
        public KeyControl escapeKey => (KeyControl)Find("escape");
        public KeyControl zKey => (KeyControl)Find("z");
        public KeyControl xKey => (KeyControl)Find("x");
        public KeyControl f6Key => (KeyControl)Find("f6");
        public KeyControl f7Key => (KeyControl)Find("f7");
    }

    public class Gamepad : InputDevice
    {
        internal static readonly string[] ButtonNames =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "start", "select", "leftShoulder", "rightShoulder",
            "leftTrigger", "rightTrigger", "leftStickPress", "rightStickPress", "dpad/up", "dpad/down", "dpad/left", "dpad/right",
            "leftStick/up", "leftStick/down", "leftStick/left", "leftStick/right", "leftStick", "rightStick", "dpad"
        };
        public static Gamepad current { get; private set; }
        /// <summary>Connects a gamepad (the host's `gamepad` command) or, with false, removes it.</summary>
        public static void Connect(bool connected)
        {
            if (connected && current == null)
            {
                var g = new Gamepad { name = "Gamepad", displayName = "Gamepad", layout = "Gamepad" };
                g.device = g;
                foreach (var n in ButtonNames) g.Add<ButtonControl>(n, Display(n), "Button");
                current = g;
                InputSystem.devices.Add(g);
                InputSystem.DeviceChange(g, InputDeviceChange.Added);
            }
            else if (!connected && current != null)
            {
                var g = current;
                current = null;
                InputSystem.devices.Remove(g);
                InputSystem.DeviceChange(g, InputDeviceChange.Removed);
            }
        }
        private static string Display(string n)
        {
            switch (n)
            {
                case "buttonSouth": return "A";
                case "buttonEast": return "B";
                case "buttonWest": return "X";
                case "buttonNorth": return "Y";
                case "start": return "Start";
                default: return Keyboard.Display(n.Replace("/", " "));
            }
        }
        public ButtonControl startButton => (ButtonControl)Find("start");
        public ButtonControl buttonSouth => (ButtonControl)Find("buttonSouth");
    }

}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        public bool isPressed => value > 0.5f;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
    public class KeyControl : ButtonControl { }
    public class AnyKeyControl : ButtonControl
    {
        public new bool isPressed => device.allControls.OfType<KeyControl>().Any(k => k.isPressed);
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad { }
}

namespace UnityEngine.InputSystem.Layouts
{
    public class InputControlLayout
    {
        public struct ControlItem { public string name; public string layout; }
        public readonly List<ControlItem> controls = new List<ControlItem>();
    }
}

namespace UnityEngine.InputSystem
{
    // ---------------- bindings ----------------

    public struct InputBinding
    {
        [Flags] public enum DisplayStringOptions { DontUseShortDisplayNames = 1, DontOmitDevice = 2, DontIncludeInteractions = 4, IgnoreBindingOverrides = 8 }
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public Guid id { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
        public InputBinding(string path) : this() { this.path = path; id = Guid.NewGuid(); }
        public override string ToString() => effectivePath;
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = maps.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase) || x.id.ToString() == nameOrId);
            if (m == null && throwIfNotFound) throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            return m;
        }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found;
            int slash = actionNameOrId.IndexOf('/');
            if (slash > 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else found = maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'");
            return found;
        }
        public void Enable() { foreach (var m in maps) m.Enable(); }
        public void Disable() { foreach (var m in maps) m.Disable(); }
        public bool enabled => maps.Any(m => m.enabled);
        public IEnumerator<InputAction> GetEnumerator() => maps.SelectMany(m => m.actions).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public static InputActionReference Create(InputAction action) { var r = CreateInstance<InputActionReference>(); r.action = action; return r; }
    }

    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        internal readonly List<InputAction> actionList = new List<InputAction>();
        public InputActionMap(string name) { this.name = name; }
        public string name { get; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => actionList;
        public bool enabled => actionList.Any(a => a.enabled);
        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            var a = actionList.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase) || x.id.ToString() == nameOrId);
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{nameOrId}' in map '{name}'");
            return a;
        }
        public void Enable() { foreach (var a in actionList) a.Enable(); }
        public void Disable() { foreach (var a in actionList) a.Disable(); }
        public IEnumerator<InputAction> GetEnumerator() => actionList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> bindingList = new List<InputBinding>();
        internal object value;
        internal InputActionPhase phase = InputActionPhase.Disabled;
        internal int performedFrame = -1, releasedFrame = -1;
        internal bool pressed;

        /// <summary>
        /// The fourth positional parameter is expectedControlType here; in Unity's constructor the
        /// fourth is interactions, then processors, with expectedControlType last, so four
        /// positional arguments mean something else against the package.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            if (!string.IsNullOrEmpty(binding)) bindingList.Add(new InputBinding(binding) { action = name });
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        /// <summary>
        /// Stored only: Enable never reads the controls' current state, while Unity with this set
        /// performs the action on enable if a bound control is already actuated.
        /// </summary>
        public bool wantsInitialStateCheck { get; set; }
        /// <summary>A copy with the same bindings that belongs to no map and starts disabled.</summary>
        public InputAction Clone()
        {
            var copy = new InputAction(name, type, null, expectedControlType) { wantsInitialStateCheck = wantsInitialStateCheck };
            copy.bindingList.AddRange(bindingList);
            return copy;
        }
        public void Dispose() => Disable();
        public Guid id { get; } = Guid.NewGuid();
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => bindingList;
        public bool enabled => phase != InputActionPhase.Disabled;
        public InputControl activeControl { get; internal set; }
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>The controls of the connected devices that the bindings name.</summary>
        public IReadOnlyList<InputControl> controls =>
            bindingList.Where(b => !b.isComposite).Select(b => Input.Resolve(b.effectivePath)).Where(c => c != null).Distinct().ToList();

        public void Enable()
        {
            if (enabled) return;
            phase = InputActionPhase.Waiting;
            InputSystem.enabledActions.Add(this);
            InputSystem.ActionChange(this, InputActionChange.ActionEnabled);
        }
        public void Disable()
        {
            if (!enabled) return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed) Cancel(activeControl);
            phase = InputActionPhase.Disabled;
            pressed = false;
            value = null;
            InputSystem.enabledActions.Remove(this);
            InputSystem.ActionChange(this, InputActionChange.ActionDisabled);
        }

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(value);
        /// <summary>
        /// A type mismatch never throws here: a Vector2 read as float gives its magnitude, a bool
        /// gives 1 or 0, anything else gives default; Unity throws InvalidOperationException when
        /// the requested type does not match the bound control's value type.
        /// </summary>
        internal static TValue Convert<TValue>(object v) where TValue : struct
        {
            if (v is TValue t) return t;
            if (typeof(TValue) == typeof(float) && v is Vector2 vec) return (TValue)(object)vec.magnitude;
            if (typeof(TValue) == typeof(float) && v is bool b) return (TValue)(object)(b ? 1f : 0f);
            return default;
        }
        public bool IsPressed() => enabled && pressed;

        internal void Perform(InputControl control, object newValue)
        {
            if (!enabled) return;
            activeControl = control;
            value = newValue;
            bool first = !pressed;
            pressed = true;
            if (first)
            {
                phase = InputActionPhase.Started;
                Call(started, new CallbackContext(this, InputActionPhase.Started));
            }
            phase = InputActionPhase.Performed;
            performedFrame = Time.frameCount;
            InputSystem.ActionChange(this, InputActionChange.ActionPerformed);
            Call(performed, new CallbackContext(this, InputActionPhase.Performed));
        }

        /// <summary>Runs each callback; as in the package, an exception is logged and the others still run.</summary>
        private static void Call(Action<CallbackContext> callbacks, CallbackContext context)
        {
            if (callbacks == null) return;
            foreach (Action<CallbackContext> callback in callbacks.GetInvocationList())
            {
                try { callback(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void Cancel(InputControl control)
        {
            if (!enabled || !pressed) return;
            activeControl = control ?? activeControl;
            pressed = false;
            value = null;
            releasedFrame = Time.frameCount;
            phase = InputActionPhase.Canceled;
            InputSystem.ActionChange(this, InputActionChange.ActionCanceled);
            Call(canceled, new CallbackContext(this, InputActionPhase.Canceled));
            if (enabled) phase = InputActionPhase.Waiting;
        }

        public struct CallbackContext
        {
            private readonly InputActionPhase _phase;
            internal CallbackContext(InputAction action, InputActionPhase phase) { this.action = action; _phase = phase; }
            public InputAction action { get; }
            public InputActionPhase phase => _phase;
            public bool started => _phase == InputActionPhase.Started;
            public bool performed => _phase == InputActionPhase.Performed;
            public bool canceled => _phase == InputActionPhase.Canceled;
            public InputControl control => action?.activeControl;
            public TValue ReadValue<TValue>() where TValue : struct => _phase == InputActionPhase.Canceled ? default : action.ReadValue<TValue>();
        }
    }

    /// <summary>The setup calls Unity's generated input classes use to build their asset.</summary>
    public static class InputActionSetupExtensions
    {
        public static InputActionMap AddActionMap(this InputActionAsset asset, string name)
        {
            if (!Input.Assets.Contains(asset)) Input.Assets.Add(asset);
            var map = new InputActionMap(name) { asset = asset };
            asset.maps.Add(map);
            return map;
        }
        /// <summary>
        /// As with the constructor, the fourth parameter is expectedControlType; Unity's AddAction
        /// puts interactions, processors and groups before it.
        /// </summary>
        public static InputAction AddAction(this InputActionMap map, string name, InputActionType type = InputActionType.Value, string binding = null, string expectedControlType = null)
        {
            var a = new InputAction(name, type, binding, expectedControlType) { actionMap = map };
            map.actionList.Add(a);
            return a;
        }
        public static BindingSyntax AddBinding(this InputAction action, string path)
        {
            action.bindingList.Add(new InputBinding(path) { action = action.name });
            return new BindingSyntax(action);
        }
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action.bindingList.Add(new InputBinding(composite) { action = action.name, isComposite = true, name = composite });
            return new CompositeSyntax(action);
        }
        public struct BindingSyntax { internal BindingSyntax(InputAction a) { } }
        public struct CompositeSyntax
        {
            private readonly InputAction _action;
            internal CompositeSyntax(InputAction a) { _action = a; }
            public CompositeSyntax With(string part, string path)
            {
                _action.bindingList.Add(new InputBinding(path) { action = _action.name, name = part.ToLowerInvariant(), isPartOfComposite = true });
                return this;
            }
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (bindingIndex < 0 || bindingIndex >= action.bindingList.Count) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            InputSystem.ActionChange(action, InputActionChange.BoundControlsAboutToChange);
            var b = action.bindingList[bindingIndex];
            b.overridePath = path;
            action.bindingList[bindingIndex] = b;
            InputSystem.ActionChange(action, InputActionChange.BoundControlsChanged);
        }
        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => ApplyBindingOverride(action, bindingIndex, null);
        public static string GetBindingDisplayString(this InputAction action, int bindingIndex, InputBinding.DisplayStringOptions options = 0)
        {
            if (bindingIndex < 0 || bindingIndex >= action.bindingList.Count) return "";
            string path = action.bindingList[bindingIndex].effectivePath;
            var control = Input.Resolve(path, true);
            if (control != null) return (options & InputBinding.DisplayStringOptions.DontUseShortDisplayNames) != 0 ? control.displayName : control.shortDisplayName;
            int slash = path?.LastIndexOf('/') ?? -1;
            return slash >= 0 ? Keyboard.Display(path.Substring(slash + 1)) : path ?? "";
        }

        /// <summary>Waits for the next matching control press from the host and hands its path on.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            internal static RebindingOperation active;
            private readonly List<string> _excluded = new List<string>();
            private readonly List<string> _cancel = new List<string>();
            private string _match;
            private float _magnitude = -1f;
            private float _timeout;
            private float _startedAt;
            private Func<InputControl, string> _generatePath;
            private Action<RebindingOperation, string> _apply;
            private Action<RebindingOperation> _complete, _cancelCallback;
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }
            public InputControl selectedControl { get; private set; }

            /// <summary>
            /// Ignored here: any control that passes the other filters is accepted, while Unity
            /// limits candidates to controls of the given type.
            /// </summary>
            public RebindingOperation WithExpectedControlType(string type) => this;
            public RebindingOperation WithControlsHavingToMatchPath(string path) { _match = path; return this; }
            public RebindingOperation WithControlsExcluding(string path) { _excluded.Add(path); return this; }
            public RebindingOperation WithMagnitudeHavingToBeGreaterThan(float m) { _magnitude = m; return this; }
            /// <summary>
            /// Has no effect: a press taken by Offer never reaches the actions anyway, because
            /// SetControl returns right after, whereas Unity lets matching input through unless
            /// this is set.
            /// </summary>
            public RebindingOperation WithMatchingEventsBeingSuppressed(bool value = true) => this;
            public RebindingOperation WithCancelingThrough(string path) { _cancel.Add(path); return this; }
            public RebindingOperation WithTimeout(float seconds) { _timeout = seconds; return this; }
            /// <summary>
            /// The wait is dropped: the first matching press completes the operation at once, while
            /// Unity keeps listening for the given seconds for a better match.
            /// </summary>
            public RebindingOperation OnMatchWaitForAnother(float seconds) => this;
            public RebindingOperation OnGeneratePath(Func<InputControl, string> f) { _generatePath = f; return this; }
            public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> f) { _apply = f; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> f) { _complete = f; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> f) { _cancelCallback = f; return this; }
            public RebindingOperation Start()
            {
                started = true;
                _startedAt = Time.unscaledTime;
                active = this;
                return this;
            }
            public void Cancel()
            {
                if (!started || completed || canceled) return;
                canceled = true;
                active = null;
                _cancelCallback?.Invoke(this);
            }
            public void Dispose() { if (active == this) active = null; started = false; }

            internal void Tick() { if (_timeout > 0 && Time.unscaledTime - _startedAt >= _timeout) Cancel(); }

            /// <summary>Offers a pressed control; returns true when the operation took it.</summary>
            internal bool Offer(InputControl control)
            {
                if (_cancel.Any(p => Input.Matches(p, control))) { Cancel(); return true; }
                if (_excluded.Any(p => Input.Matches(p, control))) return false;
                if (_match != null && !Input.Matches(_match, control)) return false;
                if (_magnitude >= 0 && control.EvaluateMagnitude() <= _magnitude) return false;
                selectedControl = control;
                string path = _generatePath != null ? _generatePath(control) : control.path;
                completed = true;
                active = null;
                _apply?.Invoke(this, path);
                _complete?.Invoke(this);
                return true;
            }
        }
    }

    /// <summary>How the host's input reaches the devices and the actions.</summary>
    public static class Input
    {
        /// <summary>Every action asset built, so the host can find an action by "Map/Action".</summary>
        public static readonly List<InputActionAsset> Assets = new List<InputActionAsset>();

        internal static InputControl Resolve(string path, bool anyDevice = false)
        {
            // Only paths of the form <Keyboard>/name or <Gamepad>/name resolve, so controls and
            // GetBindingDisplayString find nothing for other layouts, usages or wildcards, which
            // Unity's control paths accept.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return null;
            int close = path.IndexOf('>');
            string layout = path.Substring(1, close - 1);
            string controlName = path.Substring(close + 2);
            InputDevice device = layout == "Keyboard" ? Keyboard.current : layout == "Gamepad" ? (Gamepad.current ?? (anyDevice ? GamepadTemplate : null)) : null;
            return device?.Find(controlName);
        }
        private static Gamepad _template;
        private static Gamepad GamepadTemplate { get { if (_template == null) { Gamepad.Connect(true); _template = Gamepad.current; Gamepad.Connect(false); } return _template; } }

        internal static bool Matches(string path, InputControl control)
        {
            if (string.IsNullOrEmpty(path) || control == null) return false;
            string layout = control.device is Gamepad ? "<Gamepad>" : "<Keyboard>";
            if (string.Equals(path, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals(path, layout + "/" + control.name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Presses (value 1) or releases (value 0) a control of a device.</summary>
        public static void SetControl(InputControl control, float value)
        {
            if (control == null) return;
            bool wasDown = control.value > 0.5f;
            control.value = value;
            bool down = value > 0.5f;
            if (down && !wasDown)
            {
                control.pressedFrame = Time.frameCount;
                if (InputActionRebindingExtensions.RebindingOperation.active != null && InputActionRebindingExtensions.RebindingOperation.active.Offer(control)) return;
            }
            if (!down && wasDown) control.releasedFrame = Time.frameCount;
            foreach (var action in InputSystem.enabledActions.ToArray())
            {
                var bound = action.bindingList;
                bool vector = bound.Any(b => b.isComposite);
                if (vector)
                {
                    if (!bound.Any(b => b.isPartOfComposite && Matches(b.effectivePath, control))) continue;
                    var v = Vector2.zero;
                    foreach (var b in bound.Where(b => b.isPartOfComposite))
                    {
                        var c = Resolve(b.effectivePath);
                        if (c == null || c.value < 0.5f) continue;
                        if (b.name == "up") v.y += 1; else if (b.name == "down") v.y -= 1; else if (b.name == "left") v.x -= 1; else if (b.name == "right") v.x += 1;
                    }
                    if (v == Vector2.zero) action.Cancel(control); else action.Perform(control, v.normalized);
                    continue;
                }
                if (!bound.Any(b => Matches(b.effectivePath, control))) continue;
                if (down && !wasDown) action.Perform(control, action.type == InputActionType.Button ? (object)1f : 1f);
                else if (!down && wasDown) action.Cancel(control);
            }
        }

        /// <summary>Performs an action directly with a value, as its first bound control would.</summary>
        public static void SetAction(InputAction action, object value)
        {
            if (action == null) return;
            var control = action.controls.FirstOrDefault(c => c.device is Keyboard) ?? action.controls.FirstOrDefault();
            bool zero = value == null || (value is Vector2 v && v == Vector2.zero) || (value is float f && f == 0f);
            if (zero) action.Cancel(control); else action.Perform(control, value);
        }

        internal static void Tick() => InputActionRebindingExtensions.RebindingOperation.active?.Tick();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        [field: SerializeField] public InputActionAsset actionsAsset { get; set; }
        [field: SerializeField] public InputActionReference submit { get; set; }
        [field: SerializeField] public InputActionReference cancel { get; set; }
        /// <summary>
        /// Enabling only enables the submit and cancel actions; Unity's module also reads point,
        /// click and navigate actions and sends UI events each frame.
        /// </summary>
        protected override void OnEnable() { submit?.action?.Enable(); cancel?.action?.Enable(); }
        protected override void OnDisable() { submit?.action?.Disable(); cancel?.action?.Disable(); }
    }
}
