/// <summary>
/// The review build's switches. This build is the regular game: no preview shortcuts and the
/// player's own profile and volume setting.
/// </summary>
public static class SteamReviewMode
{
    private const bool ReviewBuild = false;

    /// <summary>
    /// A review build opens on gameplay at once, with the intro and world events skipped.
    /// </summary>
    public static bool IsPreview => ReviewBuild;

    /// <summary>
    /// A review build keeps its saves and achievements apart from the player's own.
    /// </summary>
    public static bool UseSeparateProfile => ReviewBuild;

    public static string VolumeKey => UseSeparateProfile ? "Review.MasterVolume" : "MasterVolume";
}
