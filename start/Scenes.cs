// The scenes, built in code as Unity's loader would build them from the scene files.
using UnityEngine.SceneManagement;

public static class Scenes
{
    public const string MainMenu = "MainMenu";

    public static void Register()
    {
        SceneManager.Register(MainMenu, BuildMainMenu);
    }

    /// <summary>For now an empty scene: the title menu comes with the start issue.</summary>
    private static void BuildMainMenu()
    {
    }
}
