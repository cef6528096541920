/*
 * Holds the calls planned for one day and keeps them across saves. EnsureDay fills at most two
 * slots the first time a day is seen: eligible contacts are deduplicated and shuffled, and the
 * minute window is split in half so the first call lands in the earlier half and the second in the
 * later. GetDue returns the first unhandled slot whose minute has come, and IsValid checks loaded
 * data against the same rules.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The persisted incoming call calendar for one labeled day.</summary>
[Serializable]
public sealed class PhoneCallSchedule
{
    [Serializable]
    public sealed class Slot
    {
        public string contact;
        public int minute;
        public bool handled;
    }

    /// <summary>Derives this day's bounded calendar once, then preserves it.</summary>
    public void EnsureDay(int day, int startMinute, int endMinute,
        List<string> eligible, System.Random random)
    {
        // Returns early on the same day, so a loaded schedule is kept rather than drawn again.
        if (this.day == day) return;
        if (day < 1) throw new ArgumentOutOfRangeException(nameof(day));
        if (random == null) throw new ArgumentNullException(nameof(random));

        this.day = day;
        slots.Clear();
        // An empty window or no contacts leaves the day set with no calls.
        startMinute = Math.Max(0, Math.Min(1439, startMinute));
        endMinute = Math.Max(0, Math.Min(1440, endMinute));
        if (endMinute <= startMinute || eligible == null) return;

        var contacts = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string contact in eligible)
            if (!string.IsNullOrWhiteSpace(contact) && seen.Add(contact))
                contacts.Add(contact);
        // Fisher-Yates shuffle driven by the supplied Random.
        for (int i = contacts.Count - 1; i > 0; i--)
        {
            int other = random.Next(i + 1);
            string value = contacts[i]; contacts[i] = contacts[other]; contacts[other] = value;
        }

        // Example: window 600 to 720 with three contacts gives pivot 660; the first call draws 600
        // to 659 and the second 660 to 719. A single call may fall anywhere in the window.
        int count = Math.Min(2,
            Math.Min(contacts.Count, endMinute - startMinute));
        int pivot = startMinute + (endMinute - startMinute) / 2;
        for (int i = 0; i < count; i++)
        {
            int from = i == 0 ? startMinute : pivot;
            int before = count == 1 ? endMinute : i == 0 ? pivot : endMinute;
            // The range is half-open, so scheduled calls never start at 24:00.
            slots.Add(new Slot { contact = contacts[i], minute = random.Next(from, before) });
        }
    }

    public Slot GetDue(int now)
    {
        foreach (Slot slot in slots)
            if (!slot.handled && slot.minute <= now) return slot;
        return null;
    }

    /// <summary>True when an unset day or a valid sorted one-or-two slot schedule exists.</summary>
    public bool IsValid()
    {
        if (day < -1 || day == 0 || slots == null || slots.Count > 2 ||
            (day == -1 && slots.Count > 0)) return false;
        // Minutes must strictly rise, so repeated or unsorted times fail.
        var seen = new HashSet<string>(StringComparer.Ordinal); int previous = -1;
        foreach (Slot slot in slots)
        {
            if (slot == null || string.IsNullOrWhiteSpace(slot.contact) ||
                !seen.Add(slot.contact) || slot.minute < 0 ||
                slot.minute > 1439 || slot.minute <= previous) return false;
            previous = slot.minute;
        }
        return true;
    }

    /// <summary>
    /// Stays -1 until EnsureDay runs; IsValid treats -1 as unset and then requires no slots.
    /// </summary>
    public int day = -1;
    public List<Slot> slots = new List<Slot>();
}
