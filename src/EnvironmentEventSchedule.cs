/*
 * Keeps one day's list of environment events, each tied to a socket index and a time span, and
 * moves each one through the Pending, Running, Completed and Skipped states. Build rolls each
 * configured event's chance, picks a start time and a duration, and assigns a free socket of the
 * matching type. Evaluate is called as the clock advances and fires end and start callbacks.
 * SleepMinutesBeforeNoise cuts planned sleep short when a waking event overlaps it.
 * ProjectAroundSleepStart and Rebase shift entry times, and CaptureMorning and RestoreMorning turn
 * the entries into saved records and back; all of these share the _currentMinute clock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EnvironmentEventSocket
{
    public EnvironmentSocketType type;
    public Transform socket;
}

public sealed class EnvironmentEventSchedule
{
    /// <summary>
    /// Only State can change after construction; any time shift replaces the whole Entry with a new
    /// object.
    /// </summary>
    public sealed class Entry
    {
        public string Title { get; }
        public EnvironmentEvent Prefab { get; }
        public StatusEffectDefinition StatusEffect { get; }
        public int SocketIndex { get; }
        public long StartMinute { get; }
        public long EndMinute { get; }
        public bool IsImmediate { get; }
        public bool CanWakeSleepingPlayer { get; }
        public EnvironmentEventRunState State { get; internal set; }

        internal Entry(
            EnvironmentEventSettings settings,
            int socket,
            long start,
            long end,
            bool immediate = false)
        {
            Title = settings.title;
            Prefab = settings.prefab;
            StatusEffect = settings.statusEffect;
            SocketIndex = socket;
            StartMinute = start;
            EndMinute = end;
            IsImmediate = immediate;
            CanWakeSleepingPlayer = settings.canWakeSleepingPlayer;
        }

        /// <summary>
        /// Shifts start and end by the same offset, so the duration and the run state carry over to
        /// the new object.
        /// </summary>
        internal Entry(Entry source, long minuteOffset)
        {
            Title = source.Title;
            Prefab = source.Prefab;
            StatusEffect = source.StatusEffect;
            SocketIndex = source.SocketIndex;
            StartMinute = source.StartMinute + minuteOffset;
            EndMinute = source.EndMinute + minuteOffset;
            IsImmediate = source.IsImmediate;
            CanWakeSleepingPlayer = source.CanWakeSleepingPlayer;
            State = source.State;
        }
    }

    readonly List<Entry> _entries = new List<Entry>();
    /// <summary>
    /// The schedule clock: Evaluate only ever raises it, AddImmediate never starts an entry before
    /// it, and Build, ProjectAroundSleepStart, Rebase and RestoreMorning set it outright.
    /// </summary>
    long _currentMinute;
    /// <summary>
    /// A read-only wrapper over _entries itself, so it shows later additions and entry
    /// replacements.
    /// </summary>
    public IReadOnlyList<Entry> Entries { get; }

    public EnvironmentEventSchedule() => Entries = _entries.AsReadOnly();

    public void Build(
        EnvironmentEventsDefinition definition,
        IReadOnlyList<EnvironmentSocketType> sockets,
        int wakeMinute,
        Func<float> chanceRoll,
        Func<int, int, int> range)
    {
        _entries.Clear();
        // The clock is set to the wake minute even when the definition is missing, so Evaluate
        // still starts from that minute.
        _currentMinute = wakeMinute;
        if (definition == null || definition.events == null || sockets == null)
            return;
        // Keyed on the settings object, so the same settings listed twice is scheduled once, while
        // two different settings that use the same prefab can both be scheduled.
        var seenPrefabs = new HashSet<EnvironmentEventSettings>();
        foreach (var settings in definition.events)
        {
            if (settings == null || !seenPrefabs.Add(settings) || settings.prefab == null)
                continue;
            if (settings.reactiveOnly || float.IsNaN(settings.chance) || settings.chance <= 0f)
                continue;
            // A chance of 1 or more skips the roll; otherwise the roll must fall below the chance,
            // so a chance of 0.3 keeps rolls under 0.3.
            if (settings.chance < 1f && chanceRoll() >= settings.chance)
                continue;
            int startWindowBegin = settings.earliestStart.MinuteOfDay;
            int startWindowEnd = settings.latestStart.MinuteOfDay;
            // A window that crosses midnight is unwrapped: 22:00 to 02:00 gives 1320 to 1560, so
            // starts after 1439 fall on the next day.
            if (startWindowEnd < startWindowBegin)
                startWindowEnd += 1440;
            // The +1 makes the latest start reachable, since the upper bound of range is exclusive
            // here, as the socket-index call further down also relies on.
            long start = range(startWindowBegin, startWindowEnd + 1);
            // Durations are kept within 1 to 10080 minutes, and the maximum is never below the
            // minimum, so a reversed pair gives a fixed length; (120, 240) gives 120 to 240
            // inclusive.
            int minimum = Mathf.Clamp(settings.durationMinutes.x, 1, 10080);
            int maximum = Mathf.Clamp(
                settings.durationMinutes.y,
                minimum,
                10080);
            long end = start + range(minimum, maximum + 1);
            // Events that are over by wake time are dropped; one that started earlier but is still
            // going is kept, and Evaluate starts it at once.
            if (end <= wakeMinute)
                continue;

            // A socket is a candidate when its type matches and no entry already on that index
            // overlaps the half-open span [start, end); spans that only touch do not overlap.
            var freeSockets = new List<int>();
            for (int socket = 0; socket < sockets.Count; socket++)
            {
                if (sockets[socket] != settings.socketType)
                    continue;
                bool overlaps = false;
                foreach (var existing in _entries)
                {
                    if (existing.SocketIndex == socket && start < existing.EndMinute && existing.StartMinute < end)
                    {
                        overlaps = true;
                        break;
                    }
                }
                if (!overlaps)
                    freeSockets.Add(socket);
            }
            // With no free socket the event is dropped for the day, so events earlier in the
            // definition claim sockets first.
            if (freeSockets.Count > 0)
            {
                int selected = freeSockets[range(0, freeSockets.Count)];
                _entries.Add(new Entry(settings, selected, start, end));
            }
        }
    }

    /// <summary>
    /// Runs two passes so every end callback fires before any start callback in a call. The first
    /// pass skips Pending entries whose whole span has passed, so a large jump in time never starts
    /// an event that is already over.
    /// </summary>
    public void Evaluate(long minute, Action<Entry> onStart, Action<Entry> onEnd)
    {
        // A minute earlier than the clock does not move it back; that call evaluates at the stored
        // minute.
        _currentMinute = Math.Max(_currentMinute, minute);
        foreach (var entry in _entries)
        {
            if (_currentMinute >= entry.EndMinute)
            {
                if (entry.State == EnvironmentEventRunState.Running)
                {
                    entry.State = EnvironmentEventRunState.Completed;
                    onEnd?.Invoke(entry);
                }
                else if (entry.State == EnvironmentEventRunState.Pending)
                    entry.State = EnvironmentEventRunState.Skipped;
            }
        }
        foreach (var entry in _entries)
        {
            if (entry.State == EnvironmentEventRunState.Pending && _currentMinute >= entry.StartMinute)
            {
                entry.State = EnvironmentEventRunState.Running;
                onStart?.Invoke(entry);
            }
        }
    }

    /// <summary>
    /// Returns the minutes of sleep before the first waking noise. Noise counts once it has lasted
    /// noiseMinutes (at least 1) past the later of sleep start and event start, while the event is
    /// still running. Example: sleep at 1380 for 480 minutes, event from 1440 to 1560, noise 15
    /// gives 1455, which returns 75 and that event's title. Immediate, Completed and Skipped
    /// entries are ignored.
    /// </summary>
    public int SleepMinutesBeforeNoise(
        long sleepStart,
        int plannedMinutes,
        int noiseMinutes,
        out string eventTitle)
    {
        int natural = Math.Max(0, plannedMinutes);
        long naturalWake = sleepStart + natural;
        eventTitle = null;
        foreach (var entry in _entries)
        {
            if (!entry.CanWakeSleepingPlayer || entry.IsImmediate)
                continue;
            if (entry.State == EnvironmentEventRunState.Completed || entry.State == EnvironmentEventRunState.Skipped)
                continue;
            long noiseMinute = Math.Max(sleepStart, entry.StartMinute) + Math.Max(1, noiseMinutes);
            if (noiseMinute < entry.EndMinute && noiseMinute < naturalWake)
            {
                naturalWake = noiseMinute;
                eventTitle = entry.Title;
            }
        }
        // naturalWake only moves down from sleepStart plus natural and stays above sleepStart, so
        // the result lies between 0 and natural.
        return (int)(naturalWake - sleepStart);
    }

    /// <summary>
    /// Shifts each entry by whole days so its end lands in (sleep start, sleep start + 1440], and
    /// resets every entry to Pending. Example: end 600 and sleep 1380 give floor(780 / 1440) + 1 =
    /// 1 day, so the end becomes 2040; an end of 3000 gives -1 day, so it becomes 1560.
    /// </summary>
    internal void ProjectAroundSleepStart(int sleepStartMinute)
    {
        var bridgedEntries = new List<(Entry entry, int index)>();
        for (int i = 0; i < _entries.Count; i++)
        {
            var source = _entries[i];
            double days = Math.Floor((sleepStartMinute - source.EndMinute) / 1440d) + 1d;
            var bridged = new Entry(source, (long)days * 1440L)
            {
                State = EnvironmentEventRunState.Pending
            };
            _entries[i] = bridged;
            bridgedEntries.Add((bridged, i));
        }
        // Orders by start, breaking ties by original position, so it is fixed which of two
        // clashing entries survives.
        bridgedEntries.Sort((a, b) =>
        {
            if (a.entry.StartMinute == b.entry.StartMinute)
                return a.index.CompareTo(b.index);
            return a.entry.StartMinute.CompareTo(b.entry.StartMinute);
        });
        // Holds the end of the last kept entry on each socket; a later entry that starts before
        // that end is Skipped and does not block the ones after it.
        var activeUntil = new Dictionary<int, long>();
        foreach (var item in bridgedEntries)
        {
            var entry = item.entry;
            if (activeUntil.TryGetValue(entry.SocketIndex, out long blockedUntil) && entry.StartMinute < blockedUntil)
                entry.State = EnvironmentEventRunState.Skipped;
            else
                activeUntil[entry.SocketIndex] = entry.EndMinute;
        }
        _currentMinute = sleepStartMinute;
    }

    /// <summary>
    /// Replaces every entry with a new object, so references held from before no longer match and
    /// Complete returns false for them; the clock is set even when the offset is zero.
    /// </summary>
    internal void Rebase(int minuteOffset, int currentMinute)
    {
        if (minuteOffset != 0)
            for (int i = 0; i < _entries.Count; i++)
                _entries[i] = new Entry(_entries[i], minuteOffset);
        _currentMinute = currentMinute;
    }

    /// <summary>
    /// Adds an entry that is already Running, so Evaluate never fires onStart for it, but does fire
    /// onEnd once the clock reaches its end. It starts no earlier than the clock, lasts 1 to 10080
    /// minutes, and has no overlap check; its immediate flag keeps it out of
    /// SleepMinutesBeforeNoise.
    /// </summary>
    internal Entry AddImmediate(
        EnvironmentEventSettings settings,
        int socket,
        long minute,
        int durationMinutes)
    {
        if (settings == null || settings.prefab == null)
            throw new ArgumentException("An event prefab is required.", nameof(settings));
        if (socket < 0)
            throw new ArgumentOutOfRangeException(nameof(socket));
        long start = Math.Max(_currentMinute, minute);
        var entry = new Entry(
            settings,
            socket,
            start,
            start + Mathf.Clamp(
                durationMinutes,
                1,
                10080),
            true)
        {
            State = EnvironmentEventRunState.Running
        };
        _entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Finishes a Running entry without any end callback. It returns false for null, for entries
    /// not in the current list (compared by reference, since Entry does not override equality) and
    /// for entries that are not running.
    /// </summary>
    public bool Complete(Entry entry)
    {
        if (entry == null
            || !_entries.Contains(entry)
            || entry.State != EnvironmentEventRunState.Running)
            return false;
        entry.State = EnvironmentEventRunState.Completed;
        return true;
    }

    public void EndDay(Action<Entry> onEnd)
    {
        foreach (var entry in _entries)
        {
            // Read before the state changes, so onEnd sees the entry already marked Completed.
            bool wasRunning = entry.State == EnvironmentEventRunState.Running;
            if (entry.State == EnvironmentEventRunState.Pending)
                entry.State = EnvironmentEventRunState.Skipped;
            else if (wasRunning)
                entry.State = EnvironmentEventRunState.Completed;
            if (wasRunning)
                onEnd?.Invoke(entry);
        }
    }

    /// <summary>
    /// Writes one record per entry, in list order, keeping its state and immediate flag.
    /// </summary>
    internal List<SavedEnvironmentEntry> CaptureMorning()
    {
        var result = new List<SavedEnvironmentEntry>();
        foreach (var entry in _entries)
            result.Add(new SavedEnvironmentEntry {
                title = entry.Title,
                prefab = SaveAssets.Id(entry.Prefab),
                effect = SaveAssets.Id(entry.StatusEffect),
                socket = entry.SocketIndex,
                start = entry.StartMinute,
                end = entry.EndMinute,
                state = entry.State,
                immediate = entry.IsImmediate,
                canWakeSleepingPlayer = entry.CanWakeSleepingPlayer
            });
        return result;
    }

    /// <summary>
    /// Replaces all entries. Because the list is cleared first, an invalid record throws after the
    /// earlier records have already been added.
    /// </summary>
    internal void RestoreMorning(
        List<SavedEnvironmentEntry> entries,
        long minute,
        int socketCount,
        EnvironmentEventsDefinition currentDefinition = null)
    {
        _entries.Clear();
        _currentMinute = minute;
        foreach (var saved in entries)
        {
            if (saved.socket < 0 || saved.socket >= socketCount || saved.end <= saved.start)
                throw new InvalidOperationException("Invalid saved environment schedule.");
            var prefab = SaveAssets.Get<EnvironmentEvent>(saved.prefab);
            var settings = new EnvironmentEventSettings
            {
                title = saved.title,
                prefab = prefab,
                statusEffect = SaveAssets.Get<StatusEffectDefinition>(saved.effect),
                canWakeSleepingPlayer = saved.canWakeSleepingPlayer
            };
            // The status effect comes from the first current event with the same prefab, so later
            // edits to the definition reach saved days; if none matches, the saved effect is kept.
            if (currentDefinition?.events != null)
                foreach (var candidate in currentDefinition.events)
                    if (candidate != null && candidate.prefab == prefab)
                    {
                        settings.statusEffect = candidate.statusEffect;
                        break;
                    }
            _entries.Add(new Entry(settings, saved.socket, saved.start, saved.end, saved.immediate)
            {
                State = saved.state
            });
        }
    }
}
