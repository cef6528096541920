/*
 * Checks the in-game phone through simulated input: app grid navigation, the alarm, messenger
 * replies and unlocks, shop orders and their delivery, the casino and phone calls. PhoneTest
 * extends DayTest with helpers that press phone controls with fixed waits, walk the app grid, skip
 * hours or days and run the order-and-fetch sequence. Some tests call manager methods directly,
 * such as TryReply, BeginDay, SpendTime and EnsureDay, to reach states without playing through
 * every day. PhoneCallSchedule is also tested on its own with seeded randoms.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The phone: its grid, the alarm, the messenger, the shops and deliveries, the casino, calls.</summary>
public abstract class PhoneTest : DayTest
{
    /// <summary>
    /// Inactive objects are included because the phone object is deactivated when put away, and
    /// tests read it in that state.
    /// </summary>
    protected static SmartPhone_Main Phone => Object.FindAnyObjectByType<SmartPhone_Main>(FindObjectsInactive.Include);
    protected static MessengerManager Messenger => MessengerManager.Instance;
    /// <summary>
    /// First throws if no contact has that name.
    /// </summary>
    protected static ChatData Contact(string name) => Messenger.Contacts.First(c => c.name == name);

    protected static void OpenPhone()
    {
        Host.Press("Player/Smartphone");
        Host.Wait(2.5f);
    }

    /// <summary>
    /// One grid move: the stick is held for 0.2 s, then there is a 0.3 s wait to settle.
    /// </summary>
    protected static void Step(float x, float y)
    {
        Host.Hold("SmartPhone/Move", new Vector2(x, y), 0.2f);
        Host.Wait(0.3f);
    }

    protected static void Use(float wait = 0.5f)
    {
        Host.Press("SmartPhone/Use");
        Host.Wait(wait);
    }

    protected static void OpenApp(string app)
    {
        OpenPhone();
        // If a call is ringing, opening the phone shows the call, so Exit dismisses it first.
        if (PhoneCallManager.HasActivity)
        {
            Host.Press("SmartPhone/Exit");
            Host.Wait(1f);
        }
        // Walk pattern: three steps right, then one step down, repeated. It is capped at 12 steps
        // and stops once appsList selects the app.
        for (int i = 0; i < 12 && Report.Selected(Phone, "appsList") != app; i++)
            Step(i % 4 == 3 ? 0f : 1f, i % 4 == 3 ? -1f : 0f);
        Use(1f);
    }

    /// <summary>Hours pass one by one until a call rings.</summary>
    protected static void WaitForCall()
    {
        // Each round presses space, then polls every 0.25 s, up to 28 times (7 s), for a call.
        // There are at most 24 rounds.
        for (int hour = 0; hour < 24 && !PhoneCallManager.HasActivity; hour++)
        {
            Host.Key("space");
            for (int step = 0; step < 28 && !PhoneCallManager.HasActivity; step++) Host.Wait(0.25f);
        }
        Host.Wait(0.25f);
        Assert.Contains("Incoming call", Texts());
    }

    /// <summary>The open chat's reply button, pressed until the message goes.</summary>
    protected static void Reply()
    {
        // Six Use presses 0.1 s apart.
        for (int i = 0; i < 6; i++) Use(0.1f);
        Host.Wait(1f);
    }

    /// <summary>The day ended with the debug key, the report skipped and closed, the next morning.</summary>
    protected static void NextDay()
    {
        // The z key ends the day. The two presses skip and close the report, and 12 s covers the
        // move to morning.
        Host.Key("z");
        Host.Wait(2f);
        Host.Press("MiniGames/Use1");
        Host.Wait(1f);
        Host.Press("MiniGames/Use1");
        Host.Wait(12f);
    }

    /// <summary>Three hours on, the box taken at the door, carried into the room and opened.</summary>
    protected static void FetchTheOrder()
    {
        // After three hours the box is taken at a fixed door position. A 0.8 s walk left carries
        // it into the room, and Use opens it.
        PassHours(3);
        WalkTo(new Vector2(0.85f, -0.52f), "TakeOrder");
        Host.Press("Player/Use");
        Host.Wait(1f);
        Host.Hold("Player/Move", new Vector2(-1f, 0f), 0.8f);
        Host.Press("Player/Use");
        Host.Wait(3f);
    }

    /// <summary>Two products ordered from the first category: the first and the second.</summary>
    protected static void OrderTwo()
    {
        // Every Use and Step here is a fixed menu move, so any change to the shop app's layout
        // breaks this sequence.
        OpenApp("ShopApp");
        Use();
        Use();
        Step(1f, 0f);
        Use();
        Step(0f, -1f);
        Step(0f, -1f);
        Use();
        Use(1f);
    }
}

public class PhoneGridTests : PhoneTest
{
    [Fact]
    public void ThePhoneOpensWalksItsGridOpensAnAppAndGoesAway()
    {
        StartNewGame();
        OpenPhone();
        Assert.Contains("Messenger", Texts());
        // The grid opens on the alarm app, and one step right selects the messenger.
        Assert.Equal("AlarmApp", Report.Selected(Phone, "appsList"));
        Step(1f, 0f);
        Assert.Equal("MessengerApp", Report.Selected(Phone, "appsList"));
        Step(-1f, 0f);
        Use();
        Assert.Contains("Alarm: off", Texts());
        Host.Press("SmartPhone/Exit");
        Host.Wait(1f);
        // Exit returns from the app to the grid.
        Assert.DoesNotContain("Alarm: off", Texts());
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);
        // Closing deactivates the phone and gives movement back to the player.
        Assert.False(Phone.gameObject.activeSelf);
        Assert.True(InputManager.Controls.Player.Move.enabled);
        // Put away while the screen still darkens, the phone leaves the screen clear.
        Host.Press("Player/Smartphone");
        Host.Wait(1f);
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);
        Assert.False(Phone.gameObject.activeSelf);
        // The fade image must be fully transparent once closed mid-fade.
        Assert.Equal(0f, GameObject.Find("PhoneFade").GetComponent<UnityEngine.UI.Image>().color.a);
    }
}

public class AlarmTests : PhoneTest
{
    [Fact]
    public void TheHourIsChosenTheAlarmSwitchedOnAndItRingsAtTheWakeUp()
    {
        StartNewGame();
        OpenApp("AlarmApp");
        // Seven steps right select the hour 07.
        for (int i = 0; i < 7; i++) Step(1f, 0f);
        Assert.Contains("07", Texts());
        Use();
        Assert.Contains("Alarm: on", Texts());
        Host.Press("SmartPhone/Exit");
        Host.Wait(0.5f);
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);

        SleepThroughTheNight();
        // Sleeping wakes the player by the alarm at 7 * 60 = 420 minutes, and the alarm flag is
        // cleared afterwards.
        Assert.Equal(SleepWakeReason.Alarm, GameManager.Instance.LastWakeReason);
        Assert.Equal(7 * 60, Clock);
        Assert.False(SceneVariables.Instance.alarmEnabled);
    }
}

public class MessengerTests : PhoneTest
{
    [Fact]
    public void ARepliedChatPaysItsRuleAndAnIgnoredContactBlocksThePlayer()
    {
        StartNewGame();
        // The unread count is shown on the phone.
        Assert.Contains(Messenger.UnreadCount.ToString(), Texts());
        OpenApp("MessengerApp");
        Assert.Equal("Mom", Report.Selected(Object.FindAnyObjectByType<MessengerPrefab>(), "chatList"));
        Use();
        Assert.Contains(Texts(), t => t.StartsWith("Meow"));
        // Opening the chat marks it read.
        Assert.Equal(0, Messenger.GetConversation(Contact("Mom")).Unread);
        float money = SceneVariables.Instance.currentMoney;
        // The reply pays money, shows a "+… coins" line, and leaves the contact with no further
        // reply available.
        Reply();
        Assert.True(SceneVariables.Instance.currentMoney > money);
        Assert.Contains(Texts(), t => t.EndsWith(" coins") && t.StartsWith("+"));
        Assert.False(Messenger.CanReply(Contact("Mom")));
        // The first Exit leaves the chat and the second leaves the app.
        Host.Press("SmartPhone/Exit");
        Host.Wait(0.5f);
        Host.Press("SmartPhone/Exit");
        Host.Wait(0.7f);
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);

        NextDay();
        // After one day the unanswered contact is still online. After the second day it is
        // offline, and its history ends with the blocking line, while the replied contact stays
        // online.
        Assert.False(Messenger.GetConversation(Contact("Whiskers")).Offline);
        NextDay();
        var ignored = Messenger.GetConversation(Contact("Whiskers"));
        Assert.True(ignored.Offline);
        Assert.Equal("You have been blocked.", ignored.History.Last().chatText);
        Assert.False(Messenger.GetConversation(Contact("Mom")).Offline);
    }

    [Fact]
    public void TheFriendOpensTheDarkShopTheGamblerTheCasinoAndTheLuckWheelRolls()
    {
        StartNewGame();
        // Replies are sent directly for three days, with BeginDay given the current month plus 1
        // plus the day index. Neither unlock appears before the third day.
        for (int day = 0; day < 3; day++)
        {
            Assert.False(Messenger.DarkShopUnlocked);
            Assert.False(Messenger.CasinoUnlocked);
            Assert.True(Messenger.TryReply(Contact("Barsik"), out _));
            Assert.True(Messenger.TryReply(Contact("Lucky"), out _));
            Messenger.BeginDay(TimeManager.Instance.currentMonth + 1 + day);
        }
        Assert.True(Messenger.DarkShopUnlocked);
        Assert.True(Messenger.CasinoUnlocked);
        // The money left is compared to two decimal places.
        Assert.Equal(3525.11f - 90f, SceneVariables.Instance.currentMoney, 2);
        Assert.Contains(Messenger.GetConversation(Contact("Lucky")).History, m => m.chatText == "New app: <u>Casino</u>");

        OpenPhone();
        Assert.Contains("DarkCat", Texts());
        Assert.Contains("Casino", Texts());
    }
}

public class ShopTests : PhoneTest
{
    [Fact]
    public void TwoProductsOrderedTakeTheMoneyAndStockAndTheShopClosesAtNight()
    {
        StartNewGame();
        // The shop is picked by its catalog's name.
        var shop = Object.FindObjectsByType<DeliveryShopManager>().First(s => s.Catalog.name == "Delivery");
        var pizza = shop.Catalog.categories[0].products[0];
        var burger = shop.Catalog.categories[0].products[1];
        int stock = shop.State.GetStock(pizza);
        // Prices are summed as decimal, and the expected money is computed in decimal before the
        // cast to float. It is compared to two decimal places.
        decimal total = shop.State.GetPrice(pizza) + shop.State.GetPrice(burger);
        float money = SceneVariables.Instance.currentMoney;
        OrderTwo();
        Assert.Equal((float)((decimal)money - total), SceneVariables.Instance.currentMoney, 2);
        // Ordering takes one unit of the first product's stock.
        Assert.Equal(stock - 1, shop.State.GetStock(pizza));
        Assert.Contains("Your order is on the way", Texts());
        Assert.True(shop.HasOrderInTransit);
        Assert.False(Object.FindAnyObjectByType<DeliveryShopApp>(FindObjectsInactive.Include) == null);
        // The locked dark shop's app is not on the phone.
        Assert.DoesNotContain("DarkCat", Texts());
        Host.Press("SmartPhone/Exit");
        Host.Wait(1f);
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);

        PassHours(3);
        // Three hours later the order is ready, and the shop app points to the door.
        Assert.True(shop.IsReadyForPickup);
        OpenApp("ShopApp");
        Assert.Contains("Your order has arrived", Texts());
        Assert.Contains("the door", Texts());
    }
}

public class DeliveryTests : PhoneTest
{
    [Fact]
    public void TheOrderArrivesTheBoxIsTakenAndUnboxedIntoItemsAndTrash()
    {
        StartNewGame();
        OrderTwo();
        Host.Press("SmartPhone/Exit");
        Host.Wait(1f);
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);
        // There is no pickup interactable at the door before the order arrives.
        Assert.False(GameObject.Find("TakeOrder"));
        FetchTheOrder();

        var game = Object.FindAnyObjectByType<DeliveryBoxMiniGame>();
        // The live list is read once, so later reads of corners see the minigame's current values.
        var corners = (System.Collections.Generic.List<int>)Serialized.Get(game, "pointsHP");
        Assert.Equal(new[] { 4, 4, 4, 4 }, corners);
        Random.InitState(31); // a seed that throws a piece of cardboard under the box in the hands
        for (int corner = 0; corner < 4; corner++)
        {
            // Up to four hits per corner. A hit on the golden corner drops it to zero; any other
            // hit removes one point.
            for (int hit = 0; hit < 4 && corners[corner] > 0; hit++)
            {
                bool golden = (int)Serialized.Get(game, "_goldenIndex") == corner;
                int before = corners[corner];
                Host.Press("MiniGames/Use1");
                Host.Wait(0.15f);
                Assert.Equal(golden ? 0 : before - 1, corners[corner]);
            }
            // Moving right advances to the next corner.
            Host.Hold("MiniGames/Move", new Vector2(1f, 0f), 0.2f);
            Host.Wait(0.2f);
        }
        Host.Wait(2f);
        Assert.Contains("Unboxed!", Texts());
        // Three "*" texts are shown on the result screen.
        Assert.Equal(3, Texts().Count(t => t == "*"));
        Assert.Contains("New record!", Texts());
        Assert.True(SceneVariables.Instance.deliveryBoxMiniGameTime > 0f);
        Host.Press("MiniGames/Use1");
        Host.Wait(3f);
        Assert.NotNull(GameObject.Find("Pizza(Clone)"));
        Assert.NotNull(GameObject.Find("Burger(Clone)"));
        // Unboxing leaves between two and four pieces of cardboard.
        Assert.InRange(Mess("Cardboard"), 2, 4);
        Assert.All(GameObject.FindGameObjectsWithTag("Trash"), t => Assert.Equal(0f, t.transform.position.y, 0.01f)); // on the floor
        Assert.True(SceneVariables.Instance.DidTodayAction("OpenDelivery"));
    }
}

public class CasinoTests : PhoneTest
{
    [Fact]
    public void TheCasinoIsHiddenUntilTheGamblerUnlocksItThenASpinPaysOrTakes()
    {
        StartNewGame();
        OpenPhone();
        // The casino app is not on the phone before it is unlocked.
        Assert.DoesNotContain("Casino", Texts());
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);
        // Three days of replies to the gambling contact unlock the casino.
        for (int day = 0; day < 3; day++)
        {
            Messenger.TryReply(Contact("Lucky"), out _);
            Messenger.BeginDay(TimeManager.Instance.currentMonth + 1 + day);
        }

        OpenApp("CasinoApp");
        Assert.Contains("Casino", Texts());
        float money = SceneVariables.Instance.currentMoney;
        // One spin with a 3 s wait must change the money in either direction.
        Use(3f);
        Assert.NotEqual(money, SceneVariables.Instance.currentMoney);
        Assert.True(SceneVariables.Instance.DidTodayAction("CasinoSpin"));
    }
}

public class CallTests : PhoneTest
{
    [Fact]
    public void ACallIsAnsweredAnotherDeclinedAndTheNextDaysFirstRingsOut()
    {
        StartNewGame();
        // The calls' minutes are drawn at random, and a call due in the hour that passes 20:00 never
        // rings: the day's calls are drawn again with a fixed seed.
        PhoneCallManager.Instance.Set("_random", new System.Random(1));
        // A day of -1 matches no real day, so the schedule is drawn again.
        Object.FindAnyObjectByType<MessengerManager>().Calls.day = -1;
        WaitForCall();
        OpenPhone();
        Assert.Contains("Answer", Texts());
        int before = Clock;
        Use(1f);
        // Answering costs 20 minutes of game time and starts the talk, which has ended 10 s later.
        Assert.Equal(before + 20, Clock);
        Assert.True(PhoneCallManager.IsTalking);
        Host.Wait(10f);
        Assert.False(PhoneCallManager.HasActivity);

        WaitForCall();
        OpenPhone();
        before = Clock;
        // Declining with Exit ends the call without spending time.
        Host.Press("SmartPhone/Exit");
        Host.Wait(1f);
        Assert.False(PhoneCallManager.HasActivity);
        Assert.Equal(before, Clock);
        Host.Press("SmartPhone/Close");
        Host.Wait(2.5f);

        SleepThroughTheNight();
        WaitForCall();
        // The next day's first call is left to ring. After 21 s it has stopped and nothing is
        // active.
        Host.Wait(21f);
        Assert.DoesNotContain("Incoming call", Texts());
        Assert.False(PhoneCallManager.HasActivity);
    }
}

public class PhoneRulesTests : PhoneTest
{
    [Fact]
    public void TheDarkShopIsOpenAcrossMidnightAndTheDayShopOnlyInItsHours()
    {
        StartNewGame();
        var shops = Object.FindObjectsByType<DeliveryShopManager>();
        var day = shops.First(s => s.Catalog.name == "Delivery");
        var night = shops.First(s => s.Catalog.name == "DarkCat");
        Assert.True(day.IsOpen);
        Assert.False(night.IsOpen);
        // Fourteen hours in, the day shop is closed and shows an 08:00 opening, while the dark
        // shop is open.
        TimeManager.Instance.SpendTime(14 * 60);
        Assert.False(day.IsOpen);
        Assert.True(night.IsOpen);
        OpenApp("ShopApp");
        Assert.Contains("Closed. Opens at", Texts());
        Assert.Contains("08:00", Texts());
        // The dark shop is still open five hours later and closed one hour after that.
        TimeManager.Instance.SpendTime(5 * 60);
        Assert.True(night.IsOpen);
        TimeManager.Instance.SpendTime(60);
        Assert.False(night.IsOpen);
    }

    [Fact]
    public void CallsAreAtMostTwoADayOneInEachHalfOfTheHours()
    {
        var schedule = new PhoneCallSchedule();
        var random = new System.Random(3);
        // Day 2 with the window 600 to 1200 is split at 900, and one slot falls in each half. The
        // list repeats "a", yet the two slots get different contacts.
        schedule.EnsureDay(2, 600, 1200, new System.Collections.Generic.List<string> { "a", "b", "c", "a" }, random);
        Assert.Equal(2, schedule.slots.Count);
        Assert.InRange(schedule.slots[0].minute, 600, 899);
        Assert.InRange(schedule.slots[1].minute, 900, 1199);
        Assert.NotEqual(schedule.slots[0].contact, schedule.slots[1].contact);
        // Nothing is due before the window. Asking at a slot's own minute returns that slot.
        Assert.Null(schedule.GetDue(599));
        Assert.Same(schedule.slots[0], schedule.GetDue(schedule.slots[0].minute));
        var first = schedule.slots[0];
        // Calling again for the same day keeps the existing slots, even with a different contact
        // list.
        schedule.EnsureDay(2, 600, 1200, new System.Collections.Generic.List<string> { "c" }, random);
        Assert.Same(first, schedule.slots[0]);
    }
}
