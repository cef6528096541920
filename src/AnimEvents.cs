/// <summary>
/// Four string constants, Start, Use, Finish and Drop, each valued as its name.
/// </summary>
public static class AnimEvents {
    public const string Start = "Start"; public const string Use = "Use"; public const string Finish = "Finish"; public const string Drop = "Drop";
}
