/*
 * Turns an ending id into a display title: the known ids are looked up in the localization table,
 * and any other id falls back to the given title.
 */
using System;
using UnityEngine;
public static class LocalizedEnding
{
    public static string Title(string endingId, string fallbackTitle)
    {
        switch (endingId)
        {
            case "depression": case "debt": case "medication": case "work": case "work_medium":
            case "work_good": case "cathub": case "overeating": case "drugs": case "alcohol":
            case "gambling": case "fallback":
                return GameLocalization.Text($"ending.title.{endingId}");
        }
        // A fallback such as "Ending: Broke" loses its prefix and becomes "Broke", and a null
        // fallback gives an empty string.
        return fallbackTitle?.StartsWith("Ending: ", StringComparison.Ordinal) == true ? fallbackTitle.Substring("Ending: ".Length) : fallbackTitle ?? string.Empty;
    }
}
