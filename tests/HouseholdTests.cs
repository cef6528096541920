/*
 * Checks household behaviour end to end by driving the game with simulated input, then asserting
 * on scene variables, status effects, held items and component state. Each test starts a new game
 * and walks the player to named interactables, using helpers on the abstract base that extend
 * PhoneTest. GoTo steers the player until a named object is in focus, and UseTarget presses Use.
 * PickUp combines the two and checks the hand, while UseHeld steps clear of interactables before
 * using the held item. Every helper waits real time after each input, so the later assertions rely
 * on those waits being long enough.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The household: food, cooking, coffee, drinks, the bath, hobbies and home changes.</summary>
public abstract class HouseholdTest : PhoneTest
{
    /// <summary>Lines up with the named interactable along x, then walks at it until it is in focus.</summary>
    protected static void GoTo(string name)
    {
        // GameObject.Find returns null for a name not in the scene, so a misspelled name fails
        // here rather than at the focus assertion.
        var target = GameObject.Find(name).transform;
        // First phase: while the player is more than 0.5 from z = 0 and not yet within 0.15 of the
        // target's x, step toward z = 0. For example, at z = 2 the step is (0, -1). Each phase is
        // capped at 80 steps of 0.05 s, so a blocked walk ends in the assertion instead of looping
        // forever.
        for (int i = 0; i < 80 && Mathf.Abs(Player.position.z) > 0.5f && Mathf.Abs(target.position.x - Player.position.x) > 0.15f; i++)
            Host.Hold("Player/Move", new Vector2(0f, -Mathf.Sign(Player.position.z)), 0.05f);
        // Second phase: sideways steps in the sign of the x gap until the gap is 0.15 or less.
        for (int i = 0; i < 80 && Mathf.Abs(target.position.x - Player.position.x) > 0.15f; i++)
            Host.Hold("Player/Move", new Vector2(Mathf.Sign(target.position.x - Player.position.x), 0f), 0.05f);
        // Third phase: step along z toward the target until the focused interactable carries this
        // exact name. The null-conditional keeps an empty focus from throwing.
        for (int i = 0; i < 80 && Interact.objToInteract?.interactableObj.name != name; i++)
            Host.Hold("Player/Move", new Vector2(0f, Mathf.Sign(target.position.z - Player.position.z)), 0.05f);
        // The message reports the position and whatever is focused instead, to show where the walk
        // stopped.
        Assert.True(Interact.objToInteract?.interactableObj.name == name, name + " not in focus at " + Player.position + ": " + Interact.objToInteract?.interactableObj.name);
    }

    /// <summary>Presses Use at the focused interactable until it is done (or the hand holds something new).</summary>
    protected static void UseTarget(int presses = 1)
    {
        // Each press is followed by a one second wait. Callers pass more presses for objects that
        // need repeated use, such as 4 to chop or 3 to clean the pot.
        for (int i = 0; i < presses; i++)
        {
            Host.Press("Player/Use");
            Host.Wait(1f);
        }
    }

    protected static void PickUp(string name, int presses = 1)
    {
        GoTo(name);
        UseTarget(presses);
        // StartsWith lets the held object's name carry text after the expected name.
        Assert.StartsWith(name, HeldItem?.name);
    }

    /// <summary>
    /// GetComponentsInChildren also returns the player's own components, so the player object is
    /// filtered out. A null result therefore means empty hands.
    /// </summary>
    protected static GameObject HeldItem => Player.GetComponentsInChildren<IPickupable>().OfType<Component>()
        .Select(c => c.gameObject).FirstOrDefault(g => g != Player.gameObject);

    /// <summary>Steps back into the room, away from anything, and uses what is in the hand.</summary>
    protected static void UseHeld(float wait = 2f)
    {
        // Steps along z away from the side the player stands on until nothing is in focus, at most
        // 40 steps of 0.1 s, so Use acts on the held item rather than on an interactable.
        for (int i = 0; i < 40 && Interact.objToInteract != null; i++)
            Host.Hold("Player/Move", new Vector2(0f, Player.position.z > 0 ? -1f : 1f), 0.1f);
        Host.Press("Player/Use");
        // The default 2 s suits quick uses; eating and drinking callers pass 8 s so the action can
        // finish before its assertions.
        Host.Wait(wait);
    }

    /// <summary>
    /// Matches on the effect definition's title among the currently active effects only.
    /// </summary>
    protected static bool Has(string effect) => GameManager.Instance.StatusEffects.State.Active.Any(e => e.Definition.title == effect);
}

public class FoodTests : HouseholdTest
{
    [Fact]
    public void NewFoodsAreCountedAPackIsRummagedTheFreezerGivesAndTheFourthMealIsTooMany()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        // The sandwich takes two presses to pick up. As the day's first new food, eating it
        // records both the new-food marker and the eat action.
        PickUp("Sandwich", 2);
        UseHeld(8f);
        Assert.True(vars.DidTodayAction("idNewFood"));
        Assert.True(vars.DidTodayAction("EatSandwich"));

        PickUp("Noodle pack");
        // Using the noodle pack in hand replaces it with cup noodles, and the second use eats
        // them.
        UseHeld();
        Assert.StartsWith("Cup noodles", HeldItem?.name);
        UseHeld(8f);
        Assert.True(vars.DidTodayAction("EatCupNoodles"));

        GoTo("FreezerDoor");
        UseTarget();
        // The first freezer use spawns exactly one vegetables clone.
        Assert.Single(Object.FindObjectsByType<SimpleFood>(), f => f.name.StartsWith("Vegetables"));
        PickUp("Vegetables(Clone)");
        UseHeld(8f);
        // Sandwich, noodles and vegetables make three meals, which is not yet overeating.
        Assert.False(vars.DidTodayAction("Overeat"));
        GoTo("FreezerDoor");
        UseTarget();
        // Assert.False on a Unity object uses its bool conversion, so this checks that the door is
        // gone after the second use.
        Assert.False(GameObject.Find("FreezerDoor"));
        PickUp("Vegetables(Clone)");
        UseHeld(8f);
        // The fourth meal of the day records Overeat.
        Assert.True(vars.DidTodayAction("Overeat"));
    }
}

public class CookingTests : HouseholdTest
{
    [Fact]
    public void TheBoardChopsThePotCooksByTheRecipesAndADishLeftInThePotSpoilsOvernight()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        GoTo("FreezerDoor");
        UseTarget();
        PickUp("Vegetables(Clone)");
        GoTo("BoardAddFood");
        // Adding the vegetables to the board empties the hand.
        UseTarget();
        Assert.Null(HeldItem);
        GoTo("BoardChop");
        // Four chop presses turn them into chopped vegetables and record the cutting-board action.
        UseTarget(4);
        PickUp("Chopped vegetables(Clone)");
        Assert.True(vars.DidTodayAction("CookCuttingBoard"));
        GoTo("PotAddFood");
        UseTarget();
        var pot = Object.FindAnyObjectByType<CookingPot>();
        // If cooking did not start, the message shows what was held and what was focused.
        Assert.True(pot.IsCooking, HeldItem?.name + " " + Interact.objToInteract?.interactableObj.name);
        PassHours(1);
        Assert.True(pot.IsReady);
        PickUp("Vegetable soup(Clone)");
        UseHeld(8f);
        Assert.True(vars.DidTodayAction("EatHomemadeFood"));
        // Taking the soup out resets the pot's ready state.
        Assert.False(pot.IsReady);

        GoTo("FreezerDoor");
        UseTarget();
        // Second batch: the vegetables go into the pot unchopped, and this one is expected to
        // produce a stew rather than the soup.
        PickUp("Vegetables(Clone)");
        GoTo("PotAddFood");
        UseTarget();
        PassHours(1);
        Assert.True(pot.IsReady);
        SleepThroughTheNight();
        // A dish left ready overnight makes the pot dirty and removes the stew object.
        Assert.True(pot.IsDirty);
        Assert.Null(GameObject.Find("Vegetable stew(Clone)"));
        GoTo("PotClean");
        // Three presses clean the pot.
        UseTarget(3);
        Assert.False(pot.IsDirty);
    }
}

public class CoffeeTests : HouseholdTest
{
    [Fact]
    public void ACoffeePackFillsTheKettleTheBrewIsDrunkAndADroppedMugBreaks()
    {
        StartNewGame();
        var kettle = Object.FindAnyObjectByType<Kettle>();
        PickUp("CoffeePack");
        GoTo("KettleAddCoffee");
        UseTarget();
        // One pack gives five coffee uses and is consumed from the hand.
        Assert.Equal(5, kettle.CoffeeUses);
        Assert.Null(HeldItem);
        GoTo("KettleBrew");
        UseTarget();
        Assert.True(kettle.IsBrewing);
        PassHours(1);
        Assert.True(kettle.IsReady);
        GoTo("KettleTake");
        UseTarget();
        Assert.StartsWith("Mug", HeldItem?.name);
        // A 0.3 s step toward -z is taken before Drop.
        Host.Hold("Player/Move", new Vector2(0f, -1f), 0.3f);
        Host.Press("Player/Drop");
        Host.Wait(3f);
        // Dropping a full mug leaves one shards object and one spill.
        Assert.Equal(1, Mess("MugShards"));
        Assert.Equal(1, Mess("CoffeeSpill"));

        // The second brew draws on the remaining coffee uses, so no new pack is picked up.
        GoTo("KettleBrew");
        UseTarget();
        PassHours(1);
        GoTo("KettleTake");
        UseTarget();
        UseHeld(8f);
        Assert.True(Has("Caffeine"));
        Assert.True(SceneVariables.Instance.DidTodayAction("DrinkCoffee"));
    }
}

public class DrinkTests : HouseholdTest
{
    [Fact]
    public void BeerMakesDrunkWithTheBlurPillsMakeHighAndDustEndsTheDay()
    {
        StartNewGame();
        var blur = Object.FindAnyObjectByType<AlcoholScreenEffect>();
        PickUp("Beer");
        UseHeld(8f);
        Assert.True(Has("Drunk"));
        // Serialized.Get reads the screen effect's private _strength field, which must exceed 0.5
        // after one beer.
        Assert.True((float)Serialized.Get(blur, "_strength") > 0.5f);
        Assert.True(SceneVariables.Instance.DidTodayAction("DrinkBeer"));
        // Drinking leaves one empty bottle as mess.
        Assert.Equal(1, Mess("EmptyBottle"));
        PickUp("Pills");
        UseHeld(8f);
        Assert.True(Has("High"));
        Assert.True(SceneVariables.Instance.DidTodayAction("EatDrugs"));
        PickUp("Dust");
        UseHeld(4f);
        // Using Dust starts the day transition. The two presses and the 12 s wait follow the same
        // sequence as NextDay, reaching the next morning.
        Assert.True(GameManager.Instance.IsDayTransitionActive);
        Host.Press("MiniGames/Use1");
        Host.Wait(1f);
        Host.Press("MiniGames/Use1");
        Host.Wait(12f);
        Assert.True(Has("Withdrawal"));
    }
}

public class BathTests : HouseholdTest
{
    [Fact]
    public void TheShowerAndTheFoamBathWashAndTheFoamIsRefilled()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        var bath = Object.FindAnyObjectByType<Bath>();
        GoTo("Shower");
        UseTarget();
        Host.Wait(8f);
        // The shower alone records WashInBath.
        Assert.True(vars.DidTodayAction("WashInBath"));
        GoTo("FoamBath");
        UseTarget();
        Host.Wait(8f);
        Assert.True(vars.DidTodayAction("BubbleBath"));
        Assert.True(Has("Fresh"));
        PickUp("Beer");
        GoTo("BathWithDrink");
        // Taking the beer into the bath with a drink still records DrinkBeer.
        UseTarget();
        Host.Wait(8f);
        Assert.True(vars.DidTodayAction("DrinkBeer"));
        // By this point the bath's private foam counter reads zero.
        Assert.Equal(0, (int)Serialized.Get(bath, "foamUses"));
        PickUp("Bath foam");
        GoTo("FoamRefill");
        UseTarget();
        Assert.Null(HeldItem);
        // Refilling consumes the foam from the hand and raises the counter above zero.
        Assert.True((int)Serialized.Get(bath, "foamUses") > 0);
    }
}

public class HobbyTests : HouseholdTest
{
    [Fact]
    public void TheGuitarIsPlayedTheToySqueezedAndTheWorkoutFinished()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        PickUp("Guitar");
        // The clock is sampled before playing; playing the guitar must move game time forward.
        int before = Clock;
        UseHeld(1f);
        // A second Use press follows UseHeld before the play registers.
        Host.Press("Player/Use");
        Host.Wait(1f);
        Assert.True(Clock > before);
        Assert.True(vars.DidTodayAction("GuitarPlay"));
        // Each toy is dropped so the hands are free for the next pickup.
        Host.Press("Player/Drop");
        Host.Wait(2f);
        PickUp("Mouse toy");
        UseHeld(1f);
        Assert.True(vars.DidTodayAction("MouseToyPlay"));
        Host.Press("Player/Drop");
        Host.Wait(2f);

        PickUp("Dumbbells");
        UseHeld(1f);
        // Using the dumbbells starts a minigame.
        Assert.True(Object.FindAnyObjectByType<MiniGameManager>().IsPlaying);
        bool penalty = false;
        // Taps run every 0.1 s, up to 400, until the minigame stops or shows "Workout done!". The
        // penalty flag latches if "+5 s" is ever shown.
        for (int i = 0; i < 400 && Object.FindAnyObjectByType<MiniGameManager>().IsPlaying && !Texts().Contains("Workout done!"); i++)
        {
            Host.Press("MiniGames/Use1");
            Host.Wait(0.1f);
            penalty |= Texts().Contains("+5 s");
        }
        // Taps that drive the lowering pointer above the zone fail the round with the penalty.
        Assert.True(penalty);
        Assert.Contains("Workout done!", Texts());
        Host.Wait(2f);
        // A press after the done screen closes it, and only then are the action and the effect
        // checked.
        Host.Press("MiniGames/Use1");
        Host.Wait(2f);
        Assert.True(vars.DidTodayAction("Workout"));
        Assert.True(Has("Tired muscles"));
    }
}

public class HomeChangeTests : HouseholdTest
{
    [Fact]
    public void OutfitPaintFurnitureMugWorkBoxAndPlantChangeTheHome()
    {
        StartNewGame();
        var vars = SceneVariables.Instance;
        int outfit = vars.CurrentOutfitIndex;
        GoTo("WardrobeDoor");
        UseTarget();
        // Using the wardrobe changes the outfit index.
        Assert.NotEqual(outfit, vars.CurrentOutfitIndex);

        PickUp("Paint can");
        GoTo("WallPaint");
        // The wall takes two presses with the paint can.
        UseTarget(2);
        Assert.True(vars.DidTodayAction("WallPainting"));
        Host.Press("Player/Drop");
        Host.Wait(2f);

        // First throws if no slot is named ChairSlot.
        var chairs = Object.FindObjectsByType<FurnitureSlot>().First(s => s.name == "ChairSlot");
        Assert.Equal("chair.office", chairs.InstalledVariantId);
        PickUp("Armchair box");
        GoTo("ChairSlotReplace");
        UseTarget();
        Assert.Equal("chair.arm", chairs.InstalledVariantId);
        // Replacing the chair leaves a box holding the old office chair.
        Assert.NotNull(GameObject.Find("Office chair box(Clone)"));

        PickUp("Cat mug box");
        GoTo("MugSlotReplace");
        UseTarget();
        // The mug replacement swaps the kettle's private coffeePrefab, so later brews hand out the
        // new mug.
        Assert.Equal("Cat mug", ((GameObject)Serialized.Get(Object.FindAnyObjectByType<Kettle>(), "coffeePrefab")).name);

        PickUp("Work box");
        // Dropping the work box removes it and scatters five paper objects.
        Host.Press("Player/Drop");
        Host.Wait(3f);
        Assert.Null(GameObject.Find("Work box"));
        Assert.Equal(5, Mess("Paper"));
        PickUp("Seed pack(Clone)");
        GoTo("PotPlantSeed");
        UseTarget();
        var plant = Object.FindAnyObjectByType<PlantPot>();
        Assert.True(plant.HasPlant);
        // A freshly seeded pot can be watered today. After one watering it can't be watered again.
        Assert.True(plant.CanWaterToday);
        GoTo("PotWater");
        UseTarget();
        Assert.False(plant.CanWaterToday);
        Assert.True(vars.DidTodayAction("WaterPlant"));
    }
}

public class HouseholdRulesTests : HouseholdTest
{
    [Fact]
    public void SixHoursWithoutAMealMakeHungryAndTheFirstMealEndsIt()
    {
        StartNewGame();
        // Hunger is absent after five hours and present after six.
        PassHours(5);
        Assert.False(Has("Hungry"));
        PassHours(1);
        Assert.True(Has("Hungry"));
        PickUp("Sandwich", 2);
        UseHeld(8f);
        Assert.False(Has("Hungry"));
    }

    [Fact]
    public void ASwappedChairIsKeptInTheNextMorningsSave()
    {
        StartNewGame();
        var chairs = Object.FindObjectsByType<FurnitureSlot>().First(s => s.name == "ChairSlot");
        PickUp("Armchair box");
        GoTo("ChairSlotReplace");
        UseTarget();
        Assert.Equal("chair.arm", chairs.InstalledVariantId);
        // The player walks to the sleep point before sleeping.
        GoTo("SleepPoint");
        SleepThroughTheNight();
        // RestartSavedDay must return true to reload the morning's save.
        Assert.True(PauseController.Instance.RestartSavedDay(false));
        Host.Wait(1f);
        // The slot is looked up again instead of reusing the earlier reference, so the check reads
        // the object present after the reload.
        chairs = Object.FindObjectsByType<FurnitureSlot>().First(s => s.name == "ChairSlot");
        Assert.Equal("chair.arm", chairs.InstalledVariantId);
        Assert.NotNull(GameObject.Find("Office chair box(Clone)"));
    }
}

public class MealAndDrinkRulesTests : HouseholdTest
{
    [Fact]
    public void AFoodEatenOnFourDaysIsRepeatedAndDrinkingShortensTheDrunkenness()
    {
        StartNewGame();
        var meals = Object.FindAnyObjectByType<MealManager>();
        // RecordFood is called directly on three days in a row without marking a repeat. The same
        // food on the fourth day marks idRepeatFood.
        for (int day = 0; day < 3; day++)
        {
            meals.RecordFood("EatPizza");
            Assert.False(SceneVariables.Instance.DidTodayAction("idRepeatFood"));
            NextDay();
        }
        meals.RecordFood("EatPizza");
        Assert.True(SceneVariables.Instance.DidTodayAction("idRepeatFood"));

        var endings = Object.FindAnyObjectByType<EndingsManager>();
        // With no drinks recorded, the base duration of 60 comes back unchanged.
        Assert.Equal(60, endings.GetAlcoholDuration("DrinkBeer", 60));
        // After 18 recorded beers, wine's duration of 60 drops to 45, while vodka's 90 stays 90.
        for (int i = 0; i < 18; i++) endings.RecordAction("DrinkBeer", 1f);
        Assert.Equal(45, endings.GetAlcoholDuration("DrinkWine", 60));
        Assert.Equal(90, endings.GetAlcoholDuration("DrinkVodka", 90));
    }
}
