/*
 * Runs game rules in isolation under xUnit: save storage with a backup copy, a gate that turns
 * stick input into single steps, the delivery shop's stock, discounts and basket, casino spin
 * outcomes, leaf game field progress and daily plan ticking. Classes that touch files, scenes or
 * assets derive from TestWorld for a fresh scene and data folder, while the casino and daily plan
 * tests build plain objects. Each test drives its subject through a fixed sequence in which later
 * asserts depend on the state left by earlier calls. The ConvertAll extension at the end gives
 * IReadOnlyList a mapped copy for the daily plans assert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Input = UnityEngine.InputSystem.Input;
using Object = UnityEngine.Object;

public class MorningSaveStorageTests : TestWorld
{
    [Serializable] public class Data { public int day; }

    [Fact]
    public void DamagedPrimaryFallsBackToTheBackupAndBothDamagedThrows()
    {
        var storage = new MorningSaveStorage(DataFolder);
        // Reading a name that was never written returns null rather than throwing.
        Assert.Null(storage.Read<Data>("m.json"));
        storage.Write("m.json", new Data { day = 1 });
        // The second write leaves day 2 in the main file, and the asserts below show day 1 is kept
        // as the backup.
        storage.Write("m.json", new Data { day = 2 });
        Assert.Equal(2, storage.Read<Data>("m.json").day);

        // With the main file unreadable, Read falls back to the backup, which holds the previous
        // write.
        File.WriteAllText(Path.Combine(DataFolder, "m.json"), "{broken");
        Assert.Equal(1, storage.Read<Data>("m.json").day);

        // The backup is replaced by a well-formed envelope that the storage must reject, so with
        // both copies unusable Read throws IOException instead of returning null.
        File.WriteAllText(Path.Combine(DataFolder, "m.json.bak"), "{\"checksum\":\"x\",\"payload\":\"{}\",\"version\":1}");
        Assert.Throws<IOException>(() => storage.Read<Data>("m.json"));
    }
}

public class MoveGateTests : TestWorld
{
    [Fact]
    public void OneStepPerPushOnTheStrongerAxis()
    {
        var controls = new InputSystem_Actions();
        InputAction move = controls.SmartPhone.Move;
        var gate = new DiscreteMoveGate(0.1f);
        var steps = new List<Vector2>();
        // Both performed and canceled pass through the gate, so it also sees the release and can
        // arm itself for the next push.
        move.performed += c => { if (gate.TryRead(c, out var s)) steps.Add(s); };
        move.canceled += c => { if (gate.TryRead(c, out var s)) steps.Add(s); };
        move.Enable();

        // Trace: (0.9, 0.3) has the larger x, so one step (1, 0); (1, 0.1) is the same push held
        // and adds nothing; zero is the release; (0.2, -0.8) has the larger y, negative, so (0,
        // -1).
        Input.SetAction(move, new Vector2(0.9f, 0.3f));
        Input.SetAction(move, new Vector2(1f, 0.1f));
        Input.SetAction(move, Vector2.zero);
        Input.SetAction(move, new Vector2(0.2f, -0.8f));
        Assert.Equal(new[] { new Vector2(1, 0), new Vector2(0, -1) }, steps);

        // A direction still held when the page opens does not count until it is let go.
        gate.Reset(move);
        Input.SetAction(move, new Vector2(0.2f, -0.9f));
        Assert.Equal(2, steps.Count);
        move.Disable();
    }
}

public class ShopStateTests : TestWorld
{
    /// <summary>
    /// Builds a product with the given price, stock and restock flag, plus an item prefab.
    /// </summary>
    private static DeliveryProduct Product(float price, int stock, bool restock = true)
    {
        var p = ScriptableObject.CreateInstance<DeliveryProduct>();
        p.price = price; p.stock = stock; p.restockDaily = restock;
        p.itemPrefab = World.Asset("item");
        return p;
    }

    [Fact]
    public void RefusesWhatIsOutOfStockOrHasNoSlotAndChargesTheDiscountedPrice()
    {
        var tea = Product(10f, 1);
        var soup = Product(5f, 3);
        var salt = Product(2f, 9);
        var category = ScriptableObject.CreateInstance<DeliveryCategory>();
        category.products = new[] { tea, soup, salt };
        category.maximumDiscountPercent = 30;
        // Minimum and maximum of one means exactly one product in the category gets a discount.
        category.minimumDiscountedProducts = category.maximumDiscountedProducts = 1;
        var catalog = ScriptableObject.CreateInstance<DeliveryCatalog>();
        catalog.categories = new[] { category };

        var state = new DeliveryShopState();
        // Stock must be filled before discounts are rolled and items added to the basket.
        state.RefreshStock(catalog, false);
        // range(min, max) answers min for counts and picks and max-1 for the percent.
        state.RollDiscounts(catalog, (min, max) => max == 31 ? 30 : min);
        // The pick answers min, which is the first product, so tea gets the discount.
        Assert.Equal(30, state.GetDiscount(tea));
        // 10 less 30 percent is 7, returned as a decimal.
        Assert.Equal(7m, state.GetPrice(tea));

        Assert.True(state.Add(tea, 2));
        // Tea's only unit is already in the basket.
        Assert.False(state.Add(tea, 2));
        Assert.True(state.Add(soup, 2));
        Assert.True(state.Add(soup, 2));
        // Salt still has stock, so it is refused for lack of a slot once three items are in the
        // basket.
        Assert.False(state.Add(salt, 2));
        // 7 for tea plus 5 twice for soup.
        Assert.Equal(17m, state.Total);
        // One entry per unit added: one tea and two soups.
        Assert.Equal(3, state.CreateContents().Count);

        // Committing empties the basket and takes its units out of stock, leaving tea at zero.
        state.CommitPurchase();
        Assert.Empty(state.Basket);
        Assert.Equal(0, state.GetStock(tea));
        Assert.False(state.Add(tea, 2));

        // A new month refills what restocks; the rest carries over.
        var rare = Product(1f, 2, restock: false);
        category.products = new[] { tea, rare };
        // Tea is refilled to 1 and rare starts at 2; buying one rare leaves 1, and the next
        // refresh refills tea but not rare.
        state.RefreshStock(catalog, true);
        state.Add(rare, 2); state.CommitPurchase();
        state.RefreshStock(catalog, true);
        Assert.Equal(1, state.GetStock(tea));
        Assert.Equal(1, state.GetStock(rare));
    }
}

public class CasinoRulesTests
{
    /// <summary>
    /// Two outcomes, symbols 0 and 7; the loss weight is the only setting the tests vary here.
    /// </summary>
    private static CasinoRulesSettings Settings(float lossWeight) => new CasinoRulesSettings
    {
        lossWeight = lossWeight,
        outcomes = new[] { new CasinoOutcomeSettings(0, 2f, 1f), new CasinoOutcomeSettings(7, 50f, 1000f) }
    };

    [Fact]
    public void PaysAndLosesBySettingsAndCorrectsMaterialStakesOutsideTheCorridor()
    {
        // A fixed seed makes every roll below repeatable.
        var random = new System.Random(1);
        // Only symbol 0 fits a reel of 6 symbols, so a win always pays x2.
        CasinoSpinResult win = CasinoRules.Roll(Settings(0f), 100f, 0f, 10f, random, 6);
        Assert.Equal(0, win.SymbolIndex);
        // Stake 10 times the x2 of symbol 0.
        Assert.Equal(20d, win.Payout);
        Assert.False(win.UsedCorrection);

        // A huge loss weight makes a loss the outcome, shown as symbol -1 with the stake of 10
        // lost.
        CasinoSpinResult loss = CasinoRules.Roll(Settings(1e9f), 100f, 0f, 10f, random, 6);
        Assert.Equal(-1, loss.SymbolIndex);
        Assert.Equal(-10d, loss.NetChange);

        var sure = Settings(0f);
        sure.materialCorrectionChance = 1f;
        // With a sure correction and the player 50 ahead, the roll is turned into a loss even
        // though the loss weight is zero.
        CasinoSpinResult ahead = CasinoRules.Roll(sure, 100f, 50f, 10f, random, 6);
        Assert.True(ahead.UsedCorrection);
        Assert.Equal(-1, ahead.SymbolIndex);

        sure.lossWeight = 1e9f;
        // With the player 50 behind, the correction turns a near-certain loss into a win on symbol
        // 0.
        CasinoSpinResult behind = CasinoRules.Roll(sure, 100f, -50f, 10f, random, 6);
        Assert.True(behind.UsedCorrection);
        Assert.Equal(0, behind.SymbolIndex);

        // A small stake is not corrected.
        CasinoSpinResult small = CasinoRules.Roll(sure, 100f, -50f, 1f, random, 6);
        Assert.False(small.UsedCorrection);
    }
}

public class LeafGameTests : TestWorld
{
    /// <summary>
    /// Both helpers reach private instance fields by name; Get casts to int, so it only suits int
    /// fields.
    /// </summary>
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    private static int Get(object target, string field) =>
        (int)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    [Fact]
    public void ClearingAFieldGivesLevelsAndTheNextFieldIsOneLeafLarger()
    {
        LeafGameApp app = null;
        World.Build(() =>
        {
            var go = new GameObject("LeafGame", typeof(RectTransform));
            var window = new GameObject("Window", typeof(RectTransform)).GetComponent<RectTransform>();
            window.SetParent(go.transform, false);
            window.sizeDelta = new Vector2(400, 300);
            var layer = new GameObject("Layer", typeof(RectTransform)).GetComponent<RectTransform>();
            layer.SetParent(window, false);
            var leaf = World.Asset("Leaf", g => g.AddComponent<Image>()).GetComponent<Image>();
            app = go.AddComponent<LeafGameApp>();
            // The private fields are set inside the build callback, before the app starts, so it
            // sees them when it lays out its first field.
            Set(app, "window", window);
            Set(app, "leafLayers", new[] { layer });
            Set(app, "leafPrefab", leaf);
            Set(app, "leafSprites", new[] { new Sprite() });
            Set(app, "cutscenePlayback", true);
            Set(app, "cutsceneLevel", 1);
        });
        // The first field starts with 300 leaves.
        Assert.Equal(300, Get(app, "_cutsceneRemaining"));
        app.PlayCutscenePress();
        // 300 leaves and the clear bonus of 80 take level 1 (40 xp) to level 5 with 100 xp over.
        Assert.Equal(0, Get(app, "_cutsceneRemaining"));
        Assert.Equal(5, Get(app, "_cutsceneLevel"));
        Assert.Equal(100, Get(app, "_cutsceneXp"));
        // After the pause the next field is laid out with one more leaf than the last.
        Host.Wait(1.2f);
        Assert.Equal(2, Get(app, "_cutsceneField"));
        Assert.Equal(301, Get(app, "_cutsceneRemaining"));
    }
}

public class DailyPlansTests
{
    /// <summary>
    /// The title is the first id, and every id is an action that ticks the task.
    /// </summary>
    private static DailyPlanTask Task(params string[] ids) => new DailyPlanTask { title = ids[0], actionIds = new List<string>(ids) };

    [Fact]
    public void TicksByAnyActionMergesHabitsAndRewardsOnce()
    {
        var definition = ScriptableObject.CreateInstance<DailyPlansDefinition>();
        definition.requiredTasks.Add(Task("EatPizza", "EatBurger"));
        definition.extraTasks.Add(Task("GuitarPlay"));
        definition.extraTasks.Add(Task("Workout"));
        var progress = new DailyPlansProgress();
        // The expected list holds the required task and a single Workout entry, so the habit and
        // the extra with the same title appear once.
        progress.BeginDay(definition, 1, new List<DailyPlanTask> { Task("Workout"), Task("DrinkCoffee") });
        Assert.Equal(new[] { "EatPizza", "Workout", "DrinkCoffee" }, progress.Tasks.ConvertAll(t => t.Title));

        var done = new HashSet<string> { "EatBurger", "Workout" };
        // EatBurger ticks the EatPizza task because any of its actions counts; Refresh reports
        // true when a task changes.
        Assert.True(progress.Refresh(done.Contains));
        // DrinkCoffee is still open, so no reward yet.
        Assert.False(progress.TryClaimReward(out _));
        done.Add("DrinkCoffee");
        progress.Refresh(done.Contains);
        Assert.True(progress.TryClaimReward(out string reward));
        Assert.Equal("DailyPlansCompleted", reward);
        // A reward already claimed is not given again.
        Assert.False(progress.TryClaimReward(out _));
    }
}

static class ListExtensions
{
    /// <summary>
    /// Builds a new list in the source order by applying f to each item; an empty source gives an
    /// empty list.
    /// </summary>
    public static List<TOut> ConvertAll<TIn, TOut>(this IReadOnlyList<TIn> list, Func<TIn, TOut> f)
    {
        var result = new List<TOut>();
        foreach (var item in list) result.Add(f(item));
        return result;
    }
}
