/// <summary>
/// Maps ending ids to their Steam achievement API names.
/// </summary>
public static class EndingAchievementCatalog
{
    public const uint AppId = 0; // placeholder: Steam app id

    /// <summary>
    /// Returns null for any id not listed, and EndingAchievementSync skips such ids. Matching is
    /// exact and case-sensitive, so "Work" yields null while "work" yields ACH_ENDING_WORK_BAD.
    /// </summary>
    public static string ApiName(string endingId)
    {
        switch (endingId)
        {
            case "depression": return "ACH_ENDING_DEPRESSION";
            case "alcohol": return "ACH_ENDING_ALCOHOL";
            case "gambling": return "ACH_ENDING_GAMBLING";
            case "drugs": return "ACH_ENDING_DRUGS";
            case "medication": return "ACH_ENDING_MEDICATION";
            case "overeating": return "ACH_ENDING_OVEREATING";
            case "cathub": return "ACH_ENDING_SHUT_IN";
            case "work": return "ACH_ENDING_WORK_BAD";
            case "work_medium": return "ACH_ENDING_WORK_NORMAL";
            case "work_good": return "ACH_ENDING_WORK_GREAT";
            case "fallback": return "ACH_ENDING_AGORAPHOBIA";
            default: return null;
        }
    }
}
