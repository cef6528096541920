// The flat: the scene where the game is played.
public static partial class Scenes
{
    private static void BuildFlat()
    {
    }
}
