/*
 * Checks time and happiness, status effects, the pause menu, tutorial hints, HUD fading,
 * depression visuals and morning saves, mostly by driving the flat through simulated input.
 * TimeAndHappinessTests shares EatApple, which picks the apple up, walks away so nothing is in
 * focus and then eats it from the hand. Some tests call game methods directly, such as SpendTime,
 * StartNewDayAt and CaptureMorning, to reach a state without playing to it. Private members are
 * read through Serialized.Get or reached by reflection.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

public class TimeAndHappinessTests : GameTest
{
    /// <summary>Walks to the apple and eats it from the hand.</summary>
    private static void EatApple()
    {
        WalkToTable();
        Host.Press("Player/Use");
        Host.Wait(0.6f);
        Assert.Equal("Apple", Held.name);
        // Stepping away from the table leaves nothing in focus, so Use eats the held apple.
        Host.Hold("Player/Move", new Vector2(-1f, -1f), 1.5f);
        Host.Press("Player/Use");
        Host.Wait(1.2f);
    }

    [Fact]
    public void EatingCostsTheTableMinutesWithAPopupAndTheWheelAddsPoints()
    {
        StartNewGame();
        int before = TimeManager.Instance.currentHour * 60 + TimeManager.Instance.currentMinute;
        // The seed is fixed right before eating so the random parts of it repeat between runs.
        Random.InitState(3);
        EatApple();
        // Eating at the table costs exactly 15 minutes, and a "+15 min" popup is shown.
        Assert.Equal(before + 15, TimeManager.Instance.currentHour * 60 + TimeManager.Instance.currentMinute);
        Assert.Contains("+15 min", Texts());
        // A sure wheel lands a point once it has spun.
        GameManager.Instance.TryGetHappy(1f, 1, true);
        // Seven seconds let the wheel finish spinning before the points are read.
        Host.Wait(7f);
        Assert.True(SceneVariables.Instance.happyPoints >= 1);
    }

    [Fact]
    public void ChanceDecaysWithUseAndRecoversOneUseADay()
    {
        StartNewGame();
        var manager = GameManager.Instance;
        var logs = new System.Collections.Generic.List<string>();
        // Gathers every log line, so the "used by" counts printed by each use can be checked.
        Debug.Logged += (type, text) => logs.Add(text);
        manager.TryGetHappyById("EatSandwich");
        manager.TryGetHappyById("EatSandwich");
        // The first use logs 0 earlier uses and the second logs 1.
        Assert.Equal(new[] { "EatSandwich used by 0", "EatSandwich used by 1" }, logs.Where(l => l.StartsWith("EatSandwich")));
        // Calls the private recovery step directly through reflection.
        typeof(GameManager).GetMethod("RecoverActionEnjoyment", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(manager, null);
        manager.TryGetHappyById("EatSandwich");
        // After recovery the count went from 2 back to 1, so one use was restored.
        Assert.Equal("EatSandwich used by 1", logs.Last(l => l.StartsWith("EatSandwich")));
        Assert.Contains("EatSandwich", SceneVariables.Instance.TodayActions);
    }
}

public class StatusEffectTests : GameTest
{
    [Fact]
    public void TheAppleRushShowsOnTheBarExpiresAndChainsIntoTheCrash()
    {
        StartNewGame();
        WalkToTable();
        Host.Press("Player/Use");
        Host.Wait(0.6f);
        Host.Hold("Player/Move", new Vector2(-1f, -1f), 1.5f);
        Host.Press("Player/Use");
        Host.Wait(1.2f);
        var state = GameManager.Instance.StatusEffects.State;
        // Eating the apple leaves "Sugar rush" as the only active effect, with a speed multiplier
        // of 1.5.
        Assert.Equal(new[] { "Sugar rush" }, state.Active.Select(a => a.Definition.title));
        Assert.Equal(1.5f, GameManager.Instance.MovementSpeedMultiplier, 3);
        // Half a second lets the bar build its single icon.
        Host.Wait(0.5f);
        Assert.Single(Object.FindObjectsByType<StatusEffectIconUI>());
        // Thirty game minutes end the rush and chain it into the crash at 0.5 speed.
        TimeManager.Instance.SpendTime(30);
        Assert.Equal(new[] { "Sugar crash" }, state.Active.Select(a => a.Definition.title));
        Assert.Equal(0.5f, GameManager.Instance.MovementSpeedMultiplier, 3);
    }

    [Fact]
    public void AHeldEffectOutlivesItsTimerAndGoesWithTheLastSource()
    {
        var state = new StatusEffectState();
        var smell = ScriptableObject.CreateInstance<StatusEffectDefinition>();
        smell.lifetime = StatusEffectLifetime.GameMinutes;
        smell.durationMinutes = 10;
        var after = ScriptableObject.CreateInstance<StatusEffectDefinition>();
        smell.afterExpiryEffect = after;
        var source = new object();
        // A 10-minute timed effect that is also held by a source.
        state.ApplyTimed(smell, 10);
        state.Hold(smell, source);
        // Twenty minutes run past the timer, yet the hold keeps the effect and its after-effect
        // does not start.
        state.AdvanceMinutes(20);
        Assert.True(state.Contains(smell));
        Assert.False(state.Contains(after));
        // Releasing the last source removes the effect without starting the after-effect.
        state.Release(smell, source);
        Assert.False(state.Contains(smell));
        Assert.False(state.Contains(after));

        state.ApplyTimed(smell, 10);
        // Unheld, the after-effect starts once exactly the timer's 10 minutes have passed.
        state.AdvanceMinutes(10);
        Assert.True(state.Contains(after));
    }
}

public class PauseTests : GameTest
{
    [Fact]
    public void PauseStopsTimeKeepsTheVolumeAndEachExitAsksFirst()
    {
        StartNewGame();
        Host.Key("escape");
        Host.Wait(0.5f);
        Assert.True(PauseController.Instance.IsPaused);
        // Pausing sets Unity's time scale to 0, and resuming sets it back to 1.
        Assert.Equal(0f, Time.timeScale);
        Assert.True(ButtonNamed("Resume").IsInteractable());

        Host.Click("Settings");
        Assert.True(Host.Slide("MasterVolume", 0.3f));
        Host.Click("Back");
        Host.Wait(0.5f);
        // The slider value is stored in PlayerPrefs and applied to the audio listener's volume.
        Assert.Equal(0.3f, PlayerPrefs.GetFloat("MasterVolume"), 3);
        Assert.Equal(0.3f, AudioListener.volume, 3);

        Host.Click("Quit");
        Host.Wait(0.5f);
        Assert.Contains("Quit the game?", Texts());
        // Cancel on the quit dialog leaves no quit request.
        Host.Click("Cancel");
        Host.Wait(0.5f);
        Assert.False(Application.QuitRequested);
        Host.Click("Resume");
        Host.Wait(0.5f);
        Assert.False(PauseController.Instance.IsPaused);
        Assert.Equal(1f, Time.timeScale);

        Host.Key("escape");
        Host.Wait(0.5f);
        Host.Click("MainMenu");
        Host.Wait(0.5f);
        // Leaving for the main menu also asks for confirmation first.
        Host.Click("Confirm");
        Host.Wait(0.5f);
        Assert.Equal(Scenes.MainMenu, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void RestartGoesBackToTheSavedMorning()
    {
        StartNewGame();
        int morning = TimeManager.Instance.currentHour * 60 + TimeManager.Instance.currentMinute;
        // Ninety minutes are spent directly so the restart has something to undo.
        TimeManager.Instance.SpendTime(90);
        Host.Key("escape");
        Host.Wait(0.5f);
        Host.Click("RestartDay");
        Host.Wait(0.5f);
        Assert.Contains("Restart the day?", Texts());
        Host.Click("Confirm");
        // Three seconds let the saved morning finish loading.
        Host.Wait(3f);
        Assert.Equal(morning, TimeManager.Instance.currentHour * 60 + TimeManager.Instance.currentMinute);
        Assert.False(MorningSave.IsLoading);
        Assert.Contains("Eat something", Texts());
        Assert.Contains("Sweep the floor", Texts());
        Vector3 at = Player.transform.position;
        // A one-second walk must move the player, so control is back after the restart.
        Host.Hold("Player/Move", new Vector2(0f, 1f), 1f);
        Assert.NotEqual(at, Player.transform.position);
    }
}

public class TutorialAndHudTests : GameTest
{
    [Fact]
    public void HintsGoWithTheirSignalsAndTheBedShowsAThought()
    {
        StartNewGame();
        Assert.Contains(Texts(), t => t.Contains("to move"));
        // A four-second walk reaches the bed; the move hint is gone once the player has moved.
        Host.Hold("Player/Move", new Vector2(-1f, -0.75f), 4f);
        Assert.DoesNotContain(Texts(), t => t.Contains("to move"));
        Assert.Equal("SleepPoint", Interact.objToInteract.interactableObj.name);
        Host.Press("Player/Use");
        Host.Wait(0.6f);
        // Using the bed this early shows the thought and clears the interact hint.
        Assert.Contains("I'm not sleepy yet", Texts());
        Assert.DoesNotContain(Texts(), t => t.Contains("to interact"));
    }

    [Fact]
    public void TheHudFadesWhenIdleAndTheDepressionLookFollowsTheLimit()
    {
        StartNewGame();
        var hud = GameObject.Find("InGameUI").GetComponent<CanvasGroup>();
        // Twenty idle seconds fade the HUD below half opacity, and one press brings it back above
        // 0.9.
        Host.Wait(20f);
        Assert.True(hud.alpha < 0.5f);
        Host.Press("Player/Use");
        Host.Wait(0.5f);
        Assert.True(hud.alpha > 0.9f);

        // The volume is a private field, read through Serialized.Get.
        var volume = (UnityEngine.Rendering.Volume)StandIn.Serialized.Get(Object.FindAnyObjectByType<DepressionVisuals>(), "depressionVolume");
        float high = volume.weight;
        var vars = SceneVariables.Instance;
        vars.maxHappyPoints = 1;
        // A limit of 1 must make the depression volume weigh more than before; the two seconds let
        // it blend.
        Object.FindAnyObjectByType<DepressionVisuals>().ApplyState(vars.maxHappyPoints, vars.happyPointsCap);
        Host.Wait(2f);
        Assert.True(volume.weight > high);
    }
}

public class MorningSaveTests : GameTest
{
    [Fact]
    public void MorningsRunOnARewindDropsTheLaterOnesAndEndingsUnlockOnce()
    {
        StartNewGame();
        int firstMonth = TimeManager.Instance.currentMonth;
        // A fresh game has only one morning, so there is nothing earlier to rewind to.
        Assert.False(MorningSave.CanRewind);
        // Starts a new day at minute 480 (08:00) and captures its morning, giving an earlier
        // morning to go back to.
        TimeManager.Instance.StartNewDayAt(480);
        MorningSave.CaptureMorning();
        MorningSave.CaptureMorning();
        Assert.True(MorningSave.CanRewind);

        Assert.True(PauseController.Instance.RestartSavedDay(true));
        Host.Wait(0.5f);
        Assert.Equal(firstMonth, TimeManager.Instance.currentMonth);
        // Rewinding drops the later mornings, so no further rewind is possible, while a save still
        // exists.
        Assert.False(MorningSave.CanRewind);
        Assert.True(MorningSave.HasSave);

        Assert.True(MorningSave.UnlockEnding("casino"));
        // A repeated or null ending is not unlocked again, and Reload shows that only one entry
        // was kept.
        Assert.False(MorningSave.UnlockEnding("casino"));
        Assert.False(MorningSave.UnlockEnding(null));
        MorningSave.Reload();
        Assert.Equal(new[] { "casino" }, MorningSave.UnlockedEndings);
        Assert.True(MorningSave.CanSyncSteamAchievements(Steamworks.SteamUser.LocalUserId));
        // Syncing is allowed for the local user's id and refused for any other id, 8 here.
        Assert.False(MorningSave.CanSyncSteamAchievements(8));
    }
}
