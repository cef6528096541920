/*
 * Drives the flat's end of day through simulated input: hours passing, lying down, the sleep
 * meter, the daily report, the calendar, fatigue, restored mornings and dirt. DayTest holds the
 * shared steps, each built from Host key, hold, press and wait calls whose fixed waits let
 * animations and wheels settle before the asserts run. The tests chain these steps in game order;
 * SleepThroughTheNight, for example, first carries the clock to 23:00, then lies down, fills the
 * meter and clicks through the report. DayRulesTests checks the sleep chance, report bands, habits
 * and vacation plans mostly by calling their methods directly.
 */
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The day's end in the flat: sleep, the report, the new day, plans, fatigue, mornings and dirt.</summary>
public abstract class DayTest : GameTest
{
    /// <summary>
    /// Seeds Unity's random generator for every test, so the sleep rolls and wheel spins repeat
    /// from run to run.
    /// </summary>
    protected DayTest() => Random.InitState(7);

    /// <summary>
    /// Minutes since midnight, the form every clock assert compares; 14:30 gives 14 * 60 + 30 =
    /// 870.
    /// </summary>
    protected static int Clock => TimeManager.Instance.currentHour * 60 + TimeManager.Instance.currentMinute;

    /// <summary>Hours pass with the debug key (an hour of wall painting a press), and the wheels settle.</summary>
    protected static void PassHours(int hours)
    {
        // Each press moves the clock by one hour, so the count of presses is the count of hours.
        for (int i = 0; i < hours; i++) Host.Key("space");
        Host.Wait(7f);
    }

    /// <summary>Hours pass until the stay-awake game asks for taps.</summary>
    protected static void StayUpUntilTheEyesClose()
    {
        // The stay-awake game shows a text starting with "Tap " once it starts.
        bool Tapping() => Texts().Any(t => t.StartsWith("Tap "));
        // At most 40 hours, each followed by up to 32 quarter-second waits (8 seconds), so the
        // loop stops as soon as the tap prompt appears and cannot run forever.
        for (int i = 0; i < 40 && !Tapping(); i++)
        {
            Host.Key("space");
            for (int step = 0; step < 32 && !Tapping(); step++) Host.Wait(0.25f);
        }
        Assert.True(Tapping());
    }

    /// <summary>From where the player stands to the bed, and into it.</summary>
    protected static void LieDown()
    {
        // The offset to a fixed spot in front of the bed, measured from wherever the player
        // stands.
        var way = new Vector3(-3f, 0f, -2.2f) - Player.position;
        // Walking is skipped when the player is within 0.5 units or the bed is already in focus;
        // otherwise the hold lasts distance / 2.2 seconds, so 4.4 units means a 2-second hold.
        if (way.magnitude > 0.5f && Interact.objToInteract?.interactableObj.name != "SleepPoint") Host.Hold("Player/Move", new Vector2(way.x, way.z).normalized, way.magnitude / 2.2f);
        // Fails here, not at the Use press, when the walk did not bring the bed into focus.
        Assert.Equal("SleepPoint", Interact.objToInteract.interactableObj.name);
        Host.Press("Player/Use");
        Host.Wait(1f);
    }

    protected static void FillSleepMeter()
    {
        // Ten taps of the minigame button, then 2.5 seconds for the meter to resolve into sleep or
        // a miss.
        for (int i = 0; i < 10; i++) Host.Press("MiniGames/Use1");
        Host.Wait(2.5f);
    }

    /// <summary>A full day at 23:00 (a certain sleep), the report skipped and closed, the wake-up.</summary>
    protected static void SleepThroughTheNight()
    {
        // Rounds the remaining time up to whole hours so the clock lands at or just past 23:00;
        // from 08:20 (500) it is (880 + 59) / 60 = 15 hours, ending at 23:20. A clock already past
        // 23:00 passes no hours.
        PassHours(23 * 60 - Clock > 0 ? (23 * 60 - Clock + 59) / 60 : 0);
        LieDown();
        FillSleepMeter();
        Host.Wait(2f);
        // The first press skips the report's reveal, and the one after the short wait closes it.
        Host.Press("MiniGames/Use1");
        Host.Wait(1f);
        Host.Press("MiniGames/Use1");
        // Covers the calendar and the wake-up before the next step takes control.
        Host.Wait(12f);
    }

    /// <summary>From the wake-up place: the broom picked up, then a sweep by the dirt sockets.</summary>
    protected static void SweepTheFloor()
    {
        // From the wake-up spot, a short walk up and slightly right brings the broom into reach.
        Host.Hold("Player/Move", new Vector2(0.2f, 1f), 1.5f);
        Host.Press("Player/Use");
        Host.Wait(1f);
        // The broom must now be in the player's hierarchy; the second Use below is the sweep.
        Assert.NotNull(Player.GetComponentInChildren<Broom>());
        Host.Press("Player/Use");
        Host.Wait(2f);
    }

    /// <summary>Walks in short steps until that interactable is in focus.</summary>
    protected static void WalkTo(Vector2 direction, string name)
    {
        // Steps of 0.1 seconds, at most 60 of them (6 seconds), stopping once the named object is
        // in focus.
        for (int i = 0; i < 60 && Interact.objToInteract?.interactableObj.name != name; i++)
            Host.Hold("Player/Move", direction, 0.1f);
        Assert.Equal(name, Interact.objToInteract?.interactableObj.name);
    }

    /// <summary>
    /// Counts objects tagged "Trash" by name prefix, so spawned copies such as a name with
    /// "(Clone)" appended are counted too.
    /// </summary>
    protected static int Mess(string name) => GameObject.FindGameObjectsWithTag("Trash").Count(t => t.name.StartsWith(name));
}

public class SleepTests : DayTest
{
    /// <summary>
    /// A miss keeps the player in the flat and costs half an hour; a later try can still succeed.
    /// </summary>
    [Fact]
    public void AMissCostsTimeAndLetsThePlayerTryAgainUntilSleepEndsTheDay()
    {
        StartNewGame();
        PassHours(6);
        LieDown();
        Assert.Contains("Usual bedtime: 23:00", Texts());
        // Only the leading "1" of the shown chance is checked.
        Assert.Contains(Texts(), t => t.StartsWith("Sleep chance: 1"));
        int before = Clock;
        // Nine taps before the seed is set; the ten in FillSleepMeter follow it, so the roll made
        // when the meter completes comes from seed 5.
        for (int i = 0; i < 9; i++) Host.Press("MiniGames/Use1");
        Random.InitState(5);
        FillSleepMeter();
        // With that seed the roll misses: the clock moves on by exactly 30 minutes and no day
        // transition starts.
        Assert.Equal(before + 30, Clock);
        Assert.False(GameManager.Instance.IsDayTransitionActive);

        // Nine more hours raise the sleep chance enough for the next full meter to start the day
        // transition.
        PassHours(9);
        FillSleepMeter();
        Assert.True(GameManager.Instance.IsDayTransitionActive);
    }
}

public class NewDayTests : DayTest
{
    /// <summary>
    /// The report first shows the month and cleanliness, and the job odds and verdict appear only
    /// after the first press.
    /// </summary>
    [Fact]
    public void TheReportScoresTheDaySkipsThenClosesIntoTheCalendarAndAWakeUpThatIsSaved()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        int month = TimeManager.Instance.currentMonth;
        PassHours(15);
        LieDown();
        FillSleepMeter();
        Host.Wait(2f);
        Assert.Contains("Month 1", Texts());
        Assert.Contains("Cleanliness", Texts());
        Assert.DoesNotContain(Texts(), t => t.StartsWith("Job odds"));

        Host.Press("MiniGames/Use1");
        Host.Wait(0.5f);
        var report = Object.FindAnyObjectByType<DailyReport>();
        Assert.Contains(Texts(), t => t.StartsWith("Job odds"));
        Assert.Contains(new[] { "Good day", "Ordinary day", "Bad day" }, v => Texts().Contains(v));
        // The happy-limit change must be the report's total score banded by EvaluateDay.
        Assert.Equal(DailyReport.EvaluateDay(report.TotalScore), report.HappyLimitChange);
        // The expected new limit clamps to 0..cap; a limit of 5 with a change of -1 gives 4, and a
        // limit of 0 with -1 stays 0.
        int limit = Mathf.Clamp(vars.maxHappyPoints + report.HappyLimitChange, 0, vars.happyPointsCap);

        Host.Press("MiniGames/Use1");
        Host.Wait(1.5f);
        // The calendar shows the new month's name; only months 2 and 3 are expected to be reached
        // from a fresh game.
        Assert.Contains(Texts(), t => t == (month + 1 == 2 ? "February" : "March"));
        // After the calendar's wait, the new month, the clamped limit and reset happy points are
        // checked, and a second morning now exists to rewind to.
        Host.Wait(10f);
        Assert.Equal(month + 1, TimeManager.Instance.currentMonth);
        Assert.Equal(limit, vars.maxHappyPoints);
        Assert.Equal(0, vars.happyPoints);
        Assert.False(GameManager.Instance.IsDayTransitionActive);
        Assert.True(MorningSave.CanRewind);
        Assert.Equal(SleepWakeReason.Natural, GameManager.Instance.LastWakeReason);
    }

    [Fact]
    public void TheAlarmCutsTheNightShortAndASleeplessNightLeavesDeprivation()
    {
        StartNewGame();
        // The alarm is set for hour 5, and the asserts below expect the wake at 300 minutes.
        GameManager.Instance.SetAlarm(5);
        PassHours(15);
        SleepThroughTheNight();
        Assert.Equal(SleepWakeReason.Alarm, GameManager.Instance.LastWakeReason);
        Assert.Equal(5 * 60, Clock);
        // The alarm switches itself off after it has rung once.
        Assert.False(SceneVariables.Instance.alarmEnabled);
        // Cutting the night short leaves the "Sleep deprived" effect and records the SleepDeprived
        // action for the day.
        Assert.Contains(GameManager.Instance.StatusEffects.State.Active, e => e.Definition.title == "Sleep deprived");
        Assert.True(SceneVariables.Instance.DidTodayAction("SleepDeprived"));
    }
}

public class DailyPlansJobTests : DayTest
{
    [Fact]
    public void TheFirstMorningsTasksTickAsTheyAreDoneAndPayTheRewardOnce()
    {
        StartNewGame();
        Host.Wait(3f);
        Assert.Contains("Eat something", Texts());
        Assert.Contains("Sweep the floor", Texts());
        var plans = Object.FindAnyObjectByType<DailyPlansManager>();

        // The walk, the pick-up and the step left leave the player holding food with nothing in
        // focus, so the second Use eats it.
        WalkToTable();
        Host.Press("Player/Use");
        Host.Wait(1f);
        Host.Hold("Player/Move", new Vector2(-1f, 0f), 0.5f);
        Host.Press("Player/Use");
        Host.Wait(8f);
        // Only the first task, eating, is done; the plan as a whole is not.
        Assert.True(plans.Tasks[0].Completed);
        Assert.False(plans.Completed);

        // Eating leaves one apple core behind.
        Assert.Equal(1, Mess("AppleCore"));
        // The two fixed walks and presses follow the flat's layout from where the eating ended;
        // after them no apple core is left and the plan counts as complete.
        Host.Hold("Player/Move", new Vector2(-0.83f, 0.56f), 1.2f);
        Host.Press("Player/Use");
        Host.Wait(1f);
        Host.Hold("Player/Move", new Vector2(0.88f, -0.47f), 1.1f);
        Host.Press("Player/Use");
        Host.Wait(3f);
        Assert.Equal(0, Mess("AppleCore"));
        Assert.True(plans.Completed);
        // Completing the plan records DailyPlansCompleted as today's action.
        Assert.True(SceneVariables.Instance.DidTodayAction("DailyPlansCompleted"));
        Assert.Contains("All done!", Texts());
    }
}

public class FatigueTests : DayTest
{
    [Fact]
    public void PastEighteenHoursEnergyDrainsTappingWinsEnergyAndGivingUpEndsTheDay()
    {
        StartNewGame();
        var fatigue = Object.FindAnyObjectByType<FatigueManager>();
        var bar = GameObject.Find("EnergyBar").GetComponent<CanvasGroup>();
        // Seventeen hours from the start leave the player not yet overtired, and the eighteenth
        // crosses the line.
        PassHours(17);
        Assert.False(fatigue.IsOvertired);
        PassHours(1);
        Assert.True(fatigue.IsOvertired);
        // The energy bar becomes visible once overtired.
        Assert.True(bar.alpha > 0.9f);

        StayUpUntilTheEyesClose();
        // Eighty taps at 0.1-second spacing (8 seconds) build at least 30 minutes of energy and
        // keep the day going.
        for (int i = 0; i < 80; i++) { Host.Press("MiniGames/Use1"); Host.Wait(0.1f); }
        Assert.True(fatigue.EnergyMinutes >= 30f);
        Assert.False(GameManager.Instance.IsDayTransitionActive);

        // The second time, no taps are made, so after 8 seconds giving up ends the day.
        StayUpUntilTheEyesClose();
        Host.Wait(8f);
        Assert.True(GameManager.Instance.IsDayTransitionActive);
    }
}

public class MorningRestoreTests : DayTest
{
    [Fact]
    public void ALaterMorningComesBackWithItsDirtAndADamagedFileFallsBackToItsBackup()
    {
        StartNewGame();
        SleepThroughTheNight();
        // The morning's clock and month are kept to compare with after the restart.
        int morning = Clock, month = TimeManager.Instance.currentMonth;
        // Dirt and Dust are counted together as the floor's dirt.
        int dirt = Mess("Dirt") + Mess("Dust");
        Assert.True(dirt > 0);
        SweepTheFloor();
        Assert.Equal(0, Mess("Dirt") + Mess("Dust"));

        // The restart goes through the pause menu and its confirm dialog.
        Host.Key("escape");
        Host.Wait(0.5f);
        Host.Click("RestartDay");
        Host.Wait(0.5f);
        Host.Click("Confirm");
        Host.Wait(1f);
        Assert.Equal(morning, Clock);
        Assert.Equal(month, TimeManager.Instance.currentMonth);
        // The restart brings back the morning's dirt exactly and takes the broom out of the hand.
        Assert.Equal(dirt, Mess("Dirt") + Mess("Dust"));
        Assert.Null(Player.GetComponentInChildren<Broom>());

        string file = Path.Combine(DataFolder, "Saves", "mornings.json");
        // Corrupts the main save file before it is read again.
        File.WriteAllText(file, "{ damaged");
        // Reload makes the damaged file be read now rather than from earlier state.
        MorningSave.Reload();
        Host.Load(Scenes.MainMenu);
        Host.Click("Continue");
        Host.Wait(1f);
        // Continue lands on the previous month, so the backup held the earlier morning, and the
        // fallback leaves no LastError.
        Assert.Equal(month - 1, TimeManager.Instance.currentMonth);
        Assert.Null(MorningSave.LastError);
    }
}

public class CleanlinessTests : DayTest
{
    [Fact]
    public void LeftFoodRotsDirtAppearsTheRoomGetsDirtyAndSweepingCleansIt()
    {
        StartNewGame();
        SleepThroughTheNight();
        var effects = GameManager.Instance.StatusEffects.State;
        var cleanliness = Object.FindAnyObjectByType<CleanlinessManager>();
        // After one night the two foods left on the table have rotted.
        Assert.Equal(2, Mess("RottenFood"));
        // The night spawns between one and three dirt piles.
        Assert.InRange(Mess("Dirt") + Mess("Dust"), 1, 3);
        Assert.Contains(effects.Active, e => e.Definition.title == "Dirty room");

        SweepTheFloor();
        // Sweeping lowers DirtScore to 40, and the "Dirty room" effect goes.
        Assert.Equal(40, cleanliness.DirtScore);
        Assert.DoesNotContain(effects.Active, e => e.Definition.title == "Dirty room");
        Assert.True(SceneVariables.Instance.DidTodayAction("BroomCleaning"));

        // Rotten food still lies about, so the check before the report does not record CleanRoom.
        cleanliness.CheckBeforeReport();
        Assert.False(SceneVariables.Instance.DidTodayAction("CleanRoom"));
        // This walk and Use remove the rotten food; the same check then records CleanRoom.
        Host.Hold("Player/Move", new Vector2(1f, -0.3f), 1.8f);
        Host.Press("Player/Use");
        Host.Wait(2f);
        Assert.Equal(0, Mess("RottenFood"));
        cleanliness.CheckBeforeReport();
        Assert.True(SceneVariables.Instance.DidTodayAction("CleanRoom"));

        // The broom is thrown down before the night, and the assert after it shows that the night
        // puts it back at BroomHome.
        Host.Press("Player/Drop");
        Host.Wait(1f);
        SleepThroughTheNight();
        Assert.Equal(GameObject.Find("BroomHome").transform.position, Object.FindAnyObjectByType<Broom>().transform.position);

        // The player walks over the low dirt (under the controller's step) instead of stopping at it.
        var dirt = GameObject.FindGameObjectsWithTag("Trash").First(t => t.name.StartsWith("Dirt") || t.name.StartsWith("Dust")).transform.position;
        // Steps of 0.05 seconds, at most 60, line the player up with the dirt's x to within 0.1
        // units.
        for (int i = 0; i < 60 && Mathf.Abs(Player.position.x - dirt.x) > 0.1f; i++)
            Host.Hold("Player/Move", new Vector2(Mathf.Sign(dirt.x - Player.position.x), 0f), 0.05f);
        // Three seconds forward; the player must end at least 0.5 units past the dirt's z.
        Host.Hold("Player/Move", new Vector2(0f, 1f), 3f);
        Assert.True(Player.position.z > dirt.z + 0.5f, "stopped at " + Player.position);
    }
}

public class DayRulesTests : GameTest
{
    [Fact]
    public void SleepChanceFollowsItsMultiplierAndTheReportBandsTheScore()
    {
        var state = new StatusEffectState();
        // Without effects the base chance passes through unchanged: 0.5 stays 0.5.
        Assert.Equal(0.5f, SleepChancePlan.Calculate(0.5f, state), 3);
        state.Apply(FlatData.Load().SleepDeprivation);
        // With sleep deprivation 0.5 becomes 0.75, a factor of 1.5; 0.9 would give 1.35, so the
        // asserted 1 shows the result is capped at 1.
        Assert.Equal(0.75f, SleepChancePlan.Calculate(0.5f, state), 3);
        Assert.Equal(1f, SleepChancePlan.Calculate(0.9f, state), 3);

        // Scores of -1 and below give -1, scores from -1 to 1 (both excluded) give 0, and 1 and
        // above give 1.
        Assert.Equal(-1, DailyReport.EvaluateDay(-1f));
        Assert.Equal(0, DailyReport.EvaluateDay(-0.99f));
        Assert.Equal(0, DailyReport.EvaluateDay(0.99f));
        Assert.Equal(1, DailyReport.EvaluateDay(1f));
        // The vacation bonus goes 6, 3, 0 over days 1 to 3 with these arguments.
        Assert.Equal(6f, DailyReport.VacationBonusForDay(1, 6f, 3f));
        Assert.Equal(3f, DailyReport.VacationBonusForDay(2, 6f, 3f));
        Assert.Equal(0f, DailyReport.VacationBonusForDay(3, 6f, 3f));
    }

    [Fact]
    public void HabitsFormAfterThreeDaysBreakAfterThreeMissesAndABrokenStreakStartsAgain()
    {
        StartNewGame();
        var habits = Object.FindAnyObjectByType<HabitManager>();
        bool Ate(string id) => id == "EatSimpleFood";
        bool Nothing(string id) => false;
        // Two days of eating, then a missed day that resets the streak, then three more eating
        // days: the habit forms only on the third day in a row.
        habits.FinishDay(Ate);
        habits.FinishDay(Ate);
        habits.FinishDay(Nothing);
        habits.FinishDay(Ate);
        habits.FinishDay(Ate);
        Assert.Empty(habits.GetActiveTasks());
        habits.FinishDay(Ate);
        Assert.Equal(new[] { "Have breakfast" }, habits.GetActiveTasks().Select(t => t.title));
        // Two missed days keep the habit; the third miss breaks it.
        habits.FinishDay(Nothing);
        habits.FinishDay(Nothing);
        Assert.Single(habits.GetActiveTasks());
        habits.FinishDay(Nothing);
        Assert.Empty(habits.GetActiveTasks());
    }

    [Fact]
    public void VacationMorningsIntroduceTheirTasksFirstThenRotateWithoutYesterdaysOrRefused()
    {
        var plans = FlatData.Load().Vacation;
        var tried = new System.Collections.Generic.HashSet<string>();
        var used = new System.Collections.Generic.HashSet<string>();
        // Day 1 introduces eating and sweeping before anything else.
        Assert.Equal(new[] { "Eat something", "Sweep the floor" }, plans.Choose(1, tried, used, null).Select(t => t.title));
        // Marks both first-day actions as tried, so day 2 brings the next new task, wall painting.
        tried.UnionWith(new[] { "EatSimpleFood", "BroomCleaning" });
        Assert.Equal(new[] { "Paint a wall" }, plans.Choose(2, tried, used, null).Select(t => t.title));
        tried.Add("WallPainting");
        // BroomCleaning is marked as used yesterday, so day 3 must leave it out.
        used.Add("BroomCleaning");
        // The filter rejects any task whose first action is Workout; day 3 still yields three
        // tasks.
        var day = plans.Choose(3, tried, used, task => task.actionIds[0] != "Workout");
        Assert.Equal(3, day.Count);
        Assert.Contains(day[0].title, new[] { "Look for a job", "Play the guitar" });
        Assert.DoesNotContain(day, t => t.actionIds.Contains("BroomCleaning"));
    }
}
