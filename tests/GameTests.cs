/*
 * Sets up the game as it starts, with registered scenes and the main menu loaded, and checks the
 * title menu, the intro, walking and interacting. GameTest holds what every test class shares:
 * StartNewGame, the on-screen text query, button lookup, and the player, focus and held-item
 * properties read from SceneVariables. The tests read only visible UI texts, so a text hidden by a
 * faded CanvasGroup does not count. Most steps wait a fixed time after each click or press so that
 * transitions finish before an assert.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The program as the start builds it: the scenes registered, the title menu loaded.</summary>
public abstract class GameTest : TestWorld
{
    protected GameTest()
    {
        // Scenes are registered before any load, since the main menu is loaded by name right
        // after.
        Scenes.Register();
        Host.Load(Scenes.MainMenu);
    }

    /// <summary>
    /// Keeps enabled, non-empty texts whose parent CanvasGroups all have alpha above 0.01, so faded
    /// panels are left out.
    /// </summary>
    protected static IEnumerable<string> Texts() =>
        Object.FindObjectsByType<TMP_Text>().Where(t => t.enabled && !string.IsNullOrEmpty(t.text)
            && t.GetComponentsInParent<CanvasGroup>().All(g => g.alpha > 0.01f)).Select(t => t.text);

    /// <summary>
    /// Null when no button has that name, which the tests use to check that a button is absent.
    /// </summary>
    protected static Button ButtonNamed(string name) => Object.FindObjectsByType<Button>().FirstOrDefault(b => b.name == name);

    /// <summary>New game, Calm, and the intro skipped with Escape.</summary>
    protected static void StartNewGame()
    {
        Assert.True(Host.Click("NewGame"));
        Host.Wait(0.3f);
        Assert.True(Host.Click("Calm"));
        Host.Wait(2f);
        // Escape skips the intro; the second wait lets control pass to the player.
        Host.Key("escape");
        Host.Wait(1f);
    }

    protected static Transform Player => SceneVariables.Instance.player.transform;
    protected static PlayerInteract Interact => Player.GetComponentInChildren<PlayerInteract>();
    /// <summary>
    /// The first food under the player, null when the hand is empty.
    /// </summary>
    protected static GameObject Held => Player.GetComponentsInChildren<SimpleFood>().Select(f => f.gameObject).FirstOrDefault();

    /// <summary>Walks to the table, where the sandwich and the apple lie.</summary>
    protected static void WalkToTable() => Host.Hold("Player/Move", new Vector2(1f, 0.2f), 1f);
}

public class TitleMenuTests : GameTest
{
    [Fact]
    public void NewGameAsksForTheDifficultyAndOnlyCalmGoesOn()
    {
        Assert.Contains("New game", Texts());
        Assert.Null(ButtonNamed("Continue"));
        Host.Click("NewGame");
        Host.Wait(0.3f);
        Assert.Contains("Choose the difficulty", Texts());
        Assert.False(ButtonNamed("Hard").IsInteractable());
        Assert.False(ButtonNamed("Hardcore").IsInteractable());
        // The two locked difficulties each show "soon" instead of starting.
        Assert.Equal(2, Texts().Count(t => t == "soon"));
        Host.Click("Back");
        Host.Wait(0.3f);
        Assert.DoesNotContain("Choose the difficulty", Texts());
        Host.Click("NewGame");
        Host.Wait(0.3f);
        Host.Click("Calm");
        Host.Wait(0.2f);
        Assert.Equal(Scenes.Flat, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void ContinueAndLoadAppearWithASaveAndSettingsHoldTheDisplayRows()
    {
        StartNewGame();
        Host.Load(Scenes.MainMenu);
        // Once a game exists, the menu shows Continue and Load.
        Assert.True(ButtonNamed("Continue").IsActive());
        Assert.True(ButtonNamed("Load").IsActive());
        Assert.Contains(Texts(), t => t.StartsWith("Continue"));
        Host.Click("Settings");
        Assert.Contains("V-Sync: on", Texts());
        Host.Click("VSync");
        Assert.Contains("V-Sync: off", Texts());
        // The V-Sync button toggles both the label and the stored display setting.
        Assert.False(DisplaySettings.Current.VSyncEnabled);
        Host.Click("VSync");
        Assert.True(DisplaySettings.Current.VSyncEnabled);
        Host.Click("Back");
        Host.Click("Continue");
        Host.Wait(0.5f);
        Assert.Equal(Scenes.Flat, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.False(MorningSave.IsLoading);
        Host.Load(Scenes.MainMenu);
        Host.Click("Quit");
        Assert.True(Application.QuitRequested);
    }
}

public class OpeningTests : GameTest
{
    [Fact]
    public void TheIntroPlaysToItsEndThenHandsOverAndSavesTheMorning()
    {
        Host.Click("NewGame");
        Host.Wait(0.3f);
        Host.Click("Calm");
        Host.Wait(1f);
        var controller = Player.GetComponent<PlayerController>();
        // During the intro the player controller is off and no morning has been saved yet.
        Assert.False(controller.enabled);
        Assert.False(MorningSave.HasSave);
        // Twelve seconds let the intro run to its end without a skip.
        Host.Wait(12f);
        Assert.True(controller.enabled);
        Assert.True(MorningSave.HasSave);
        // The morning is written to Saves/mornings.json under the data folder.
        Assert.True(File.Exists(Path.Combine(DataFolder, "Saves", "mornings.json")));
        Assert.Contains(Texts(), t => t.Contains("to move"));
    }

    [Fact]
    public void EscapeSkipsTheIntro()
    {
        StartNewGame();
        Assert.True(Player.GetComponent<PlayerController>().enabled);
        Assert.True(MorningSave.HasSave);
        // After the skip, no StartingCutscene object is left in the scene.
        Assert.Null(Object.FindAnyObjectByType<StartingCutscene>());
    }
}

public class WalkTests : GameTest
{
    [Fact]
    public void MoveWalksAndASlowingEffectShortensTheWalk()
    {
        StartNewGame();
        Host.Hold("Player/Move", new Vector2(0f, 1f), 1f);
        float normal = Player.position.z;
        // One second of walking covers more than 2 units at normal speed.
        Assert.True(normal > 2f, "walked " + normal);
        var crash = ScriptableObject.CreateInstance<StatusEffectDefinition>();
        crash.lifetime = StatusEffectLifetime.UntilEndOfDay;
        crash.modifiers = new[] { new StatusModifier(StatusParameter.MovementSpeed, 0.5f) };
        GameManager.Instance.ApplyStatusEffect(crash);
        Host.Hold("Player/Move", new Vector2(0f, -1f), 1f);
        float slowed = normal - Player.position.z;
        // With a 0.5 speed effect the same second covers 30% to 70% of the first walk, leaving
        // room for acceleration.
        Assert.InRange(slowed, normal * 0.3f, normal * 0.7f);

        // A low happy limit (depression) slows walking too.
        GameManager.Instance.RemoveStatusEffect(crash);
        float happy = GameManager.Instance.MovementSpeedMultiplier;
        // Lowering the happy limit lowers the speed multiplier even with no effect active.
        SceneVariables.Instance.maxHappyPoints = 1;
        Assert.True(GameManager.Instance.MovementSpeedMultiplier < happy);
    }
}

public class InteractTests : GameTest
{
    [Fact]
    public void UseFillsThePromptPicksUpThrowsAndEatsFromTheHand()
    {
        StartNewGame();
        WalkToTable();
        var focus = Interact.objToInteract;
        Assert.NotNull(focus);
        // Reads the private list of nearby objects: both foods on the table are tracked at once.
        Assert.Equal(new[] { "Apple", "Sandwich" }, ((System.Collections.Generic.List<TrackedInteractable>)Serialized.Get(Interact, "nearby"))
            .Select(n => n.interactableObj.name).Where(n => n == "Apple" || n == "Sandwich").OrderBy(n => n));
        Assert.True(focus.uiComp.IsFocused);

        // The sandwich needs two presses: half a fill, then it is in the hand.
        Host.Hold("Player/Move", new Vector2(-1f, 0f), 0.25f);
        Assert.Equal("Sandwich", Interact.objToInteract.interactableObj.name);
        Host.Press("Player/Use");
        Host.Wait(0.6f);
        // The first press fills the prompt halfway without taking the sandwich.
        Assert.Equal(0.5f, ((Image)Serialized.Get(Interact.objToInteract.uiComp, "fillImage")).fillAmount, 2);
        Assert.Null(Held);
        Host.Press("Player/Use");
        Host.Wait(0.6f);
        Assert.Equal("Sandwich", Held.name);

        // Drop throws it: it leaves the hand and lands on the floor.
        Host.Press("Player/Drop");
        Host.Wait(2f);
        var sandwich = GameObject.Find("Sandwich");
        Assert.Null(Held);
        // A thrown sandwich has no parent and lies between -0.1 and 0.5 in height.
        Assert.Null(sandwich.transform.parent);
        Assert.InRange(sandwich.transform.position.y, -0.1f, 0.5f);

        // The apple is eaten from the hand: Use with nothing in front runs its own use.
        Host.Hold("Player/Move", new Vector2(1f, 0f), 0.2f);
        var apple = GameObject.Find("Apple");
        // Presses Use until something is held, dropping anything that is not the apple; the loop
        // stops if nothing is left in focus.
        while (Held == null && Interact.objToInteract != null)
        {
            Host.Press("Player/Use");
            Host.Wait(0.6f);
            if (Held != null && Held.name != "Apple") { Host.Press("Player/Drop"); Host.Wait(1f); }
        }
        Assert.Equal("Apple", Held.name);
        Host.Hold("Player/Move", new Vector2(-1f, -1f), 1.5f);
        Host.Press("Player/Use");
        Host.Wait(1.5f);
        Assert.Null(Held);
        // Unity's equality reports a destroyed object as null, so the eaten apple is gone.
        Assert.True(apple == null);
    }
}
