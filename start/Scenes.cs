// The scenes, built in code as Unity's loader would build them from the scene files.
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class Scenes
{
    public const string MainMenu = "MainMenu";
    public const string Flat = "Flat";

    /// <summary>
    /// Localization is loaded before the scene builders are registered, and Program calls this
    /// before loading any scene.
    /// </summary>
    public static void Register()
    {
        Data.LoadLocalization();
        SceneManager.Register(MainMenu, BuildMainMenu);
        SceneManager.Register(Flat, BuildFlat);
    }

    /// <summary>The title menu: New game, Continue, Load, Settings, Quit, and the settings page.</summary>
    private static void BuildMainMenu()
    {
        var module = Kit.EventSystem();
        var canvas = Kit.Canvas("MenuCanvas");
        var menuObject = Kit.Go("MainMenu");
        var menu = menuObject.AddComponent<MainMenuUI>();
        Kit.Text(canvas.transform, "Title", text: "Flat").rectTransform.sizeDelta = new Vector2(0, 120);

        var main = Kit.Rect("MainPage", canvas.transform);
        main.gameObject.AddComponent<VerticalLayoutGroup>();
        var newGame = Kit.Button(main, "NewGame", "menu.new_game", menu, "NewGame");
        var resume = Kit.Button(main, "Continue", "menu.continue", menu, "Continue");
        var load = Kit.Button(main, "Load", "menu.load", menu, "Load");
        var settings = Kit.Button(main, "Settings", "menu.settings", menu, "OpenSettings");
        Kit.Button(main, "Quit", "menu.quit", menu, "Quit");

        // Builds the settings page on the same canvas and returns it with its master volume
        // control, both handed to the menu below.
        var (page, volume) = Kit.SettingsPage(canvas.transform, menu);

        // Fills the menu's fields by name, including the scene name it is given for the game, here
        // the Flat scene.
        menu.Set("mainPage", main.gameObject).Set("settingsPage", page.gameObject).Set("uiInputModule", module)
            .Set("newGameButton", newGame).Set("continueButton", resume).Set("loadButton", load)
            .Set("settingsButton", settings).Set("masterVolume", volume).Set("gameScene", Flat);
    }
}
