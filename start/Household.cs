// The household of the flat: the kitchen counter (pot, cutting board, kettle with coffee), the
// freezer and a food pack, the drinks shelf (beer, wine, vodka, pills, dust), the bath with its
// foam, the guitar, the mouse toy and the dumbbells, the wardrobe, paint and the wall, the chair and
// mug slots with their furniture boxes, the work box and the plant pot.
using System.Collections.Generic;
using System.Reflection;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>Sets the interaction fields an item declares (the others it answers in code).</summary>
    internal static T Item<T>(T item, float points = 1f, bool solo = false, string trigger = "", HoldType hold = HoldType.Small,
        HoldSocket socket = HoldSocket.Small, InteractionType use = InteractionType.Default, InteractionType required = InteractionType.Default) where T : Component
    {
        // Every item built here gets the same tag that the wall paint object receives by hand
        // further down.
        item.gameObject.tag = "Interactable";
        // For each name and value pair, walk from the item's runtime type up through its base
        // types and look for a backing field named "<name>k__BackingField" that is declared on
        // that exact type. The first type that declares it gets the value. A name that no type in
        // the chain declares is skipped without error, so one list serves items that declare
        // different subsets of these properties. The base score is always 5, whatever the caller
        // passes.
        foreach (var (field, value) in new (string, object)[] { ("reqInteractType", required), ("mainObject", item.gameObject), ("needInteractPoints", points),
            ("baseScore", 5f), ("HasSoloUse", solo), ("AnimationTrigger", trigger), ("HoldType", hold), ("HoldSoc", socket), ("usingInteractType", use) })
            for (var type = item.GetType(); type != null; type = type.BaseType)
                if (type.GetField("<" + field + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) != null)
                {
                    // The break makes each field get set exactly once, at the most derived type
                    // that declares it. For example, a CoffeePack whose base type declares
                    // "HoldType" has it set there, and the walk stops.
                    item.Set(field, value);
                    break;
                }
        // The same component is returned so that calls can be chained, as with
        // Body(...).AddComponent<CoffeePack>() below.
        return item;
    }

    /// <summary>A pickable body: collider, kinematic rigidbody and renderer.</summary>
    internal static GameObject Body(GameObject go, Vector3 size)
    {
        // The collider size is given in local units. For the coffee pack it is a 0.2 cube.
        go.AddComponent<BoxCollider>().size = size;
        // The rigidbody is kinematic, so physics never pushes the body around; only code that
        // moves its transform does.
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<MeshRenderer>();
        return go;
    }

    /// <summary>
    /// The household pieces are built in a fixed order so that references exist before they are
    /// handed on: the kettle must exist before KettleMugVariants and DailyPlansManager, the mug
    /// slot before KettleMugVariants, and the plant pot before DailyPlansManager. The data must
    /// hold every item name looked up here. data.Mugs needs at least one entry, and at least as
    /// many entries as data.MugBoxes.
    /// </summary>
    private static void BuildHousehold(FlatData data, GameObject game, Transform hud, Transform player)
    {
        // The cooking database is handed to the scene variables here, before any cooking object is
        // created.
        var vars = game.GetComponent<SceneVariables>().Set("cookingDatabase", data.Cooking);
        var ui = game.GetComponent<UIManager>();

        // ---- kitchen ----
        var counter = Kit.Go("Counter", null, new Vector3(-1.5f, 0.45f, 4.3f));
        // The counter is centred at x = -1.5 with a width of 5, so it spans x from -4 to 1. That
        // covers the pot (-2.2), the board (-0.8), the kettle (0.5), the noodles (-3.8) and the
        // mug slot (-3.1), but not the coffee pack at 1.3.
        counter.AddComponent<BoxCollider>().size = new Vector3(5f, 0.9f, 0.7f);
        var pot = Kit.Go("Pot", null, new Vector3(-2.2f, 1f, 4.3f));
        var potFood = Kit.Go("PotContents", pot.transform);
        Kit.Go("Slot", potFood.transform);
        // The pot gets a food container that holds a "Slot" child, and an add-food point that
        // answers only the Ingridients interaction. Its clean point needs 3 interact points, where
        // the board's needs 2. The water renderer is added to the pot object itself.
        pot.AddComponent<CookingPot>().Set("_containFood", potFood).Set("_addFoodPoint", Point("PotAddFood", pot.transform, new Vector3(0, 0, -0.3f), InteractionType.Ingridients))
            .Set("_spawnPoint", Kit.Go("PotMeal", pot.transform, new Vector3(0, 0.2f, 0)).transform)
            .Set("cleanPoint", Point("PotClean", pot.transform, new Vector3(0.3f, 0, -0.3f), InteractionType.Default).GetComponent<InteractPoint>().Set("needInteractPoints", 3f))
            .Set("readyGlow", Kit.Go("PotGlow", pot.transform)).Set("waterRenderer", pot.AddComponent<MeshRenderer>());
        var board = Kit.Go("CuttingBoard", null, new Vector3(-0.8f, 1f, 4.3f));
        var boardFood = Kit.Go("BoardContents", board.transform);
        Kit.Go("Slot", boardFood.transform);
        // The board's chop point needs 4 points. Unlike the pot's clean point, it is handed over
        // as a GameObject, through .gameObject.
        board.AddComponent<CuttingBoard>().Set("_containFood", boardFood).Set("_addFoodPoint", Point("BoardAddFood", board.transform, new Vector3(-0.2f, 0, -0.3f), InteractionType.Ingridients))
            .Set("_cookPoint", Point("BoardChop", board.transform, new Vector3(0.2f, 0, -0.3f), InteractionType.Default).GetComponent<InteractPoint>().Set("needInteractPoints", 4f).gameObject)
            .Set("_spawnPoint", Kit.Go("BoardResult", board.transform, new Vector3(0, 0.1f, 0)).transform)
            .Set("cleanPoint", Point("BoardClean", board.transform, new Vector3(0, 0, -0.3f), InteractionType.Default).GetComponent<InteractPoint>().Set("needInteractPoints", 2f))
            .Set("readyGlow", Kit.Go("BoardGlow", board.transform)).Set("rottenVisual", Kit.Go("BoardRotten", board.transform));
        var kettle = Kit.Go("Kettle", null, new Vector3(0.5f, 1f, 4.3f)).AddComponent<Kettle>();
        // The brew, take and add-coffee points sit 0.3 in front of the kettle at x offsets 0, 0.2
        // and -0.2. Only the add-coffee point accepts the Coffee interaction. The coffee uses
        // start at 0, and the first mug is the initial coffee prefab.
        kettle.Set("cookPoint", Point("KettleBrew", kettle.transform, new Vector3(0, 0, -0.3f), InteractionType.Default).GetComponent<InteractPoint>())
            .Set("givePoint", Point("KettleTake", kettle.transform, new Vector3(0.2f, 0, -0.3f), InteractionType.Default).GetComponent<InteractPoint>())
            .Set("addCoffeePoint", Point("KettleAddCoffee", kettle.transform, new Vector3(-0.2f, 0, -0.3f), InteractionType.Coffee).GetComponent<InteractPoint>())
            .Set("coffeeUses", 0).Set("coffeePrefab", data.Mugs[0]).Set("readyCoffeeVisual", Kit.Go("CoffeeReady", kettle.transform)).Set("coffeeMeshes", Kit.Go("CoffeeMeshes", kettle.transform).transform);
        // The coffee pack passes HoldType.Small explicitly, which equals Item's default.
        Item(Body(Kit.Go("CoffeePack", null, new Vector3(1.3f, 1f, 4.3f)), new Vector3(0.2f, 0.2f, 0.2f)).AddComponent<CoffeePack>(), hold: HoldType.Small);
        var freezer = Kit.Go("Freezer", null, new Vector3(-5.3f, 0.9f, 4.2f));
        freezer.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.8f, 0.8f);
        // The freezer hands out the "Vegetables" item. Its shelf spawn point sits 0.7 to the side
        // and 0.7 in front of the freezer.
        freezer.AddComponent<Freezer>().Set("_productType", data.Items["Vegetables"]).Set("_getInteract", Point("FreezerDoor", freezer.transform, new Vector3(0.5f, 0, -0.5f), InteractionType.Default))
            .Set("_spawnPoint", Kit.Go("FreezerShelf", freezer.transform, new Vector3(0.7f, 0.2f, -0.7f)).transform);
        Kit.Instantiate(data.Items["Noodle pack"], new Vector3(-3.8f, 1f, 4.3f));

        // ---- drinks and the rest of the shelf ----
        var shelf = new Vector3(-5.5f, 0.3f, 1.2f);
        // The five bottles go in a row along z, 0.4 apart: z = 1.2, 1.6, 2.0, 2.4 and 2.8.
        foreach (var name in new[] { "Beer", "Wine", "Vodka", "Pills", "Dust" })
        {
            Kit.Instantiate(data.Items[name], shelf);
            shelf.z += 0.4f;
        }
        // One screen effect holds all three definitions: drunk, high and the comedown after the
        // high.
        var blur = Kit.Go("AlcoholBlur").AddComponent<AlcoholScreenEffect>().Set("alcoholEffect", data.Drunk).Set("drugEffect", data.High)
            .Set("drugSideEffect", data.Comedown);

        // ---- the bath ----
        var bath = Kit.Go("Bath", null, new Vector3(5.4f, 0.4f, 0.9f));
        bath.AddComponent<BoxCollider>().size = new Vector3(0.9f, 0.8f, 1.6f);
        var bathPoints = new Dictionary<string, InteractPoint>();
        // The four bath points lie 1 unit to the side of the bath, 0.4 apart along z from -0.6 to
        // 0.6. Only the drink and foam refill points require a specific interaction type.
        foreach (var (name, z, type) in new[] { ("Shower", -0.6f, InteractionType.Default), ("FoamBath", -0.2f, InteractionType.Default),
                     ("BathWithDrink", 0.2f, InteractionType.Drink), ("FoamRefill", 0.6f, InteractionType.BathFoam) })
            bathPoints[name] = Point(name, bath.transform, new Vector3(-1f, 0.2f, z), type).GetComponent<InteractPoint>();
        // The fade image is stretched over the HUD. It starts fully transparent (alpha 0) and is
        // given to the bath as its fade image.
        var bathFade = Kit.Stretch(Kit.Rect("BathFade", hud)).gameObject.AddComponent<Image>();
        bathFade.color = new Color(0, 0, 0, 0);
        var bottles = new[] { Kit.Go("FoamBottle1", bath.transform), Kit.Go("FoamBottle2", bath.transform) };
        var water = Kit.Go("Water", bath.transform);
        water.AddComponent<BathWaterFeedback>();
        // The bath receives the player's visual, a separate dummy, a drink socket and two foam
        // bottle visuals, along with the tired and fresh effects.
        bath.AddComponent<Bath>().Set("interactPoint", bathPoints["Shower"]).Set("bubblePoint", bathPoints["FoamBath"])
            .Set("alcoholPoint", bathPoints["BathWithDrink"]).Set("refillPoint", bathPoints["FoamRefill"]).Set("playerVisual", player.GetComponent<PlayerVisual>())
            .Set("dummy", Kit.Go("BathDummy", bath.transform)).Set("drinkSocket", Kit.Go("DrinkSocket", bath.transform).transform)
            .Set("bottleVisuals", bottles).Set("water", water).Set("foam", Kit.Go("Foam", bath.transform)).Set("censorship", Kit.Go("Censorship", bath.transform))
            .Set("fadeImage", bathFade).Set("tiredEffect", data.Tired).Set("freshnessEffect", data.Fresh);
        Kit.Instantiate(data.Items["Bath foam"], new Vector3(3.6f, 0.3f, -0.9f));

        // ---- hobbies ----
        Kit.Instantiate(data.Items["Guitar"], new Vector3(-0.5f, 0.6f, -4.5f));
        Kit.Instantiate(data.Items["Mouse toy"], new Vector3(0.5f, 0.1f, -4.5f));
        Kit.Instantiate(data.Items["Dumbbells"], new Vector3(1.5f, 0.1f, -4.5f));

        // ---- home changes ----
        var wardrobe = Kit.Go("Wardrobe", null, new Vector3(-2.5f, 0.9f, -4.6f));
        wardrobe.AddComponent<BoxCollider>().size = new Vector3(1f, 1.8f, 0.6f);
        var outfits = new List<Outfit>();
        // Each outfit gets a body object and a head object, both parented to the player.
        foreach (var name in new[] { "Hoodie", "Pyjamas", "Suit" })
            outfits.Add(new Outfit { outfitName = name, bodyObj = Kit.Go(name + "Body", player), headObj = Kit.Go(name + "Head", player) });
        // The wardrobe is given the same outfit list that the player's CharacterOutfit receives on
        // the next line, so both work on the same Outfit objects.
        wardrobe.AddComponent<Kamod>().Set("_getInteract", Point("WardrobeDoor", wardrobe.transform, new Vector3(0, -0.5f, 0.5f), InteractionType.Default)).outfitList = outfits;
        player.gameObject.AddComponent<CharacterOutfit>().Set("outfits", outfits);

        Kit.Instantiate(data.Items["Paint can"], new Vector3(2.5f, 0.2f, -4.5f));
        var wall = Kit.Go("Wall", null, new Vector3(5.9f, 1f, -1f));
        var paint = Kit.Go("WallPaint", wall.transform);
        // The wall paint is wired by hand rather than through Item, setting the tag, interaction
        // type, points, main object and base score of 5 itself. The renderer to repaint belongs to
        // the wall, not to the paint object.
        paint.tag = "Interactable";
        paint.AddComponent<BoxCollider>().size = new Vector3(0.3f, 1.5f, 2f);
        paint.AddComponent<MeshRenderer>();
        paint.AddComponent<PaintPoint>().Set("reqInteractType", InteractionType.Paining).Set("needInteractPoints", 2f).Set("mainObject", paint)
            .Set("baseScore", 5f).Set("objToPainting", new List<Renderer> { wall.AddComponent<MeshRenderer>() });

        // The chair slot takes its visuals and box prefabs from data.Chairs; no other code here
        // keeps a reference to it.
        Slot("ChairSlot", new Vector3(3.8f, 0.3f, 2.4f), InteractionType.ReplaceChair, data.Chairs);
        var mugs = Slot("MugSlot", new Vector3(-3.1f, 1f, 4.3f), InteractionType.ReplaceMug, data.MugBoxes);
        Kit.Instantiate(data.Items["Armchair box"], new Vector3(3.5f, 0.3f, -4.5f));
        Kit.Instantiate(data.Items["Cat mug box"], new Vector3(-1.5f, 0.3f, -4.5f));
        // The mug slot and the kettle are linked here: there is one mug variant for each mug box,
        // built against the kettle's transform.
        kettle.gameObject.AddComponent<KettleMugVariants>().Set("slot", mugs).Set("kettle", kettle).Set("variants", MugVariants(data, kettle.transform));

        Kit.Instantiate(data.Items["Work box"], new Vector3(4.5f, 0.3f, -4.5f));
        var potPlant = Kit.Go("PlantPot", null, new Vector3(5.4f, 0.3f, -2.2f));
        var stages = new[] { Kit.Go("Sprout", potPlant.transform), Kit.Go("Plant", potPlant.transform), Kit.Go("Flower", potPlant.transform) };
        var mushrooms = new[] { Kit.Go("Mushroom", potPlant.transform), Kit.Go("BigMushroom", potPlant.transform), Kit.Go("MushroomFamily", potPlant.transform) };
        // The seed point accepts only the Seed interaction, while watering uses the default one.
        // The plant and the mushroom each grow through three stage objects.
        potPlant.AddComponent<PlantPot>().Set("plantPoint", Point("PotPlantSeed", potPlant.transform, new Vector3(0, 0.2f, 0.4f), InteractionType.Seed).GetComponent<InteractPoint>())
            .Set("waterPoint", Point("PotWater", potPlant.transform, new Vector3(-0.3f, 0.2f, 0.4f), InteractionType.Default).GetComponent<InteractPoint>())
            .Set("plantStages", stages).Set("mushroomStages", mushrooms);

        // The managers on the game object are wired last, once the plant pot and the kettle they
        // reference exist.
        game.GetComponent<MealManager>().Set("hungerEffect", data.Hungry);
        game.GetComponent<DailyPlansManager>().Set("plantPot", potPlant.GetComponent<PlantPot>()).Set("kettle", kettle);
        game.GetComponent<GameManager>().Set("antiDepressComedownEffect", data.Comedown);
    }

    /// <summary>
    /// The slot's array of Variant entries is filled by reflection, using the nested type found by
    /// name. Each entry gets a visual child named after its id and the matching box prefab. The
    /// replace point sits at the slot's origin, and the drop socket is offset by (-0.8, 0.3, 0.3).
    /// </summary>
    private static FurnitureSlot Slot(string name, Vector3 position, InteractionType type, (string id, FurnitureBox box)[] variants)
    {
        var slot = Kit.Go(name, null, position);
        // Only BindingFlags.NonPublic is passed, so this lookup finds the nested "Variant" type
        // only while it is non-public; otherwise variantType is null.
        var variantType = typeof(FurnitureSlot).GetNestedType("Variant", BindingFlags.NonPublic);
        // Array.CreateInstance builds an array of the nested type itself, so it can be stored in a
        // field of that array type; an object[] would not fit such a field.
        var array = System.Array.CreateInstance(variantType, variants.Length);
        for (int i = 0; i < variants.Length; i++)
        {
            var variant = System.Activator.CreateInstance(variantType);
            // GetField without binding flags finds only public instance fields, so "visual" and
            // "boxPrefab" must be public fields of Variant.
            variantType.GetField("visual").SetValue(variant, Kit.Go(variants[i].id, slot.transform));
            variantType.GetField("boxPrefab").SetValue(variant, variants[i].box);
            array.SetValue(variant, i);
        }
        return slot.AddComponent<FurnitureSlot>().Set("variants", array).Set("materialTarget", null)
            .Set("replacePoint", Point(name + "Replace", slot.transform, Vector3.zero, type).GetComponent<InteractPoint>())
            .Set("dropSocket", Kit.Go(name + "Drop", slot.transform, new Vector3(-0.8f, 0.3f, 0.3f)).transform);
    }

    /// <summary>
    /// Mug boxes and mugs are paired by index. Variant i gets MugBoxes[i].id, Mugs[i] as its coffee
    /// prefab, and a ready visual under the kettle named "Ready" plus that mug's name.
    /// </summary>
    private static System.Array MugVariants(FlatData data, Transform kettle)
    {
        // Both public and non-public flags are given, so the nested type is found whatever its
        // access level.
        var type = typeof(KettleMugVariants).GetNestedType("Variant", BindingFlags.Public | BindingFlags.NonPublic);
        var array = System.Array.CreateInstance(type, data.MugBoxes.Length);
        for (int i = 0; i < array.Length; i++)
        {
            var variant = System.Activator.CreateInstance(type);
            type.GetField("variantId").SetValue(variant, data.MugBoxes[i].id);
            type.GetField("coffeePrefab").SetValue(variant, data.Mugs[i]);
            type.GetField("readyVisual").SetValue(variant, Kit.Go("Ready" + data.Mugs[i].name, kettle));
            array.SetValue(variant, i);
        }
        return array;
    }

    /// <summary>The workout: lift the dumbbells with taps while the pointer stays in the zone.</summary>
    internal static GameObject WorkoutPrefab(StatusEffectDefinition tired) => World.Asset("WorkoutMiniGame", go =>
    {
        // The dummy's Animator gets the workout controller. The same dummy transform serves as
        // both the displayed figure and the root that is shaken.
        var dummy = Kit.Go("WorkoutDummy", go.transform);
        dummy.AddComponent<Animator>().runtimeAnimatorController = FlatData.WorkoutController();
        go.AddComponent<WorkoutMiniGame>().Set("uiPrefab", WorkoutUI()).Set("dummyVisual", dummy.transform).Set("shakeRoot", dummy.transform)
            .Set("tiredEffect", tired);
    });

    /// <summary>
    /// The UI is built once as a named asset, and its WorkoutMiniGameUI component is returned for
    /// the workout prefab's "uiPrefab".
    /// </summary>
    private static WorkoutMiniGameUI WorkoutUI() => World.Asset("WorkoutUI", go =>
    {
        go.AddComponent<RectTransform>();
        var paper = Kit.Rect("Paper", go.transform);
        Image Picture(string name, Transform parent) => Kit.Rect(name, parent).gameObject.AddComponent<Image>();
        // The three round marks are all images on the paper.
        var marks = new[] { Picture("Round1", paper), Picture("Round2", paper), Picture("Round3", paper) };
        var win = Kit.Rect("WinScreen", go.transform);
        Kit.Text(win, "Title", text: "Workout done!");
        var stars = new RectTransform[3];
        // The three result stars are "*" text labels, collected as RectTransforms.
        for (int i = 0; i < 3; i++) stars[i] = Kit.Text(win, "Star" + i, text: "*").rectTransform;
        var record = Kit.Text(win, "Record", text: "New record!").gameObject;
        var zone = Picture("Zone", paper);
        // The target zone is 100 by 30 UI units.
        zone.rectTransform.sizeDelta = new Vector2(100, 30);
        // The countdown sprites are listed in the order 3, 2, 1. The paper is both the single
        // entry of the paper roots and the game paper, and the tap area is a rect on it.
        go.AddComponent<WorkoutMiniGameUI>().Set("fill", Picture("Fill", paper)).Set("zone", zone).Set("pointer", Kit.Rect("Pointer", paper))
            .Set("roundMarks", marks).Set("phaseLabel", Kit.Text(paper, "Phase")).Set("timerLabel", Kit.Text(paper, "Timer"))
            .Set("countdownImage", Picture("Countdown", go.transform)).Set("countdownSprites", new[] { new Sprite { name = "3" }, new Sprite { name = "2" }, new Sprite { name = "1" } })
            .Set("winScreen", win).Set("resultTimer", Kit.Text(win, "Time")).Set("resultStars", stars).Set("recordMark", record)
            .Set("gamePaper", paper).Set("paperRoots", new[] { paper }).Set("tapRoot", Kit.Rect("Tap", paper));
    }).GetComponent<WorkoutMiniGameUI>();
}
