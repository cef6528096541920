/*
 * Builds a fixed set of rebindable keyboard and gamepad entries over an InputActionAsset, checks
 * user-chosen control paths, and stores them as binding overrides that are serialized to JSON. The
 * constructor first reads key names from the Keyboard layout, then builds the keyboard entries,
 * then the gamepad entries, and finally applies a saved profile or the defaults. Loading,
 * TryAssign and Reset all build a complete entry-to-path candidate map and pass it to ApplyPaths,
 * which sets or removes overrides on only the actions that differ. TryAssign and Reset then send
 * the non-default paths to the optional save callback and raise Changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;

/// <summary>
/// Keyboard and gamepad rebinding for the static asset-wrapper controls asset. Wrapper regeneration does not hold user data here.
/// </summary>
public sealed class InputBindingSettings
{
    /// <summary>
    /// JsonUtility shape of a saved profile. Because version takes its value from FormatVersion, a
    /// freshly serialized profile carries the current version, and TryReadProfile rejects any other
    /// version.
    /// </summary>
    [Serializable]
    private sealed class SavedProfile
    {
        public int version = FormatVersion;
        public SavedBinding[] bindings;
    }

    [Serializable]
    private sealed class SavedBinding
    {
        public string id;
        public string path;
    }

    /// <summary>
    /// One binding slot, given as an action plus an index into that action's bindings list.
    /// </summary>
    internal readonly struct Target
    {
        public Target(InputAction action, int index)
        {
            Action = action;
            Index = index;
        }

        public readonly InputAction Action;
        public readonly int Index;
    }

    /// <summary>
    /// A keyboard movement direction or the gamepad stick has one target in each of the Player,
    /// SmartPhone and MiniGames maps, and all of them are rebound together. Every other entry has a
    /// single target. Action, BindingIndex, EffectivePath and DisplayName read only the first
    /// target.
    /// </summary>
    public sealed class BindingEntry
    {
        internal BindingEntry(string id, string labelKey, string groupKey, bool gamepad,
            bool vector, Target[] targets)
        {
            Id = id;
            LabelKey = labelKey;
            GroupKey = groupKey;
            IsGamepad = gamepad;
            IsVector = vector;
            Targets = targets;
            // This reads the authored binding path, not effectivePath, so the value ignores any
            // override. Reset and SerializeOverrides compare against it.
            DefaultPath = Action.bindings[BindingIndex].path;
        }

        public string Id { get; }
        public string LabelKey { get; }
        public string GroupKey { get; }
        public bool IsGamepad { get; }
        /// <summary>
        /// AddMovement passes the gamepad flag here, so only the gamepad stick entry is a vector.
        /// </summary>
        public bool IsVector { get; }
        public InputAction Action { get { return Targets[0].Action; } }
        public int BindingIndex { get { return Targets[0].Index; } }
        public string EffectivePath
        {
            get { return Action.bindings[BindingIndex].effectivePath; }
        }
        public string DisplayName
        {
            get
            {
                return Action.GetBindingDisplayString(BindingIndex,
                    InputBinding.DisplayStringOptions.DontIncludeInteractions);
            }
        }

        internal readonly Target[] Targets;
        internal readonly string DefaultPath;
    }

    public const string PreferenceKey = "Controls.Bindings.v1";
    private const int FormatVersion = 1;

    private readonly List<BindingEntry> _all = new List<BindingEntry>();
    private readonly List<BindingEntry> _keyboard = new List<BindingEntry>();
    private readonly List<BindingEntry> _gamepad = new List<BindingEntry>();
    private readonly Dictionary<string, BindingEntry> _byId =
        new Dictionary<string, BindingEntry>(StringComparer.Ordinal);
    /// <summary>
    /// Matching is case-insensitive, and the value is the layout's own spelling, so a typed name in
    /// any letter case normalizes to one form.
    /// </summary>
    private readonly Dictionary<string, string> _keyboardNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When this is null, changes are applied but nothing is persisted.
    /// </summary>
    private readonly Action<string> _saveChanges;

    /// <summary>
    /// Raised after a TryAssign that changes a path, and after Reset. It is not raised by loading.
    /// </summary>
    public event Action Changed;

    public InputBindingSettings(InputActionAsset asset, string serializedOverrides = null,
        Action<string> saveChanges = null)
    {
        if (asset == null)
            throw new ArgumentNullException("asset");
        _saveChanges = saveChanges;

        InputControlLayout keyboard = InputSystem.LoadLayout("Keyboard");
        foreach (InputControlLayout.ControlItem control in keyboard.controls)
        {
            // Only controls whose layout is Key are added, so no other keyboard control can ever
            // be assigned.
            if (String.Equals(control.layout.ToString(), "Key", StringComparison.OrdinalIgnoreCase))
                _keyboardNames[control.name.ToString()] = control.name.ToString();
        }

        // Keyboard entries are added before gamepad entries, and this fixes the order of _all that
        // every later pass walks.
        BuildEntries(asset, false);
        BuildEntries(asset, true);
        // This must come after both BuildEntries calls, because the profile is validated against
        // every entry.
        LoadProfile(serializedOverrides);
    }

    /// <summary>
    /// A missing preference gives an empty string, which LoadProfile treats as defaults. The
    /// callback writes the JSON and then flushes PlayerPrefs.
    /// </summary>
    public static InputBindingSettings Load(InputActionAsset asset)
    {
        return new InputBindingSettings(asset, PlayerPrefs.GetString(PreferenceKey,
            String.Empty), json =>
            {
                PlayerPrefs.SetString(PreferenceKey, json);
                PlayerPrefs.Save();
            });
    }

    public IReadOnlyList<BindingEntry> Entries(bool gamepad)
    {
        return gamepad ? _gamepad : _keyboard;
    }

    /// <summary>
    /// An entry is rejected if this instance does not own it (looked up by Id and compared by
    /// reference), if its path fails normalization, or if the path overlaps another entry of the
    /// same device kind that shares an action map. In the overlap case, conflictingLabelKey
    /// receives the other entry's LabelKey. For example, giving "&lt;Gamepad&gt;/dpad" to the stick
    /// while player_use holds "&lt;Gamepad&gt;/dpad/up" fails, because both entries target the
    /// Player map.
    /// </summary>
    public bool TryAssign(BindingEntry entry, string path, out string conflictingLabelKey)
    {
        conflictingLabelKey = String.Empty;
        BindingEntry current;
        string normalized;
        if (entry == null || !_byId.TryGetValue(entry.Id, out current) ||
            !ReferenceEquals(current, entry) || !TryNormalizePath(entry, path, out normalized))
        {
            return false;
        }

        // Starting from the current effective paths means the other entries are checked as they
        // are bound now.
        Dictionary<BindingEntry, string> candidate = CurrentPaths();
        candidate[entry] = normalized;

        foreach (BindingEntry other in _all)
        {
            if (ReferenceEquals(other, entry) || !SharesContext(entry, other))
                continue;

            if (PathsOverlap(normalized, candidate[other]))
            {
                conflictingLabelKey = other.LabelKey;
                return false;
            }
        }

        // Re-selecting the current effective control is not a settings modification
        // and should not create an explicit override.
        if (SamePath(entry.EffectivePath, normalized))
            return true;

        // ApplyPaths compares each target with the candidate, so only this entry's actions
        // actually change.
        ApplyPaths(candidate);
        SaveAndNotify();
        return true;
    }

    /// <summary>
    /// Only the chosen device kind is set back to its DefaultPath; the other kind keeps its current
    /// paths. No conflict check is made, and the save and the event happen even if nothing changed.
    /// </summary>
    public void Reset(bool gamepad)
    {
        Dictionary<BindingEntry, string> candidate = CurrentPaths();
        foreach (BindingEntry entry in Entries(gamepad))
            candidate[entry] = entry.DefaultPath;

        ApplyPaths(candidate);
        SaveAndNotify();
    }

    /// <summary>
    /// Only entries whose effective path differs from the default (ignoring case) are written, so
    /// after a full reset the bindings array is empty.
    /// </summary>
    public string SerializeOverrides()
    {
        var bindings = new List<SavedBinding>();
        foreach (BindingEntry entry in _all)
        {
            if (!SamePath(entry.EffectivePath, entry.DefaultPath))
                bindings.Add(new SavedBinding { id = entry.Id, path = entry.EffectivePath });
        }
        return JsonUtility.ToJson(new SavedProfile { bindings = bindings.ToArray() });
    }

    /// <summary>
    /// Keyboard movement becomes four entries built from the composite parts up, down, left and
    /// right. Gamepad movement becomes one entry built from a plain, non-composite binding.
    /// </summary>
    private void BuildEntries(InputActionAsset asset, bool gamepad)
    {
        if (gamepad)
        {
            AddMovement(asset, true, null, "move_stick");
        }
        else
        {
            string[] directions = { "up", "down", "left", "right" };
            foreach (string direction in directions)
                AddMovement(asset, false, direction, "move_" + direction);
        }

        // For example, this line gives Id "keyboard.player_use" or "gamepad.player_use", label key
        // "controls.player_use" and group "controls.group_player". The keyboard and gamepad
        // entries share the same label keys.
        AddAction(asset, gamepad, "Player", "Use", "player_use", "player");
        AddAction(asset, gamepad, "Player", "Drop", "player_drop", "player");
        AddAction(asset, gamepad, "Player", "Smartphone", "player_phone", "player");
        AddAction(asset, gamepad, "SmartPhone", "Use", "app_use", "apps");
        AddAction(asset, gamepad, "SmartPhone", "Exit", "app_back", "apps");
        AddAction(asset, gamepad, "SmartPhone", "Close", "app_close", "apps");
        AddAction(asset, gamepad, "MiniGames", "Use1", "minigame_use1", "minigames");
        AddAction(asset, gamepad, "MiniGames", "Use2", "minigame_use2", "minigames");
        AddAction(asset, gamepad, "MiniGames", "Close", "minigame_close", "minigames");
    }

    /// <summary>
    /// Looks up the same direction part (or the stick binding) in Move in each of the three maps,
    /// so one entry moves all three together.
    /// </summary>
    private void AddMovement(InputActionAsset asset, bool gamepad, string direction, string id)
    {
        var targets = new List<Target>();
        foreach (string map in new[] { "Player", "SmartPhone", "MiniGames" })
            targets.Add(FindTarget(asset, map, "Move", gamepad, direction));

        Add(new BindingEntry((gamepad ? "gamepad." : "keyboard.") + id,
            "controls." + id, "controls.group_movement", gamepad, gamepad, targets.ToArray()));
    }

    private void AddAction(InputActionAsset asset, bool gamepad, string map,
        string action, string id, string group)
    {
        Target target = FindTarget(asset, map, action, gamepad, null);
        Add(new BindingEntry((gamepad ? "gamepad." : "keyboard.") + id, "controls." + id,
            "controls.group_" + group, gamepad, false,
            new[] { target }));
    }

    private void Add(BindingEntry entry)
    {
        _all.Add(entry);
        (entry.IsGamepad ? _gamepad : _keyboard).Add(entry);
        // Dictionary.Add throws ArgumentException on a duplicate Id.
        _byId.Add(entry.Id, entry);
    }

    /// <summary>
    /// Returns the first binding whose path starts with the device prefix (ignoring case), skipping
    /// composite heads. With a part, only a composite part with exactly that name matches. Without
    /// a part, only non-composite bindings match. FindAction with true throws when the action is
    /// absent, and having no match throws InvalidOperationException.
    /// </summary>
    private static Target FindTarget(InputActionAsset asset, string map, string name,
        bool gamepad, string part)
    {
        InputAction action = asset.FindAction(map + "/" + name, true);
        string prefix = gamepad ? "<Gamepad>/" : "<Keyboard>/";
        for (int i = 0; i < action.bindings.Count; ++i)
        {
            InputBinding binding = action.bindings[i];
            if (binding.isComposite || String.IsNullOrEmpty(binding.path) ||
                !binding.path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (part != null && (!binding.isPartOfComposite || binding.name != part))
                continue;
            if (part == null && binding.isPartOfComposite)
                continue;

            return new Target(action, i);
        }
        throw new InvalidOperationException("Missing configurable binding: " + map + "/" +
            name + "/" + part);
    }

    /// <summary>
    /// The path must be "&lt;Device&gt;/control" and at most 128 characters. For
    /// "&lt;Gamepad&gt;/buttonSouth", close is 8, so device is "Gamepad" and control is
    /// "buttonSouth". A close value below 2 rejects "&lt;&gt;/x" and any path without "&gt;/". The
    /// output always uses the generic "&lt;Keyboard&gt;/" or "&lt;Gamepad&gt;/" prefix with
    /// canonical spelling, so derived gamepad layouts collapse to Gamepad.
    /// </summary>
    private bool TryNormalizePath(BindingEntry entry, string path, out string normalized)
    {
        normalized = null;
        if (String.IsNullOrEmpty(path) || path.Length > 128 || path[0] != '<')
            return false;

        int close = path.IndexOf(">/", StringComparison.Ordinal);
        if (close < 2)
            return false;
        string device = path.Substring(1, close - 1);
        string control = path.Substring(close + 2);

        if (!entry.IsGamepad)
        {
            if (!String.Equals(device, "Keyboard", StringComparison.OrdinalIgnoreCase))
                return false;

            string keyboardName;
            // The control must be a key name collected from the layout, and escape can never be
            // bound.
            if (!_keyboardNames.TryGetValue(control, out keyboardName) ||
                String.Equals(keyboardName, "escape", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            normalized = "<Keyboard>/" + keyboardName;
            return true;
        }
        else
        {
            // Layouts derived from Gamepad are accepted as well, through the input system's layout
            // inheritance check.
            if (!String.Equals(device, "Gamepad", StringComparison.OrdinalIgnoreCase) &&
                !InputSystem.IsFirstLayoutBasedOnSecond(device, "Gamepad")) {
                return false;
            }

            // Vector entries take a whole stick or the dpad. Button entries take one button,
            // trigger, stick press, select, or a single dpad direction. Matching ignores case, and
            // the output uses the spelling from this list.
            string[] allowed = entry.IsVector
                ? new[] { "leftStick", "rightStick", "dpad" }
                : new[] { "buttonSouth", "buttonNorth", "buttonEast", "buttonWest",
                          "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
                          "leftStickPress", "rightStickPress", "select",
                          "dpad/up", "dpad/down", "dpad/left", "dpad/right" };
            foreach (string item in allowed)
            {
                if (String.Equals(item, control, StringComparison.OrdinalIgnoreCase))
                {
                    normalized = "<Gamepad>/" + item;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Every entry in _all becomes a key, so later candidate lookups by entry always find a value.
    /// </summary>
    private Dictionary<BindingEntry, string> CurrentPaths()
    {
        var result = new Dictionary<BindingEntry, string>();
        foreach (BindingEntry entry in _all)
            result.Add(entry, entry.EffectivePath);
        return result;
    }

    /// <summary>
    /// The map starts from defaults, not current paths, so any entry missing from the saved profile
    /// reverts to its default. Any invalid profile discards all saved paths and logs a warning. The
    /// defaults are refilled because TryReadProfile may have written some entries before it failed.
    /// </summary>
    private void LoadProfile(string json)
    {
        Dictionary<BindingEntry, string> candidate = new Dictionary<BindingEntry, string>();
        foreach (BindingEntry entry in _all)
            candidate.Add(entry, entry.DefaultPath);

        if (!String.IsNullOrEmpty(json) && !TryReadProfile(json, candidate))
        {
            Debug.LogWarning("Saved control bindings are invalid; using the default controls.");
            foreach (BindingEntry entry in _all)
                candidate[entry] = entry.DefaultPath;
        }

        ApplyPaths(candidate);
    }

    /// <summary>
    /// Rejects text over 65536 characters, JSON that JsonUtility throws ArgumentException on, a
    /// version mismatch, a missing bindings array or one with more than 128 items, null, empty or
    /// duplicate ids, and paths that fail normalization. Ids that match no entry are skipped.
    /// </summary>
    private bool TryReadProfile(string json, Dictionary<BindingEntry, string> candidate)
    {
        if (json.Length > 65536)
            return false;

        SavedProfile profile;
        try
        {
            profile = JsonUtility.FromJson<SavedProfile>(json);
        }
        catch (ArgumentException)
        {
            return false;
        }
        if (profile == null || profile.version != FormatVersion ||
            profile.bindings == null || profile.bindings.Length > 128)
        {
            return false;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (SavedBinding saved in profile.bindings)
        {
            if (saved == null || String.IsNullOrEmpty(saved.id) || !ids.Add(saved.id))
                return false;

            BindingEntry entry;
            if (!_byId.TryGetValue(saved.id, out entry))
                continue;

            string normalized;
            if (!TryNormalizePath(entry, saved.path, out normalized))
                return false;
            candidate[entry] = normalized;
        }

        // Every pair is checked, including entries left at default, so a saved path that collides
        // with another entry's default also rejects the whole profile.
        for (int i = 0; i < _all.Count; ++i)
        {
            for (int j = i + 1; j < _all.Count; ++j)
            {
                if (SharesContext(_all[i], _all[j]) &&
                    PathsOverlap(candidate[_all[i]], candidate[_all[j]])) {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Two entries share a context when they have the same device kind and at least one target
    /// action in the same map. Keyboard movement targets all three maps, so it shares a context
    /// with every keyboard action. keyboard.app_use and keyboard.minigame_use1 share no map, so
    /// they may hold the same key.
    /// </summary>
    private static bool SharesContext(BindingEntry first, BindingEntry second)
    {
        if (first.IsGamepad != second.IsGamepad)
            return false;

        foreach (Target a in first.Targets)
        {
            foreach (Target b in second.Targets)
            {
                if (ReferenceEquals(a.Action.actionMap, b.Action.actionMap))
                    return true;
            }
        }
        return false;
    }

    private static bool SamePath(string first, string second) {
        return String.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Paths overlap when they are equal or when one is a slash-separated child of the other.
    /// "&lt;Gamepad&gt;/dpad" overlaps "&lt;Gamepad&gt;/dpad/left", but "&lt;Gamepad&gt;/leftStick"
    /// does not overlap "&lt;Gamepad&gt;/leftStickPress" because the trailing slash is required.
    /// </summary>
    private static bool PathsOverlap(string first, string second) {
        return SamePath(first, second) ||
            (!String.IsNullOrEmpty(first) && !String.IsNullOrEmpty(second) &&
                (first.StartsWith(second + "/", StringComparison.OrdinalIgnoreCase) ||
                 second.StartsWith(first + "/", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The candidate map must hold every entry. The first pass collects actions that have any
    /// target differing from its candidate. Enabled ones are disabled while their overrides change,
    /// and they are re-enabled in the finally block even if a call throws. A candidate equal to the
    /// authored path removes the override instead of setting one, so default bindings stay free of
    /// overrides.
    /// </summary>
    private void ApplyPaths(Dictionary<BindingEntry, string> candidate)
    {
        var changedActions = new HashSet<InputAction>();
        foreach (BindingEntry entry in _all)
        {
            foreach (Target target in entry.Targets)
            {
                if (!SamePath(target.Action.bindings[target.Index].effectivePath, candidate[entry]))
                    changedActions.Add(target.Action);
            }
        }

        var actionsToReenable = new List<InputAction>();
        foreach (InputAction action in changedActions)
        {
            if (!action.enabled)
                continue;

            actionsToReenable.Add(action);
            action.Disable();
        }

        try
        {
            foreach (BindingEntry entry in _all)
            {
                foreach (Target target in entry.Targets)
                {
                    if (!changedActions.Contains(target.Action))
                        continue;

                    if (SamePath(candidate[entry], target.Action.bindings[target.Index].path))
                        target.Action.RemoveBindingOverride(target.Index);
                    else
                        target.Action.ApplyBindingOverride(target.Index, candidate[entry]);
                }
            }
        }
        finally
        {
            foreach (InputAction action in actionsToReenable)
                action.Enable();
        }
    }

    /// <summary>
    /// The callback receives the full serialized override set after the change is applied, and
    /// Changed is raised after the save.
    /// </summary>
    private void SaveAndNotify()
    {
        if (_saveChanges != null)
            _saveChanges.Invoke(SerializeOverrides());
        if (Changed != null)
            Changed();
    }
}
