/*
 * Plays runs through to their endings and checks the result screens, trophies, unlocked endings
 * and the achievement file, then checks the ending rules on their own. EndingTests and
 * GameOverTests use household and phone helpers such as PickUp, OpenApp, Step and NextDay to build
 * up a run's history and then move it on a day. EndingRulesTests builds a bare EndingsManager from
 * the game's ending data and feeds it recorded casino spins, so each TrySelectEnding call is
 * checked against a known count and month.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The endings: chosen from the run, played, shown with their results, unlocked and synced.</summary>
public class EndingTests : HouseholdTest
{
    [Fact]
    public void DebtEndsTheRunWithItsCutsceneResultsTrophyCreditsAndTheMainMenu()
    {
        StartNewGame();
        // Eating the sandwich makes it the run's favourite food on the results screen.
        PickUp("Sandwich", 2);
        UseHeld(8f);
        // Sets the money that leads into the debt ending at the next day.
        SceneVariables.Instance.currentMoney = 200f;
        NextDay();
        Assert.Contains("In Debt", Texts());
        Assert.Contains("Favourite food", Texts());
        Assert.Contains("Sandwich", Texts());
        Assert.Contains("New trophy!", Texts());
        // The debt ending is the first of the 12 trophies, and only "debt" is unlocked.
        Assert.Contains("Trophies: 1 of 12", Texts());
        Assert.Equal(new[] { "debt" }, MorningSave.UnlockedEndings);
        Host.Wait(2f);
        Assert.True(Host.Click("Credits"));
        Host.Wait(1f);
        Assert.Contains("Made by the flat's team", Texts());
        Assert.True(Host.Click("CreditsBack"));
        Host.Wait(1f);
        Assert.True(Host.Click("ResultsMainMenu"));
        Host.Wait(2f);
        Assert.Equal(Scenes.MainMenu, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void DrinksBoughtInTheShopBuildToleranceAndTheFinalMonthEndsInTheBottle()
    {
        StartNewGame();
        OpenApp("ShopApp");
        for (int i = 0; i < 3; i++) Step(0f, -1f);
        Use(1f);
        Assert.Contains("Drinks", Texts());
        // Three beers, four wines and three vodkas: 6 + 12 + 12 alcohol points, the route's minimum.
        for (int i = 0; i < 3; i++) Use(0.3f);
        Step(1f, 0f);
        for (int i = 0; i < 4; i++) Use(0.3f);
        Step(0f, -1f);
        for (int i = 0; i < 3; i++) Use(0.3f);
        Step(0f, -1f);
        Use();
        Use(1f);
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);
        FetchTheOrder();
        for (int corner = 0; corner < 4; corner++)
        {
            for (int hit = 0; hit < 4; hit++) { Host.Press("MiniGames/Use1"); Host.Wait(0.15f); }
            Host.Hold("MiniGames/Move", new Vector2(1f, 0f), 0.2f);
            Host.Wait(0.2f);
        }
        Host.Wait(2f);
        Host.Press("MiniGames/Use1");
        Host.Wait(3f);
        // Bottles bought in the shop are spawned copies, so only names ending in "(Clone)" count;
        // the 3 + 4 + 3 drinks bought give 10.
        Alcohol[] Bought() => Object.FindObjectsByType<Alcohol>().Where(a => a.name.EndsWith("(Clone)")).ToArray();
        Assert.Equal(10, Bought().Length);
        // Each bottle in reach is picked up and drunk; else the player steps towards the nearest.
        for (int i = 0; i < 300 && Bought().Length > 0; i++)
        {
            if (Interact.objToInteract?.interactableObj.GetComponent<Alcohol>() is Alcohol { name: var name } && name.EndsWith("(Clone)"))
            {
                Host.Press("Player/Use");
                Host.Wait(1f);
                UseHeld(8f);
                continue;
            }
            // The nearest remaining bottle is the one with the smallest squared distance.
            var way = Bought().Select(a => a.transform.position - Player.position).OrderBy(v => v.sqrMagnitude).First();
            Host.Hold("Player/Move", new Vector2(way.x, way.z).normalized, 0.1f);
        }
        Assert.Empty(Bought());
        // After drinking them all, tolerance shortens wine below its 90-minute base.
        Assert.True(Object.FindAnyObjectByType<EndingsManager>().GetAlcoholDuration("DrinkWine", 90) < 90);

        // Jumps to month 12 through reflection so the next day triggers the final month's ending
        // check.
        typeof(TimeManager).GetProperty("currentMonth").SetValue(TimeManager.Instance, 12);
        NextDay();
        Assert.Contains("alcohol", MorningSave.UnlockedEndings);
    }
}

public class GameOverTests : PhoneTest
{
    [Fact]
    public void AZeroLimitEndsInTheDepressionCutsceneItsResultsAndTheAchievement()
    {
        StartNewGame();
        NextDay();
        NextDay();
        // Drops the happy limit to 0 before the third day ends, which starts the game over.
        SceneVariables.Instance.maxHappyPoints = 0;
        NextDay();
        Assert.True(GameManager.Instance.IsGameOverActive);
        Assert.True(Object.FindAnyObjectByType<GameOverController>().IsActive);
        // Input during the cutscene is ignored; the 40-second wait lets it play to the results.
        Host.Hold("Player/Move", new Vector2(1f, 0f), 1f);
        Host.Wait(40f);
        Assert.Contains("Depression", Texts());
        Assert.Contains("depression", MorningSave.UnlockedEndings);
        Host.Wait(2f);
        string achievements = System.IO.Path.Combine(DataFolder, "steam_achievements.txt");
        // The depression achievement must be written to the achievement file in the data folder.
        Assert.Contains("ACH_ENDING_DEPRESSION", System.IO.File.ReadAllLines(achievements));
    }

    [Fact]
    public void TheResultsRestartTheSavedDay()
    {
        StartNewGame();
        int month = TimeManager.Instance.currentMonth;
        SceneVariables.Instance.currentMoney = 200f;
        NextDay();
        Host.Wait(2f);
        // Restarting from the results asks for confirmation first, then goes back to the saved
        // morning of the same month.
        Assert.True(Host.Click("ResultsRestartDay"));
        Host.Wait(0.5f);
        Assert.Contains("Restart the day?", Texts());
        Assert.True(Host.Click("Confirm"));
        Host.Wait(3f);
        Assert.Equal(month, TimeManager.Instance.currentMonth);
        Assert.False(GameManager.Instance.IsGameOverActive);
    }
}

public class EndingRulesTests : GameTest
{
    private static EndingsManager Fresh(int spins)
    {
        // Builds a manager from the game's ending data and records the given number of casino
        // spins, each worth 1.
        var endings = new GameObject("Endings").AddComponent<EndingsManager>().Set("definition", FlatData.Load().Endings);
        for (int i = 0; i < spins; i++) endings.RecordAction("CasinoSpin", 1f);
        return endings;
    }

    [Fact]
    public void DebtComesFirstARouteNeedsItsMinimumOrAnEarlyLeadAndTheFinalMonthFallsBack()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        // No spins in month 5 select no ending.
        Assert.False(Fresh(0).TrySelectEnding(5, vars, out _));
        // In month 12, 29 spins fall short of the minimum and the fallback ending is chosen; 30
        // spins meet the minimum and select All In.
        Assert.True(Fresh(29).TrySelectEnding(12, vars, out string title));
        Assert.Equal("Ending: Agoraphobia", title);
        Assert.True(Fresh(30).TrySelectEnding(12, vars, out title));
        Assert.Equal("Ending: All In", title);
        // Early on, 99 spins are not enough of a lead, and 120 are enough in month 5 but not in
        // month 3.
        Assert.False(Fresh(99).TrySelectEnding(5, vars, out _));
        Assert.False(Fresh(120).TrySelectEnding(3, vars, out _));
        Assert.True(Fresh(120).TrySelectEnding(5, vars, out title));
        Assert.Equal("Ending: All In", title);
        // This money makes debt win over the casino lead.
        vars.currentMoney = 250f;
        Assert.True(Fresh(120).TrySelectEnding(5, vars, out title));
        Assert.Equal("Ending: In Debt", title);
    }
}
