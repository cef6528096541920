/*
 * Plays out the events at the door and around the flat with the HouseholdTest helpers. The
 * peephole is opened by walking to it and pressing Use, after which the mini-game controls look
 * around, answer the neighbours and close it again, returning control to the player. Other tests
 * start events directly, play the guitar after dark, or sleep night after night until noise wakes
 * the player.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The world outside: neighbours and the visitor at the door, the peephole, noise.</summary>
public class WorldTests : HouseholdTest
{
    /// <summary>
    /// Both look up the single instance in the current scene each time they are read.
    /// </summary>
    private static EnvironmentEventManager Events => Object.FindAnyObjectByType<EnvironmentEventManager>();
    private static Peephole Door => Object.FindAnyObjectByType<Peephole>();

    private static void LookThrough()
    {
        GoTo("Peephole");
        Host.Press("Player/Use");
        Host.Wait(1f);
        Assert.True(Door.IsViewing);
    }

    [Fact]
    public void TalkingNeighboursAreAskedToLeaveThroughThePeepholeWhichLooksAround()
    {
        StartNewGame();
        Events.TestTalkingNeighbors();
        Host.Wait(3f);
        Assert.Contains("Voices behind the door", Texts());
        LookThrough();
        var eye = GameObject.Find("PeepholeCamera").transform;
        var before = eye.localRotation;
        // Holding Move for half a second turns the peephole camera.
        Host.Hold("MiniGames/Move", new Vector2(1f, 0.5f), 0.5f);
        Assert.NotEqual(before, eye.localRotation);
        Assert.Contains("Tap E", Texts());
        // Twelve taps answer the prompt, and the wait lets the neighbours leave.
        for (int i = 0; i < 12; i++) { Host.Press("MiniGames/Use1"); Host.Wait(0.1f); }
        Host.Wait(8f);
        Assert.True(SceneVariables.Instance.DidTodayAction("AskNeighborsToLeave"));
        Assert.DoesNotContain("Voices behind the door", Texts());
        Host.Press("MiniGames/Close");
        Host.Wait(1f);
        Assert.False(Door.IsViewing);
        // Closing the peephole gives movement back to the player.
        Assert.True(InputManager.Controls.Player.Move.enabled);
    }

    [Fact]
    public void GuitarAtNightBringsTheKnockingNeighbour()
    {
        // A night without a party: a party at the door keeps the knocking neighbour away.
        Random.InitState(3);
        StartNewGame();
        // Fourteen hours on, the guitar is played at night.
        PassHours(14);
        PickUp("Guitar");
        UseHeld(1.5f);
        Host.Wait(3f);
        Assert.DoesNotContain("Someone knocks on the door", Texts());
        // The knock comes only after this further Use press.
        Host.Press("Player/Use");
        Host.Wait(3f);
        Assert.Contains("Someone knocks on the door", Texts());
    }

    [Fact]
    public void APartyNextDoorWakesTheSleeper()
    {
        StartNewGame();
        // At most twelve nights, stopping at the first woken by noise.
        for (int night = 0; night < 12 && GameManager.Instance.LastWakeReason != SleepWakeReason.Noise; night++)
        {
            GoTo("SleepPoint");
            SleepThroughTheNight();
        }
        Assert.Equal(SleepWakeReason.Noise, GameManager.Instance.LastWakeReason);
        Assert.Equal("Party next door", GameManager.Instance.LastWakeEvent);
    }

    [Fact]
    public void TheStrangeVisitorSeenThroughThePeepholeLeavesPawMarksOncePerRun()
    {
        StartNewGame();
        // Starts the visitor event directly; the wait lets it reach the door before looking
        // through.
        Events.TestSullivanEncounter();
        Host.Wait(8f);
        LookThrough();
        Host.Wait(12f);
        Host.Press("MiniGames/Close");
        Host.Wait(3f);
        Assert.Contains("Paw marks on the doormat", Texts());
    }
}
