/*
 * Tracks ending achievements through an IEndingAchievementApi: which names have been requested,
 * which are pending a store, and which are confirmed, retrying on a timer. Synchronize is called
 * repeatedly with ending ids and a time value. At most every RetryDelay it reads each unconfirmed
 * achievement, sets it if needed, and issues one StoreStats. The caller must report that store's
 * result through StoreCompleted; until then, or until the 120 deadline passes, Synchronize only
 * waits. A name is confirmed when it reads as unlocked with no store pending, or after a
 * successful store.
 */
using System;
using System.Collections.Generic;

/// <summary>Keeps restored ending achievements independent of Steam's API timing.</summary>
internal sealed class EndingAchievementSync
{
    private const double RetryDelay = 60;
    private readonly IEndingAchievementApi _api;
    private readonly HashSet<string> _requested = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _confirmed = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _pending = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _inFlight = new HashSet<string>(StringComparer.Ordinal);
    private bool _waiting;
    private bool _retrying;
    private double _nextAttempt;
    private double _storeDeadline;

    public EndingAchievementSync(IEndingAchievementApi api)
    {
        _api = api;
    }

    public void Synchronize(IEnumerable<string> endingIds, double now)
    {
        foreach (string ending in endingIds)
        {
            string api = EndingAchievementCatalog.ApiName(ending);
            // A newly requested name makes the next call attempt at once, unless a failed store is
            // already waiting out its retry delay.
            if (api != null && _requested.Add(api) && !_retrying) _nextAttempt = now;
        }

        if (_waiting)
        {
            // A store result that never arrives counts as a failure once the deadline passes,
            // which schedules a retry.
            if (now >= _storeDeadline) StoreCompleted(false, now);
            return;
        }
        if (now < _nextAttempt) return;

        _nextAttempt = now + RetryDelay;
        _inFlight.Clear();
        foreach (string api in _requested)
        {
            bool unlocked;
            // Never reinterpret a transient local failure as Steam permanently
            // losing one of these irreversible museum achievements.
            if (_confirmed.Contains(api) || !_api.GetAchievement(api, out unlocked)) continue;
            // A name that reads as unlocked but is still pending was set without a confirmed
            // store, so it is stored again rather than confirmed. If SetAchievement fails, the
            // name is simply tried again on the next attempt.
            if (unlocked && !_pending.Contains(api)) _confirmed.Add(api);
            else if (unlocked || _api.SetAchievement(api)) { _pending.Add(api); _inFlight.Add(api); }
        }

        if (_inFlight.Count == 0) return;

        // One StoreStats covers every in-flight name. If it cannot start, the names stay pending
        // and the next attempt waits RetryDelay.
        _waiting = _api.StoreStats();
        if (_waiting) _storeDeadline = now + 120d;
        else
        {
            _inFlight.Clear();
            _retrying = true;
        }
    }

    public void StoreCompleted(bool success, double now)
    {
        if (!_waiting) return;
        _waiting = false;
        if (success)
        {
            _confirmed.UnionWith(_inFlight);
            _pending.ExceptWith(_inFlight);
        }
        _inFlight.Clear();
        // After success the next Synchronize runs at once to pick up anything new; after failure
        // it waits RetryDelay.
        _retrying = !success;
        _nextAttempt = success ? now : now + RetryDelay;
    }
}
