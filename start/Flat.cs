// The flat: the scene where the game is played, with its HUD, managers, player, pause menu,
// intro cutscene and the first things to pick up and use.
using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>The floor's own layer, where unboxed products and cardboard land.</summary>
    private const int GroundLayer = 3;

    /// <summary>
    /// Builds the whole flat in dependency order: the game object and its managers, then the world
    /// and the player, then the HUD pieces the managers are given, and last the feature builders,
    /// each of which is passed the shared data, the game object and the HUD. The data must be
    /// loaded before the apple is placed, because the apple takes the sugar rush and the apple core
    /// from it. The pause menu is built before the day's end, which receives the transform it
    /// returns.
    /// </summary>
    private static void BuildFlat()
    {
        var module = Kit.EventSystem();
        var hud = Kit.Canvas("HUD");
        var game = Kit.Go("Game");
        // The scene variables start with "moneyDecay" at 300; their player reference is filled in
        // further down, once BuildPlayer has made the player.
        var sceneVariables = game.AddComponent<SceneVariables>().Set("moneyDecay", 300f);
        var time = game.AddComponent<TimeManager>();
        var manager = game.AddComponent<GameManager>();
        var ui = game.AddComponent<UIManager>();
        var effects = game.AddComponent<StatusEffectManager>();
        var tutorial = game.AddComponent<TutorialManager>();
        var meals = game.AddComponent<MealManager>();
        var depression = game.AddComponent<DepressionVisuals>();
        game.AddComponent<WorldSaveState>();
        game.AddComponent<DebugKeys>();
        // The camera gets an object of its own rather than a component on the game object.
        Kit.Go("Camera").AddComponent<CameraManager>();

        // ---- world ----
        var floor = Kit.Go("Floor", null, new Vector3(0, -0.5f, 0));
        // The floor's box is 12 wide, 1 high and 10 deep, centred half a unit down, so its top
        // face is at y = 0 and spans x from -6 to 6 and z from -5 to 5.
        floor.layer = GroundLayer;
        floor.AddComponent<BoxCollider>().size = new Vector3(12, 1, 10);
        // Each wall is 0.2 thick and 3 high, centred at y = 1.5, so it stands from 0 to 3. The
        // north wall at z = 5.1 has its inner face at z = 5.0, flush with the floor's edge, and
        // the other three match the same way. The north and south walls are 12.4 long, reaching x
        // = ±6.2, the outer faces of the west and east walls, so the corners are closed.
        foreach (var (name, position, size) in new[] { ("WallNorth", new Vector3(0, 1.5f, 5.1f), new Vector3(12.4f, 3, 0.2f)),
                     ("WallSouth", new Vector3(0, 1.5f, -5.1f), new Vector3(12.4f, 3, 0.2f)), ("WallWest", new Vector3(-6.1f, 1.5f, 0), new Vector3(0.2f, 3, 10.4f)),
                     ("WallEast", new Vector3(6.1f, 1.5f, 0), new Vector3(0.2f, 3, 10.4f)) })
            Kit.Go(name, null, position).AddComponent<BoxCollider>().size = size;
        var player = BuildPlayer(hud.transform);
        // Assigned only now, because the scene variables were created before the player existed.
        sceneVariables.player = player.gameObject;
        var table = Kit.Go("Table", null, new Vector3(2.5f, 0.4f, 1.5f));
        // The table's collider is 0.8 high and centred at y = 0.4, so its top is at y = 0.8. Food
        // placed at y = 0.9 has a 0.1-high collider from MakeFood, which puts its bottom at 0.85,
        // just above the table; its kinematic body keeps it where it is placed.
        table.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.8f, 0.8f);
        // Load reads the data files only on its first call and returns the same instance after
        // that, so building the flat again reuses the same assets.
        var data = FlatData.Load();
        // The sandwich counts as a meal and has no effect and no trash. The apple is a snack that
        // starts the sugar rush and leaves an apple core.
        Food("Sandwich", new Vector3(2.3f, 0.9f, 1.5f), "EatSandwich", 2f, null, null, true);
        Food("Apple", new Vector3(2.8f, 0.9f, 1.5f), "EatSimpleFood", 1f, data.SugarRush, data.AppleCore, false);
        BuildBed(new Vector3(-4f, 0.3f, -3f), hud.transform, player);

        // ---- HUD ----
        var inGame = Kit.Group("InGameUI", hud.transform);
        // The clock and the date sit in the in-game group, so they are shown and hidden with it.
        // The clock's transform is also what the UI manager is given as its shake target.
        var clock = Kit.Text(inGame.transform, "Clock");
        var date = Kit.Text(inGame.transform, "Date");
        var popupPoint = Kit.Rect("TimePopups", inGame.transform);
        var wheelContainer = Kit.Rect("WheelContainer", inGame.transform);
        var happy = BuildHappyPoints(inGame.transform);
        var wheel = BuildWheel(hud.transform);
        var tutorialUI = BuildTutorialUI(inGame.transform);
        var notification = BuildNotification(inGame.transform);
        // The black fade covers the whole HUD and is shared: the UI manager gets it as its screen
        // fade, and the intro gets it as its opening fade.
        var fade = Kit.Stretch(Kit.Rect("ScreenFade", hud.transform)).gameObject.AddComponent<Image>();
        fade.color = Color.black;
        var popup = World.Asset("TimePopup", go => { go.AddComponent<RectTransform>(); go.AddComponent<TextMeshProUGUI>(); });

        // The bar serves as its own container, so the icons it makes from the status icon prefab
        // go under the bar's own transform.
        var bar = Kit.Rect("StatusEffects", inGame.transform).gameObject.AddComponent<StatusEffectsBarUI>();
        bar.Set("manager", effects).Set("container", bar.transform).Set("iconPrefab", StatusIconPrefab());

        ui.Set("wheelOfHappy", wheel).Set("wheelContainer", wheelContainer).Set("happyPointsManager", happy)
            .Set("inGameUI", inGame).Set("screenFade", fade).Set("tutorialUI", tutorialUI)
            .Set("timePopupPrefab", popup).Set("timePopupSpawnPoint", popupPoint).Set("clockShakeTarget", clock.transform)
            .Set("notificationUI", notification);
        time.Set("timeText", clock).Set("dateText", date);

        // The idle HUD is given only the in-game group; the pause menu and the intro window sit
        // outside it.
        var idle = hud.gameObject.AddComponent<IdleHudUI>().Set("idleGroups", new[] { inGame });
        var music = game.AddComponent<DepressionMusic>().Set("musicSource", game.AddComponent<AudioSource>())
            .Set("antiDepressEffect", data.AntiDepressant);
        // The music, the visuals and the game manager all get the same antidepressant definition,
        // so all three follow one effect; the visuals and the game manager also get sleep
        // deprivation.
        depression.Set("antiDepressEffect", data.AntiDepressant).Set("sleepDeprivationEffect", data.SleepDeprivation);

        // ---- data ----
        manager.Set("uIManager", ui).Set("actionDatabase", data.Actions).Set("statusEffects", effects)
            .Set("tutorialManager", tutorial).Set("mealManager", meals).Set("depressionVisuals", depression).Set("depressionMusic", music)
            .Set("antiDepressEffect", data.AntiDepressant).Set("sleepDeprivationEffect", data.SleepDeprivation)
            .Set("playerInteraction", player.GetComponent<PlayerInteractActive>()).Set("bedPosition", Kit.Go("BedPosition", null, new Vector3(-2.9f, 0, -3)).transform);
        // The tutorial gets the same interaction component that BuildPlayer put on the player,
        // just as the game manager does; the bed position handed to the manager is an empty at
        // (-2.9, 0, -3), beside the bed built at (-4, 0.3, -3).
        tutorial.Set("player", player.GetComponent<PlayerInteractActive>());

        // ---- pause ----
        var pause = BuildPause(hud.transform, module, game);

        // ---- the day's end ----
        BuildDay(data, game, hud.transform, happy, player, pause);

        // ---- the phone and the computer ----
        BuildPhone(data, game, hud.transform, player);
        // The computer also gets the snack wrapper, the trash prefab the data made for snacks.
        BuildComputer(data, game, hud.transform, player, data.Wrapper);

        // ---- the household ----
        BuildHousehold(data, game, hud.transform, player);

        // ---- the endings and the world outside ----
        BuildEndings(data, game, hud.transform, player, module);
        BuildWorld(data, game, hud.transform);

        // ---- developer tools: the debug keys (on the game object) and the font preview ----
        BuildFontPreview(hud.transform);

        // ---- intro ----
        BuildIntro(hud.transform, inGame, fade, player);
    }

    /// <summary>
    /// Builds the player: a character controller, data, visuals, an animator running the player
    /// controller, the hands, two hold sockets and a child trigger zone that finds what is in
    /// reach. It returns the transform, and callers fetch the components from it by type.
    /// </summary>
    private static Transform BuildPlayer(Transform hud)
    {
        var player = Kit.Go("Player");
        player.tag = "Player";
        var body = Kit.Go("Body", player.transform);
        var controller = player.AddComponent<CharacterController>();
        player.AddComponent<PlayerData>();
        var move = player.AddComponent<PlayerController>();
        var visual = player.AddComponent<PlayerVisual>();
        var animator = player.AddComponent<Animator>();
        // PlayerController builds a new controller on every call; it is not cached with the rest
        // of the data.
        animator.runtimeAnimatorController = FlatData.PlayerController();
        var hands = player.AddComponent<PlayerInteractActive>();
        // Both sockets are a metre up: the small one off to the side and ahead at (0.3, 1, 0.3),
        // the big one straight ahead at (0, 1, 0.4). Both are handed to the hands below.
        var small = Kit.Go("SmallSocket", player.transform, new Vector3(0.3f, 1f, 0.3f));
        var big = Kit.Go("BigSocket", player.transform, new Vector3(0, 1f, 0.4f));
        var zone = Kit.Go("InteractZone", player.transform);
        zone.layer = 2; // Ignore Raycast
        var trigger = zone.AddComponent<SphereCollider>();
        // The sphere has a radius of 1.2 around a point 0.8 up, so it reaches from 0.4 below the
        // player's origin to 2.0 above it. Food on the table at y = 0.9 is inside it once the
        // player is within about 1.2 of it horizontally.
        trigger.isTrigger = true; trigger.radius = 1.2f; trigger.center = new Vector3(0, 0.8f, 0);
        var zoneBody = zone.AddComponent<Rigidbody>();
        // Unity reports trigger contacts only when one of the two colliders has a Rigidbody. A
        // kinematic body without gravity gives the zone one without physics moving it, so it
        // simply follows the player as a child.
        zoneBody.isKinematic = true; zoneBody.useGravity = false;
        var interact = zone.AddComponent<PlayerInteract>();
        var prompts = Kit.Rect("Prompts", hud);
        // The prompts rect sits on the HUD and is the canvas that the prompt instances are placed
        // under.
        interact.Set("interactUIPrefab", PromptPrefab()).Set("interactCanvas", prompts.gameObject);
        visual.Set("controller", controller).Set("body", body.transform);
        hands.Set("_interact", interact).Set("_playerData", player.GetComponent<PlayerData>()).Set("_animator", animator)
            .Set("_smallSocket", small).Set("_bigSocket", big);
        return player.transform;
    }

    /// <summary>
    /// The prompt asset is made by World.Asset from the callback; InteractUI is given the fill
    /// image child and the canvas group of the same object.
    /// </summary>
    private static GameObject PromptPrefab() => World.Asset("InteractPrompt", go =>
    {
        go.AddComponent<RectTransform>();
        var group = go.AddComponent<CanvasGroup>();
        var fill = Kit.Rect("Fill", go.transform).gameObject.AddComponent<Image>();
        go.AddComponent<InteractUI>().Set("fillImage", fill).Set("group", group);
    });

    /// <summary>
    /// Places food at the given spot with no parent and leaves the rest to MakeFood, which the
    /// shop's delivered food also uses.
    /// </summary>
    private static GameObject Food(string name, Vector3 position, string actionId, float points, StatusEffectDefinition effect, GameObject trash, bool meal)
    {
        var food = Kit.Go(name, null, position);
        MakeFood(food, actionId, points, effect, trash, meal);
        return food;
    }

    /// <summary>Food that is picked up and eaten from the hand (Use with nothing in front), in the
    /// flat or as a prefab the shop delivers; a meal is counted by the meal manager, a snack is not.</summary>
    internal static void MakeFood(GameObject food, string actionId, float points, StatusEffectDefinition effect, GameObject trash, bool meal)
    {
        // The Interactable tag and the small kinematic box let the player's trigger zone find the
        // food while it stays where it was put.
        food.tag = "Interactable";
        food.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.1f, 0.2f);
        food.AddComponent<Rigidbody>().isKinematic = true;
        food.AddComponent<MeshRenderer>();
        food.AddComponent<FoodItem>();
        // The duration copies the effect's own minutes, or 0 when there is no effect: for the
        // apple's sugar rush that is 30 game minutes. The trigger "trEat" is the one the player's
        // animator uses to go from idle to Eat.
        food.AddComponent<SimpleFood>().Set("reqInteractType", InteractionType.Default).Set("mainObject", food)
            .Set("needInteractPoints", points).Set("baseScore", 5f).Set("HasSoloUse", true).Set("AnimationTrigger", "trEat")
            .Set("HoldType", HoldType.Small).Set("HoldSoc", HoldSocket.Small).Set("usingInteractType", InteractionType.Eatable)
            .Set("foodActionId", actionId).Set("countsAsMeal", meal).Set("trashPrefab", trash)
            .Set("consumptionEffect", effect).Set("effectDurationMinutes", effect != null ? effect.durationMinutes : 0);
    }

    /// <summary>The font preview: F6 and F7 step through the languages of its profiles.</summary>
    private static void BuildFontPreview(Transform hud)
    {
        // Each of the three panels gets three texts named after it, such as "PaperTitle",
        // "PaperBody" and "PaperSample". All nine texts go directly under the same root as the
        // header and the footer.
        var root = Kit.Rect("FontPreview", hud);
        var tester = root.gameObject.AddComponent<LanguageFontTester>();
        tester.header = Kit.Text(root, "FontHeader");
        tester.footer = Kit.Text(root, "FontReport");
        tester.miniSmallText = Kit.Text(root, "SmallSample");
        foreach (var (panel, name) in new[] { (tester.ordinaryPanel, "Ordinary"), (tester.paperPanel, "Paper"), (tester.computerPanel, "Computer") })
        {
            panel.title = Kit.Text(root, name + "Title");
            panel.body = Kit.Text(root, name + "Body");
            panel.sample = Kit.Text(root, name + "Sample");
        }
    }

    /// <summary>
    /// Makes ten slots, Point0 to Point9. Each is a base image with Happy, Broken and Flash images
    /// on top of it. The manager is given the slots' parent, not a list of the slots.
    /// </summary>
    private static HappyPointsManager BuildHappyPoints(Transform parent)
    {
        var root = Kit.Rect("HappyPoints", parent);
        var slots = Kit.Rect("Slots", root);
        for (int i = 0; i < 10; i++)
        {
            var slot = Kit.Rect("Point" + i, slots);
            slot.gameObject.AddComponent<Image>();
            slot.gameObject.AddComponent<HappyPoint>().Set("happy", Kit.Rect("Happy", slot).gameObject.AddComponent<Image>().gameObject)
                .Set("broken", Kit.Rect("Broken", slot).gameObject.AddComponent<Image>().gameObject).Set("whiteFlash", Kit.Rect("Flash", slot).gameObject.AddComponent<Image>());
        }
        return root.gameObject.AddComponent<HappyPointsManager>().Set("pointsSlots", slots.gameObject);
    }

    /// <summary>
    /// The local Fill makes each colour's image under the wheel body. The pointer and the modifier
    /// icon go under the visual instead, beside the body rather than inside it.
    /// </summary>
    private static MiniWheelOfHappy BuildWheel(Transform parent)
    {
        var root = Kit.Rect("MiniWheel", parent);
        var visual = Kit.Rect("Wheel", root);
        var wheelBody = Kit.Rect("Body", visual);
        Image Fill(string name) => Kit.Rect(name, wheelBody).gameObject.AddComponent<Image>();
        var pointer = Kit.Rect("Pointer", visual);
        return root.gameObject.AddComponent<MiniWheelOfHappy>().Set("greenFillImage", Fill("Green")).Set("goldFillImage", Fill("Gold"))
            .Set("redFillImage", Fill("Red")).Set("wheelBody", wheelBody).Set("_wheelVisual", visual.gameObject).Set("pointer", pointer)
            .Set("modifierIcon", Kit.Rect("Modifier", visual).gameObject.AddComponent<Image>());
    }

    /// <summary>
    /// Returns the tutorial component with its own group and one hint label.
    /// </summary>
    private static TutorialUI BuildTutorialUI(Transform parent)
    {
        var group = Kit.Group("Tutorial", parent);
        var label = Kit.Text(group.transform, "Hint");
        return group.gameObject.AddComponent<TutorialUI>().Set("group", group).Set("label", label);
    }

    /// <summary>
    /// Returns the notification component with its group and the text of the thought it shows.
    /// </summary>
    private static NotificationUI BuildNotification(Transform parent)
    {
        var group = Kit.Group("Notification", parent);
        var text = Kit.Text(group.transform, "Thought");
        return group.gameObject.AddComponent<NotificationUI>().Set("notificationGroup", group).Set("notificationText", text);
    }

    /// <summary>
    /// The icon prefab has three images and a canvas group; its own transform is the visual root.
    /// It returns the component on the asset, which the status effect bar takes as its prefab.
    /// </summary>
    private static StatusEffectIconUI StatusIconPrefab() => World.Asset("StatusIcon", go =>
    {
        go.AddComponent<RectTransform>();
        var group = go.AddComponent<CanvasGroup>();
        var icon = Kit.Rect("Icon", go.transform).gameObject.AddComponent<Image>();
        var frame = Kit.Rect("Frame", go.transform).gameObject.AddComponent<Image>();
        var fill = Kit.Rect("Duration", go.transform).gameObject.AddComponent<Image>();
        go.AddComponent<StatusEffectIconUI>().Set("iconImage", icon).Set("frameImage", frame).Set("durationFill", fill)
            .Set("canvasGroup", group).Set("visualRoot", go.transform);
    }).GetComponent<StatusEffectIconUI>();

    /// <summary>
    /// Builds the pause menu's main page, its settings page and a save dialog, then puts a pause
    /// controller on the game object. The menu is given four of the six buttons; Main menu and Quit
    /// are made but not stored. It returns the main page's transform.
    /// </summary>
    private static Transform BuildPause(Transform hud, UnityEngine.InputSystem.UI.InputSystemUIInputModule module, GameObject game)
    {
        var root = Kit.Group("PauseMenu", hud);
        var menu = root.gameObject.AddComponent<PauseMenuUI>();
        var main = Kit.Rect("MainPage", root.transform);
        var resume = Kit.Button(main, "Resume", "menu.resume", menu, "Resume");
        var settings = Kit.Button(main, "Settings", "menu.settings", menu, "OpenSettings");
        var restart = Kit.Button(main, "RestartDay", "menu.restart_day", menu, "RestartDay");
        var rewind = Kit.Button(main, "RewindDays", "menu.rewind_days", menu, "RewindDays");
        Kit.Button(main, "MainMenu", "menu.main_menu", menu, "MainMenu");
        Kit.Button(main, "Quit", "menu.quit", menu, "Quit");

        var (page, volume) = Kit.SettingsPage(root.transform, menu);

        var dialogGroup = Kit.Group("SaveDialog", root.transform);
        var dialog = dialogGroup.gameObject.AddComponent<SaveMenuDialog>();
        // Confirm and cancel get no handler here; the dialog is given the buttons and the text
        // labels inside them.
        var confirm = Kit.Button(dialogGroup.transform, "Confirm", null);
        var cancel = Kit.Button(dialogGroup.transform, "Cancel", null);
        dialog.Set("panel", dialogGroup).Set("title", Kit.Text(dialogGroup.transform, "DialogTitle"))
            .Set("message", Kit.Text(dialogGroup.transform, "DialogMessage"))
            .Set("confirmLabel", confirm.GetComponentInChildren<TMP_Text>()).Set("cancelLabel", cancel.GetComponentInChildren<TMP_Text>())
            .Set("confirmButton", confirm).Set("cancelButton", cancel);
        // The dialog starts hidden.
        dialogGroup.gameObject.SetActive(false);

        menu.Set("root", root).Set("mainPage", main.gameObject).Set("settingsPage", page.gameObject).Set("uiInputModule", module)
            .Set("resumeButton", resume).Set("settingsButton", settings).Set("restartDayButton", restart)
            .Set("rewindDaysButton", rewind).Set("saveDialog", dialog).Set("masterVolume", volume);
        // The controller gets the menu and the MainMenu scene.
        game.AddComponent<PauseController>().Set("menu", menu).Set("mainMenuScene", MainMenu);
        return main;
    }

    /// <summary>
    /// Builds the intro window, its paper prefab and the "FIRED" stamp, plus a two-second timeline
    /// whose signals call the cutscene's RevealFromFade and StartGame.
    /// </summary>
    private static void BuildIntro(Transform hud, CanvasGroup inGame, Image fade, Transform player)
    {
        var window = Kit.Group("Intro", hud);
        var intro = window.gameObject.AddComponent<StartingCutscene>();
        var papers = Kit.Rect("Papers", window.transform);
        var fired = Kit.Rect("Fired", window.transform);
        Kit.Text(fired, "FiredLabel", text: "FIRED");
        var paper = World.Asset("Paper", go =>
        {
            go.AddComponent<RectTransform>();
            Kit.Rect("Paper_Image", go.transform).gameObject.AddComponent<Image>();
            Kit.Rect("Stamp", go.transform).gameObject.AddComponent<Image>();
        }).GetComponent<RectTransform>();

        // The timeline that follows the office scene: its signals hand the flat to the player.
        var director = Kit.Go("IntroTimeline").AddComponent<PlayableDirector>();
        // Because play on awake is off, the timeline waits until the cutscene, which gets it as
        // nextCutscene, starts it.
        director.playOnAwake = false;
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        timeline.fixedDuration = 2.0;
        var startGame = ScriptableObject.CreateInstance<SignalAsset>();
        var reveal = ScriptableObject.CreateInstance<SignalAsset>();
        // The reveal is at 1.0 s and the start at 1.5 s of the fixed 2 s timeline, so the flat
        // shows half a second before control is handed over.
        timeline.signals.Add((1.0, reveal));
        timeline.signals.Add((1.5, startGame));
        director.playableAsset = timeline;
        var receiver = director.gameObject.AddComponent<SignalReceiver>();
        // Persistent listeners call the cutscene's methods by name; the receiver maps each signal
        // to its event.
        var onReveal = new UnityEngine.Events.UnityEvent(); onReveal.AddPersistentListener(intro, "RevealFromFade");
        var onStart = new UnityEngine.Events.UnityEvent(); onStart.AddPersistentListener(intro, "StartGame");
        receiver.AddReaction(reveal, onReveal);
        receiver.AddReaction(startGame, onStart);

        // The cutscene plays on start with 3 s of paperwork. After the intro it destroys the
        // window and the timeline's object, both of which this method created.
        intro.Set("paperPrefab", paper).Set("papersContainer", papers).Set("firedStamp", fired).Set("gameplayUI", inGame)
            .Set("playerVisual", player.GetComponent<PlayerVisual>()).Set("playerController", player.GetComponent<PlayerController>())
            .Set("openingFade", fade).Set("nextCutscene", director).Set("playOnStart", true)
            .Set("paperworkDuration", 3f).Set("destroyAfterIntro", new[] { window.gameObject, director.gameObject });
    }
}
