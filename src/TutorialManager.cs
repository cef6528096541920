/*
 * Shows input hints until the player has done each action, picking the hint set for the current
 * context: world, phone, computer, their apps, or the leaf game. Other code calls Report when an
 * action happens and SetContext when the screen changes; both mark the hints dirty. LateUpdate
 * rebuilds the visible list only when it is dirty or visibility flipped, then hands it to
 * GameManager. Walking is detected by adding up horizontal distance while move input is held.
 * Received signals and walked distance are saved and restored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TutorialManager : MonoBehaviour, IMorningSaveParticipant
{
    [SerializeField] PlayerInteractActive player;
    /// <summary>
    /// Horizontal distance the player must cover while holding move input before Moved is reported.
    /// </summary>
    [SerializeField, Min(0.1f)] float movementDistance = 2f;

    [Header("World")]
    [SerializeField] TutorialHint[] worldHints =
    {
        new TutorialHint(TutorialSignal.Moved, "{Player/Move} to move"),
        new TutorialHint(TutorialSignal.Interacted, "{Player/Use} to interact"),
        new TutorialHint(TutorialSignal.Dropped, "{Player/Drop} to throw"),
        new TutorialHint(TutorialSignal.PhoneOpened, "{Player/Smartphone} to open phone")
    };

    [Header("Phone")]
    [SerializeField] TutorialHint[] phoneHints =
    {
        new TutorialHint(TutorialSignal.PhoneNavigated, "{SmartPhone/Move} to navigate"),
        new TutorialHint(TutorialSignal.PhoneSelected, "{SmartPhone/Use} to select"),
        new TutorialHint(TutorialSignal.PhoneClosed, "{SmartPhone/Close} to close phone")
    };
    [SerializeField] TutorialHint[] phoneAppHints =
    {
        new TutorialHint(TutorialSignal.PhoneBack, "{SmartPhone/Exit} to go back"),
        new TutorialHint(TutorialSignal.PhoneClosed, "{SmartPhone/Close} to close phone")
    };

    [Header("Computer")]
    [SerializeField] TutorialHint[] computerHints =
    {
        new TutorialHint(TutorialSignal.ComputerNavigated, "{SmartPhone/Move} to navigate"),
        new TutorialHint(TutorialSignal.ComputerSelected, "{SmartPhone/Use} to select"),
        new TutorialHint(TutorialSignal.ComputerClosed, "{SmartPhone/Close} to leave computer")
    };
    [SerializeField] TutorialHint[] computerAppHints =
    {
        new TutorialHint(TutorialSignal.ComputerClosed, "{SmartPhone/Close} to leave computer")
    };

    /// <summary>
    /// Report ignores None, so hints completed by None stay visible for as long as the leaf-game
    /// context lasts.
    /// </summary>
    [SerializeField] TutorialHint[] leafGameHints =
    {
        new TutorialHint(TutorialSignal.None, "{SmartPhone/Use} to clear leaves"),
        new TutorialHint(TutorialSignal.None, "{SmartPhone/Exit} to go back"),
        new TutorialHint(TutorialSignal.ComputerClosed, "{SmartPhone/Close} to leave computer")
    };

    readonly HashSet<TutorialSignal> _received = new HashSet<TutorialSignal>();
    readonly List<TutorialHint> _visibleHints = new List<TutorialHint>();
    TutorialContext _context;
    Vector3 _lastPlayerPosition;
    float _walkedDistance;
    /// <summary>
    /// Starts true so the first LateUpdate publishes hints.
    /// </summary>
    bool _dirty = true;
    /// <summary>
    /// Visibility sent last time, compared each frame so an unchanged list is not resent.
    /// </summary>
    bool _wasVisible;

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 500;
    public string CaptureSave() => JsonUtility.ToJson(new SavedTutorial
    {
        received = new List<TutorialSignal>(_received),
        distance = _walkedDistance
    });

    public void RestoreSave(string json)
    {
        var data = JsonUtility.FromJson<SavedTutorial>(json);
        if (data == null || data.received == null)
            throw new InvalidOperationException("Invalid tutorial state.");
        _received.Clear();
        foreach (var signal in data.received) _received.Add(signal);
        // Negative distances are clamped to zero, and the context returns to World. The position
        // is resampled so that a jump to the restored position is not counted as walking.
        _walkedDistance = Mathf.Max(0f, data.distance);
        _context = TutorialContext.World;
        if (player != null)
            _lastPlayerPosition = player.transform.position;
        _dirty = true;
    }

    void OnEnable()
    {
        // Resampled so movement made while the component was disabled is not counted as walking.
        if (player != null) _lastPlayerPosition = player.transform.position;
        _dirty = true;
    }

    public void Report(TutorialSignal signal)
    {
        // HashSet.Add returns false for a signal already received, so repeat reports do not force
        // a rebuild.
        if (signal != TutorialSignal.None && _received.Add(signal)) _dirty = true;
    }

    public void SetContext(TutorialContext context)
    {
        if (_context == context) return;
        _context = context;
        _dirty = true;
    }

    void LateUpdate()
    {
        if (player == null || GameManager.Instance == null) return;
        TrackMovement();
        // && binds tighter than ||, so this reads as: timeScale is zero, or a PauseController
        // exists and reports paused.
        bool paused = Time.timeScale <= 0f || PauseController.Instance != null && PauseController.Instance.IsPaused;
        // Hints show only while that context's key action is enabled: Player.Use in the world,
        // SmartPhone.Close everywhere else.
        bool input = _context == TutorialContext.World ? InputManager.Controls.Player.Use.enabled
            : InputManager.Controls.SmartPhone.Close.enabled;
        bool visible = !paused && input;
        if (!_dirty && visible == _wasVisible) return;
        _dirty = false;
        _wasVisible = visible;
        _visibleHints.Clear();
        if (visible)
            foreach (var hint in GetCurrentHints())
                if (hint != null && !_received.Contains(hint.completedBy)) _visibleHints.Add(hint);
        // The same list instance is passed every time; when hidden it is passed empty.
        GameManager.Instance.ShowTutorialHints(_visibleHints);
    }

    TutorialHint[] GetCurrentHints()
    {
        switch (_context)
        {
            case TutorialContext.Phone: return phoneHints;
            case TutorialContext.PhoneApp: return phoneAppHints;
            case TutorialContext.Computer: return computerHints;
            case TutorialContext.ComputerApp: return computerAppHints;
            case TutorialContext.ComputerMiniGame: return Array.Empty<TutorialHint>();
            case TutorialContext.ComputerLeafGame: return leafGameHints;
            default: return worldHints;
        }
    }

    void TrackMovement()
    {
        var position = player.transform.position;
        var delta = position - _lastPlayerPosition;
        // Updated before the early returns so that distance during skipped frames is never added
        // later.
        _lastPlayerPosition = position;
        delta.y = 0f;
        if (_received.Contains(TutorialSignal.Moved)) return;
        var move = InputManager.Controls.Player.Move;
        // A squared magnitude of 0.04 means a stick deflection under 0.2 is ignored; zero
        // deltaTime (a paused game) is skipped too.
        if (Time.deltaTime <= 0f || !move.enabled || move.ReadValue<Vector2>().sqrMagnitude < 0.04f) return;
        _walkedDistance += delta.magnitude;
        // With the default of 2, four frames of 0.5 units each reach the threshold.
        if (_walkedDistance >= movementDistance) Report(TutorialSignal.Moved);
    }

    void OnDisable()
    {
        // Resetting the state and marking it dirty makes the next enable republish hints from
        // scratch.
        _visibleHints.Clear();
        _wasVisible = false;
        _dirty = true;
        if (GameManager.Instance != null)
            GameManager.Instance.ShowTutorialHints(null);
    }

    [Serializable]
    sealed class SavedTutorial
    {
        public List<TutorialSignal> received = new List<TutorialSignal>();
        public float distance;
    }
}

/// <summary>
/// Serializable record of a status effect, with its definition referenced by a string and its
/// remaining and total durations as ints.
/// </summary>
[Serializable]
public sealed class SavedStatusEffect
{
    public string definition;
    public int remaining;
    public int duration;
    public StatusEffectLifetime lifetime;
}
