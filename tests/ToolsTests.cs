/*
 * Drives the game through the host as a player would: rebinding Use on the controls page, refusing
 * a key that is taken, keeping the binding across a reload, binding and resetting the gamepad on
 * its own, and falling back to defaults when the saved profile is damaged. The developer keys are
 * checked the same way, each press followed by its visible effect on time, orders, font preview
 * and the day transition.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The controls page of the settings and the developer tools of the flat.</summary>
public class ControlsTests : GameTest
{
    /// <summary>
    /// Throws if Use has no keyboard binding.
    /// </summary>
    private static string UseKey => InputManager.Controls.Player.Use.bindings.First(b => b.effectivePath.StartsWith("<Keyboard>")).effectivePath;

    public override void Dispose()
    {
        // Both binding sets are reset and the gamepad disconnected so the next test starts from
        // the default controls.
        InputManager.Bindings.Reset(false);
        InputManager.Bindings.Reset(true);
        Gamepad.Connect(false);
        base.Dispose();
    }

    [Fact]
    public void UseRebindsRefusesAClashIsKeptAnswersInTheFlatAndEachDeviceResets()
    {
        Host.Click("Settings");
        Host.Click("ControlsButton");
        Host.Wait(0.5f);
        // This Binding control is the one for Use, as UseKey shows after the key press.
        Host.Click("Binding", 5);
        Host.Key("f");
        Host.Wait(0.3f);
        Assert.Contains("Saved.", Texts());
        Assert.Equal("<Keyboard>/f", UseKey);
        Host.Click("Binding", 5);
        Host.Key("q");
        Host.Wait(0.3f);
        // Q is already bound to Throw, so the rebind is refused and F stays.
        Assert.Contains("Already used by Throw.", Texts());
        Assert.Equal("<Keyboard>/f", UseKey);

        // A fresh action asset after reloading prefs stands for a restart; Load reapplies the
        // saved F.
        PlayerPrefs.Reload();
        var restarted = new InputSystem_Actions();
        InputBindingSettings.Load(restarted.asset);
        Assert.Contains(restarted.Player.Use.bindings, b => b.effectivePath == "<Keyboard>/f");

        Gamepad.Connect(true);
        Host.Click("controls.gamepad");
        Host.Wait(0.3f);
        Host.Click("Binding", 2);
        Host.Key("leftShoulder");
        Host.Wait(0.3f);
        Assert.Contains("Left Shoulder", Texts());
        Host.Click("controls.reset");
        Host.Wait(0.3f);
        Assert.DoesNotContain("Left Shoulder", Texts());
        // The gamepad reset removes only its own binding; the keyboard F survives.
        Assert.Equal("<Keyboard>/f", UseKey);
        Gamepad.Connect(false);

        Host.Load(Scenes.MainMenu);
        StartNewGame();
        // The prompt in the flat follows the rebinding, and E no longer picks up.
        Assert.Contains(Texts(), t => t.Contains("F to interact"));
        WalkToTable();
        Host.Key("e");
        Host.Wait(1f);
        Assert.Null(Held);
        Host.Key("f");
        Host.Wait(1f);
        Assert.NotNull(Held);
    }

    [Fact]
    public void ADamagedSavedProfileLoadsTheDefaults()
    {
        // Unparsable saved bindings make Load keep the default E.
        PlayerPrefs.SetString(InputBindingSettings.PreferenceKey, "{ not json");
        var actions = new InputSystem_Actions();
        InputBindingSettings.Load(actions.asset);
        Assert.Contains(actions.Player.Use.bindings, b => b.effectivePath == "<Keyboard>/e");
    }
}

public class DeveloperToolsTests : GameTest
{
    [Fact]
    public void SpacePassesAnHourZEndsTheDayXQueuesAnOrderAndF6F7StepTheLanguages()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        int minutes = TimeManager.Instance.minutesSinceWakeUp;
        // Space adds 60 minutes and marks the day's WallPainting action as done.
        Host.Key("space");
        Assert.Equal(minutes + 60, TimeManager.Instance.minutesSinceWakeUp);
        Assert.True(vars.DidTodayAction("WallPainting"));

        var earlier = new System.Collections.Generic.List<GameObject>();
        vars.deliveryOrder.Add(earlier);
        Host.Key("x");
        // The earlier queued order is emptied and a new one with five items is appended.
        Assert.Empty(earlier);
        Assert.Equal(5, vars.deliveryOrder.Last().Count);

        Assert.Contains(Texts(), t => t.StartsWith("FONT PREVIEW | EN |"));
        Host.Key("f6");
        Assert.Contains(Texts(), t => t.StartsWith("FONT PREVIEW | ja |"));
        // Each F6 or F7 press moves the font preview one language.
        Host.Key("f7");
        Host.Key("f7");
        Assert.Contains(Texts(), t => t.StartsWith("FONT PREVIEW | RU |"));

        Host.Key("z");
        // Z starts the day transition, and the new month title appears after it.
        Assert.True(GameManager.Instance.IsDayTransitionActive);
        Host.Wait(2f);
        Assert.Contains("Month 1", Texts());
    }
}
