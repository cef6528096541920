/*
 * Provides a base component for an environment event with start, stop, ending and interruption
 * hooks. Begin stores a finish callback and marks the event running. Finish reports completion to
 * that callback once. End stops the event and either plays an ending through OnEventEnding or
 * completes at once, then calls the completion callback. Noise on the parent Peephole follows the
 * running state.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

public class EnvironmentEvent : MonoBehaviour
{
    [SerializeField] private UnityEvent onStarted = new UnityEvent();
    [SerializeField] private UnityEvent onStopped = new UnityEvent();

    [Tooltip("Show the parent door's shared noise VFX immediately. Leave off if the event enables it later.")]
    [SerializeField] private bool doorNoiseOnStart;

    private Peephole _door;
    private Action _finish;
    private Action _endingComplete;

    public bool IsRunning { get; private set; }
    public bool IsEnding { get; private set; }

    internal void Begin(Action finish)
    {
        _finish = finish;
        IsEnding = false;
        IsRunning = true;
        _door = GetComponentInParent<Peephole>();
        if (doorNoiseOnStart)
        {
            SetDoorNoiseActive(true);
        }
        OnEventStarted();
    }

    public void SetDoorNoiseActive(bool active)
    {
        // Noise can be switched on only while running; switching it off is always forwarded.
        if (active && !IsRunning)
        {
            return;
        }
        if (_door != null)
        {
            _door.SetEventNoise(this, active);
        }
    }

    protected virtual void OnEventStarted()
    {
        onStarted.Invoke();
    }

    protected virtual void OnEventStopped()
    {
        onStopped.Invoke();
    }

    protected virtual void OnEventEnding(Action completed)
    {
        completed();
    }

    protected virtual void OnEventInterrupted()
    {
    }

    public void Finish()
    {
        if (!IsRunning)
        {
            return;
        }

        // The callback is cleared before it is invoked, so repeated or reentrant calls fire it
        // only once.
        var finish = _finish;
        _finish = null;
        finish?.Invoke();
    }

    internal void End(bool immediate, Action completed)
    {
        if (!IsRunning && !IsEnding)
        {
            completed?.Invoke();
            return;
        }

        if (!IsEnding)
        {
            IsRunning = false;
            SetDoorNoiseActive(false);
            IsEnding = true;
            _finish = null;
            _endingComplete = completed;
            OnEventStopped();
            // A stop handler may already have completed the ending reentrantly; if so, nothing
            // more is done.
            if (!IsEnding)
            {
                return;
            }
            if (!immediate)
            {
                OnEventEnding(CompleteEnding);
                return;
            }
        }

        // An immediate End during an ending that is still playing interrupts it and completes at
        // once.
        if (immediate)
        {
            OnEventInterrupted();
            CompleteEnding();
        }
    }

    private void CompleteEnding()
    {
        if (!IsEnding)
        {
            return;
        }
        IsEnding = false;
        var completed = _endingComplete;
        _endingComplete = null;
        completed?.Invoke();
    }

    /// <summary>
    /// Disabling finishes a running event and forces any ending in progress to complete.
    /// </summary>
    protected virtual void OnDisable()
    {
        SetDoorNoiseActive(false);
        if (IsRunning)
        {
            Finish();
        }
        if (IsEnding)
        {
            End(true, null);
        }
    }

    protected virtual void OnDestroy()
    {
        OnDisable();
    }
}
