/*
 * Drives a new game through its input actions to test the computer at the desk. In each test the
 * player is taken to the chair, sits down and picks an app from the screen's grid; the test then
 * checks on-screen text, SceneVariables fields and the day's recorded actions. ComputerTest
 * supplies the shared route: ToDeskSide lines the player up at x = 4.1, SitDown goes from there to
 * the chair and presses use, and OpenPcApp steps right through the apps list until the wanted app
 * is selected. Some state is read from private fields fetched by name, so those names have to
 * match the game's own fields.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The computer: the desk, job search and interview, wiki, leaf game, CatHub, a meal there.</summary>
public abstract class ComputerTest : PhoneTest
{
    protected static PC_Main Pc => Object.FindAnyObjectByType<PC_Main>();

    /// <summary>Sideways in short steps to the desk's side of the table.</summary>
    protected static void ToDeskSide()
    {
        // At most 120 holds of 0.05 each, each toward x = 4.1 by sign; from x = 2.0 the sign of
        // 2.1 is +1, so the hold is to the right. The loop stops within 0.15, inside the 0.2 that
        // SitDown asserts.
        for (int i = 0; i < 120 && Mathf.Abs(Player.position.x - 4.1f) > 0.15f; i++)
            Host.Hold("Player/Move", new Vector2(Mathf.Sign(4.1f - Player.position.x), 0f), 0.05f);
    }

    /// <summary>Round the table to the desk's chair, and sit down.</summary>
    protected static void SitDown()
    {
        // The chair is reached round the table, so the player has to be on the desk's side before
        // heading up to it.
        ToDeskSide();
        Assert.True(Mathf.Abs(Player.position.x - 4.1f) < 0.2f, Player.position.ToString());
        WalkTo(new Vector2(0f, 1f), "PCChair");
        Host.Press("Player/Use");
        Host.Wait(1.5f);
    }

    protected static void OpenPcApp(string app)
    {
        // At most four steps right; if the app is still not selected after that, whatever is
        // selected gets opened and the test's later checks fail.
        for (int i = 0; i < 4 && Report.Selected(Pc, "appsList") != app; i++) Step(1f, 0f);
        Use(2f);
    }
}

public class DeskTests : ComputerTest
{
    [Fact]
    public void TheDeskOpensTheScreenItsGridOpensAnAppAndTabLeaves()
    {
        StartNewGame();
        SitDown();
        Assert.True(Pc.IsOpen);
        Assert.Contains("Leaves", Texts());
        // The grid order shown here: one step right from WorkApp gives WikiApp, and one step left
        // from WorkApp gives CatHubApp.
        Assert.Equal("WorkApp", Report.Selected(Pc, "appsList"));
        Step(1f, 0f);
        Assert.Equal("WikiApp", Report.Selected(Pc, "appsList"));
        Step(-1f, 0f);
        Step(-1f, 0f);
        Assert.Equal("CatHubApp", Report.Selected(Pc, "appsList"));
        OpenPcApp("LeafGameApp");
        Assert.Contains(Texts(), t => t.StartsWith("Leaves left"));
        // Exit only leaves the app and keeps the PC open; Close then leaves the PC, after which
        // player movement has to be enabled again.
        Host.Press("SmartPhone/Exit");
        Host.Wait(1f);
        Assert.DoesNotContain(Texts(), t => t.StartsWith("Leaves left"));
        Host.Press("SmartPhone/Close");
        Host.Wait(1f);
        Assert.False(Pc.IsOpen);
        Assert.True(InputManager.Controls.Player.Move.enabled);
    }
}

public class JobSearchTests : ComputerTest
{
    private static WorkSearch_Game Search => Object.FindAnyObjectByType<WorkSearch_Game>();

    /// <summary>Every listing answered: a reply when the player knows one of its skills, else a skip
    /// (or the other way round), until the mail is checked.</summary>
    private static void AnswerListings(bool wisely)
    {
        // Up to 80 answers, going on while the search game exists and still holds a preview job.
        for (int i = 0; i < 80 && Search != null && Serialized.Get(Search, "_currentPreviewJob") is JobData job; i++)
        {
            // A listing counts as known when any of its required skills is known. Right replies
            // and left skips, so when wisely is false the player replies to unknown listings and
            // skips known ones.
            bool known = job.requiredSkills.Exists(SceneVariables.Instance.knownSkills.Contains);
            Step(known == wisely ? 1f : -1f, 0f);
            Host.Wait(0.3f);
        }
    }

    [Fact]
    public void WrongAnswersGetNoResponseAndGoodOnesAnInterviewThatIsPlayed()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        vars.knownSkills.Add(SkillType.Social);
        SitDown();
        // With the interview chance at zero, answering badly can only end in no response; it is
        // raised to 0.9 before the second day's wise answers.
        vars.baseInterviewChance = 0f;
        OpenPcApp("WorkApp");
        Assert.Contains(Texts(), t => t == "Move left: skip / Move right: reply");
        AnswerListings(false);
        Host.Wait(3f);
        Assert.Contains("No response.", Texts());
        Host.Wait(3f);
        Assert.True(vars.DidTodayAction("PC_Resume"));
        Assert.False(Object.FindAnyObjectByType<Interview_Game>());

        vars.baseInterviewChance = 0.9f;
        Host.Press("SmartPhone/Close");
        Host.Wait(1f);
        NextDay();
        SitDown();
        OpenPcApp("WorkApp");
        Assert.NotNull(Search);
        AnswerListings(true);
        Host.Wait(3f);
        Assert.Contains("An interview invitation!", Texts());
        Host.Wait(3f);
        var interview = Object.FindAnyObjectByType<Interview_Game>();
        Assert.NotNull(interview);
        Host.Wait(3f);
        var arrows = (List<int>)Serialized.Get(interview, "_generatedSequence");
        Assert.Equal(8, arrows.Count);
        Host.Wait(4f);
        // A deliberately wrong first press (down when the first arrow is up, otherwise up) costs
        // one attempt, leaving 2.
        Step(0f, arrows[0] == 0 ? -1f : 1f);
        Assert.Equal(2, (int)Serialized.Get(interview, "_attemptsLeft"));
        // Arrow codes index these moves: 0 up, 1 down, 2 left, 3 right.
        var moves = new[] { new Vector2(0, 1), new Vector2(0, -1), new Vector2(-1, 0), new Vector2(1, 0) };
        foreach (int arrow in arrows) Step(moves[arrow].x, moves[arrow].y);
        Host.Wait(3f);
        Assert.Equal(1, vars.inverviewLevel);
        Assert.True(vars.DidTodayAction("PC_Review"));
    }
}

public class WikiTests : ComputerTest
{
    [Fact]
    public void TappingLearnsASkillAllKnownReadsForPleasureAndStoppingFallsAsleep()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        SitDown();
        OpenPcApp("WikiApp");
        Assert.Contains("Learning a skill", Texts());
        // Use is tapped up to 120 times until a skill is learned; Assert.Single then checks that
        // exactly one was learned.
        for (int i = 0; i < 120 && vars.knownSkills.Count == 0; i++) Use(0.3f);
        Assert.Single(vars.knownSkills);
        Host.Press("SmartPhone/Exit");
        Host.Wait(1.5f);
        Assert.True(vars.DidTodayAction("PC_Wiki"));

        vars.knownSkills.Clear();
        vars.knownSkills.AddRange((SkillType[])System.Enum.GetValues(typeof(SkillType)));
        OpenPcApp("WikiApp");
        Assert.Contains("Reading for pleasure", Texts());
        Host.Wait(6f);
        Assert.True(vars.DidTodayAction("PC_WikiRelax"));

        // After one skill is removed, PassHours(19) makes it late before the wiki is opened again.
        vars.knownSkills.RemoveAt(0);
        Host.Wait(1f);
        PassHours(19);
        OpenPcApp("WikiApp");
        Host.Wait(25f);
        Assert.True(GameManager.Instance.IsDayTransitionActive);
    }
}

public class LeafGameJobTests : ComputerTest
{
    [Fact]
    public void HarvestingClearsTheFieldGivesALevelAndTheNextFieldIsKept()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        SitDown();
        OpenPcApp("LeafGameApp");
        Assert.Contains("Leaves left: 12", Texts());
        Assert.Contains("Level 1", Texts());
        // Twelve uses clear the first field of 12 leaves, which moves the game to level 2 and to
        // field 2 with 13 leaves.
        for (int i = 0; i < 12; i++) Use(0.15f);
        Host.Wait(2f);
        Assert.Equal(2, vars.leafGameLevel);
        Assert.Equal(2, vars.leafGameField);
        Assert.Contains("Leaves left: 13", Texts());
        // One more leaf is taken (13 to 12), and the remaining count of 12 must still hold after
        // exiting and reopening.
        Use(0.15f);
        Host.Press("SmartPhone/Exit");
        Host.Wait(1f);
        Assert.Equal(12, vars.leafGameRemaining);
        OpenPcApp("LeafGameApp");
        Assert.Contains("Leaves left: 12", Texts());
        Assert.True(vars.DidTodayAction("PC_Game"));
    }

    [Fact]
    public void OvertiredTheStayAwakeGameInterruptsTheLeafGame()
    {
        StartNewGame();
        // Eighteen hours are passed before playing, so that the stay-awake game interrupts the
        // leaf game.
        PassHours(18);
        SitDown();
        OpenPcApp("LeafGameApp");
        StayUpUntilTheEyesClose();
        Assert.False(InputManager.Controls.SmartPhone.enabled);
    }
}

public class CatHubTests : ComputerTest
{
    [Fact]
    public void WatchingFadesOutAndThePlayerWakesElsewhereWithTrashLeft()
    {
        StartNewGame();
        SitDown();
        // The clock reading is taken before watching, to check that it advances by exactly 30.
        int before = Clock;
        OpenPcApp("CatHubApp");
        Host.Wait(4f);
        Assert.False(Pc.IsOpen);
        var spots = new[] { GameObject.Find("WakeSpot0"), GameObject.Find("WakeSpot1") };
        // The player has to end within 0.1 of either wake spot.
        Assert.Contains(spots, s => (s.transform.position - Player.position).magnitude < 0.1f);
        Assert.Equal(1, Mess("SnackWrapper"));
        Assert.Equal(before + 30, Clock);
        Assert.True(SceneVariables.Instance.DidTodayAction("PC_CatHub"));
    }
}

public class MealAtComputerTests : ComputerTest
{
    [Fact]
    public void FoodPutOnTheDeskIsEatenThereWithAVideo()
    {
        StartNewGame();
        WalkTo(new Vector2(0.84f, 0.55f), "Sandwich");
        Host.Press("Player/Use");
        Host.Wait(1f);
        // Two presses of use at the sandwich have to leave something held before the walk to the
        // desk.
        Host.Press("Player/Use");
        Host.Wait(1f);
        Assert.NotNull(Held);
        Host.Hold("Player/Move", new Vector2(0f, -1f), 0.3f);
        ToDeskSide();
        WalkTo(new Vector2(0.3f, 1f), "MealPoint");
        Host.Press("Player/Use");
        Host.Wait(1f);
        Assert.Contains("Watching a video while eating", Texts());
        Host.Wait(6f);
        // The sandwich is gone, and both the computer meal and the sandwich meal are recorded for
        // the day.
        Assert.Null(GameObject.Find("Sandwich"));
        Assert.True(SceneVariables.Instance.DidTodayAction("PC_Eat"));
        Assert.True(SceneVariables.Instance.DidTodayAction("EatSandwich"));
    }
}
