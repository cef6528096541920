// The endings of the flat: the route scores, a cutscene for each ending (a timeline whose signals
// shake the camera, fade the lighting and show the results), the results with their statistics,
// trophies, collection and credits, the depression game over with its own cutscene, and the
// fallback ending card.
using System.Collections.Generic;
using System.Reflection;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// Eleven ending ids, in this order. Each index here is also the index of that ending's scene
    /// in the controller's array built by BuildEndings.
    /// </summary>
    private static readonly string[] EndingIds =
        { "debt", "fallback", "work", "work_medium", "work_good", "alcohol", "gambling", "overeating", "cathub", "drugs", "medication" };

    /// <summary>
    /// Creates the endings manager, the results screen, the lighting manager, one cutscene per
    /// ending, the depression game over and the ending card. All are then handed to GameManager,
    /// UIManager and MealManager. Several lookups use GetComponent or FindAnyObjectByType; both
    /// return null when nothing is found, so those fields stay empty unless the objects were built
    /// earlier.
    /// </summary>
    private static void BuildEndings(FlatData data, GameObject game, Transform hud, Transform player,
        UnityEngine.InputSystem.UI.InputSystemUIInputModule module)
    {
        var manager = game.GetComponent<GameManager>();
        var ui = game.GetComponent<UIManager>();
        var endings = game.AddComponent<EndingsManager>().Set("definition", data.Endings);
        var results = BuildResults(hud, module);
        var lighting = Kit.Go("Lighting").AddComponent<EnvironmentLightingManager>();

        // ---- a cutscene for each ending ----
        var sceneType = typeof(EndingCutsceneController).GetNestedType("EndingScene", BindingFlags.NonPublic);
        // EndingScene is a non-public nested type, so the array is made with Array.CreateInstance.
        // Each element is filled through reflection by field name.
        var scenes = System.Array.CreateInstance(sceneType, EndingIds.Length);
        var cutscenes = game.AddComponent<EndingCutsceneController>();
        for (int i = 0; i < EndingIds.Length; i++)
        {
            var stage = Kit.Go("Ending_" + EndingIds[i], null, new Vector3(0, 0, -1));
            var director = stage.AddComponent<PlayableDirector>();
            // With playOnAwake off, a cutscene starts only when its director is played.
            director.playOnAwake = false;
            // Each ending gets the same three signals: camera shake at 0.5 s, lighting fade at 1.0
            // s and results at 3.0 s. Each calls the method of the same name on the cutscene
            // controller.
            var signals = new List<(double, string, Object, string)>
            {
                (0.5, "ShakeCamera", cutscenes, "ShakeCamera"), (1.0, "FadeEndingLighting", cutscenes, "FadeEndingLighting"), (3.0, "ShowResults", cutscenes, "ShowResults")
            };
            // Gambling, drugs, cathub and medication each add one component to their stage and a
            // 0.3 s signal that calls it, so it fires before the shared shake.
            if (EndingIds[i] == "gambling") signals.Add((0.3, "CasinoSound", stage.AddComponent<CasinoEndingAudio>(), "PlayRandomResultSound"));
            if (EndingIds[i] == "drugs") signals.Add((0.3, "Twitch", stage.AddComponent<DrugEndingAudio>(), "PlayTwitchSound"));
            if (EndingIds[i] == "cathub") signals.Add((0.3, "Keyboard", stage.AddComponent<ShutInEndingAudio>(), "PlayKeyboardSound"));
            if (EndingIds[i] == "medication") signals.Add((0.3, "Breath", stage.AddComponent<CutsceneBreathingTremor>(), "PlayBreathTremor"));
            // The alcohol ending uses any BathWaterFeedback in the scene, adding a splash at 0.8 s
            // and pointing it at this director. If none is found, the alcohol timeline keeps only
            // the three shared signals.
            if (EndingIds[i] == "alcohol" && Object.FindAnyObjectByType<BathWaterFeedback>() is BathWaterFeedback water)
            {
                signals.Add((0.8, "Splash", water, "PlaySplash"));
                water.Set("director", director);
            }
            // Every ending timeline is 4.0 s long, so the results signal at 3.0 s falls inside it.
            director.playableAsset = Timeline(director, 4.0, signals);
            var scene = System.Activator.CreateInstance(sceneType);
            sceneType.GetField("endingId").SetValue(scene, EndingIds[i]);
            sceneType.GetField("director").SetValue(scene, director);
            sceneType.GetField("visual").SetValue(scene, Kit.Go("Set", stage.transform));
            // Every ending uses lighting preset 1 and takes its lighting from a signal.
            sceneType.GetField("lightingPreset").SetValue(scene, 1);
            sceneType.GetField("lightingFromSignal").SetValue(scene, true);
            scenes.SetValue(scene, i);
        }
        cutscenes.Set("endings", scenes).Set("resultsUI", results).Set("uiManager", ui).Set("environmentLighting", lighting)
            .Set("sleepTransition", Object.FindAnyObjectByType<SleepTransitionUI>()).Set("fatigueManager", game.GetComponent<FatigueManager>())
            .Set("cleanlinessManager", game.GetComponent<CleanlinessManager>()).Set("depressionVisuals", game.GetComponent<DepressionVisuals>())
            .Set("depressionMusic", game.GetComponent<DepressionMusic>()).Set("alcoholScreenEffect", Object.FindAnyObjectByType<AlcoholScreenEffect>())
            .Set("hiddenObjects", new GameObject[0]).Set("calendarRollDuration", 2f);

        // ---- the depression game over ----
        var overStage = Kit.Go("GameOverCutscene", null, new Vector3(-3, 0, -2));
        var overDirector = overStage.AddComponent<PlayableDirector>();
        overDirector.playOnAwake = false;
        var over = overStage.AddComponent<GameOverCutscene>();
        // The game-over timeline is 4.0 s: fade to black at 0.5, fade from black at 1.5, sound at
        // 2.0 and credits at 3.0.
        overDirector.playableAsset = Timeline(overDirector, 4.0, new List<(double, string, Object, string)>
        {
            (0.5, "FadeToBlack", over, "FadeToBlack"), (1.5, "FadeFromBlack", over, "FadeFromBlack"), (2.0, "PlaySound", over, "PlaySound"), (3.0, "StartCredits", over, "StartCredits")
        });
        var overFade = Kit.Stretch(Kit.Rect("GameOverFade", hud)).gameObject.AddComponent<Image>();
        overFade.color = new Color(0, 0, 0, 0);
        over.Set("director", overDirector).Set("resultsUI", results).Set("endingsManager", endings).Set("cutsceneFade", overFade);
        // Added to the player itself and disabled. It moves the player's child named "Body" (Find
        // returns null if there is none) with no animator, and GameOverController uses it as the
        // approach movement.
        var walker = player.gameObject.AddComponent<DummyMovement>().Set("model", player.Find("Body")).Set("animator", null);
        walker.enabled = false;
        // A single ending point, the Spot child of the game-over stage.
        var gameOver = game.AddComponent<GameOverController>().Set("endingPoints", new[] { Kit.Go("Spot", overStage.transform).transform })
            .Set("cutsceneDirector", overDirector).Set("cutscenePresentation", over).Set("approachMovement", walker)
            .Set("uiManager", ui).Set("depressionVisuals", game.GetComponent<DepressionVisuals>()).Set("depressionMusic", game.GetComponent<DepressionMusic>())
            .Set("alcoholScreenEffect", Object.FindAnyObjectByType<AlcoholScreenEffect>()).Set("hiddenObjects", new GameObject[0])
            .Set("faceAnimator", null).Set("facePhoto", null).Set("fatigueManager", game.GetComponent<FatigueManager>());

        // ---- the card shown when an ending has no cutscene ----
        var card = Kit.Group("EndingCard", hud);
        card.alpha = 0f;
        // The card is both root and content of DemoEndUI. It shares the results screen and the
        // endings manager with the cutscenes.
        var demo = card.gameObject.AddComponent<DemoEndUI>().Set("root", card.gameObject).Set("content", card).Set("endingTitle", Kit.Text(card.transform, "EndingTitle"))
            .Set("continueHint", Kit.Text(card.transform, "Continue", text: "Press Use to continue").gameObject).Set("resultsUI", results)
            .Set("endingsManager", endings).Set("mainMenuScene", MainMenu).Set("uiInputModule", module);

        ui.Set("demoEndUI", demo);
        game.GetComponent<MealManager>().Set("endingsManager", endings);
        manager.Set("endingsManager", endings).Set("endingCutscenes", cutscenes).Set("gameOverController", gameOver);
    }

    /// <summary>A timeline of the given length whose signals call a method of a scene object.</summary>
    private static TimelineAsset Timeline(PlayableDirector director, double length, List<(double time, string name, Object target, string method)> signals)
    {
        // The timeline's duration is fixed at the given length rather than taken from its content.
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        timeline.fixedDuration = length;
        // Each call adds one more SignalReceiver to the director's object.
        var receiver = director.gameObject.AddComponent<SignalReceiver>();
        foreach (var (time, name, target, method) in signals)
        {
            var signal = ScriptableObject.CreateInstance<SignalAsset>();
            signal.name = name;
            timeline.signals.Add((time, signal));
            var reaction = new UnityEvent();
            // Reactions call the target's method by name; the signal's name only identifies the
            // asset.
            reaction.AddPersistentListener(target, method);
            receiver.AddReaction(signal, reaction);
        }
        return timeline;
    }

    /// <summary>The results: the title and period, statistics rows, the trophy and the collection, the
    /// favourite food and a fact, and the buttons (main menu, credits, restart the saved day).</summary>
    private static EndingResultsUI BuildResults(Transform hud, UnityEngine.InputSystem.UI.InputSystemUIInputModule module)
    {
        var root = Kit.Rect("EndingResults", hud);
        var page = Kit.Group("ResultsPage", root);
        var heading = Kit.Group("Heading", page.transform);
        var report = Kit.Rect("Report", page.transform);
        // StatisticRow is non-public, so five rows are made by reflection, each in its own group
        // with a label, a value and a flash image.
        var rowType = typeof(EndingResultsUI).GetNestedType("StatisticRow", BindingFlags.NonPublic);
        var rows = System.Array.CreateInstance(rowType, 5);
        for (int i = 0; i < rows.Length; i++)
        {
            var group = Kit.Group("Row" + i, report);
            var row = System.Activator.CreateInstance(rowType);
            rowType.GetField("group").SetValue(row, group);
            rowType.GetField("label").SetValue(row, Kit.Text(group.transform, "Statistic"));
            rowType.GetField("value").SetValue(row, Kit.Text(group.transform, "Value"));
            rowType.GetField("flash").SetValue(row, Kit.Rect("Flash", group.transform).gameObject.AddComponent<Image>());
            rows.SetValue(row, i);
        }
        var details = Kit.Group("Details", report);
        var buttons = Kit.Group("Buttons", page.transform);
        var credits = Kit.Group("CreditsPage", root);
        Kit.Text(credits.transform, "CreditsTitle", "credits.title");
        Kit.Text(credits.transform, "CreditsText", text: "Made by the flat's team");
        var dialogGroup = Kit.Group("ResultsDialog", root);
        // The confirm and cancel labels given to the dialog are the TMP_Text children these
        // buttons were created with.
        var confirm = Kit.Button(dialogGroup.transform, "Confirm", null);
        var cancel = Kit.Button(dialogGroup.transform, "Cancel", null);
        var dialog = dialogGroup.gameObject.AddComponent<SaveMenuDialog>().Set("panel", dialogGroup).Set("title", Kit.Text(dialogGroup.transform, "DialogTitle"))
            .Set("message", Kit.Text(dialogGroup.transform, "DialogMessage")).Set("confirmLabel", confirm.GetComponentInChildren<TMP_Text>())
            .Set("cancelLabel", cancel.GetComponentInChildren<TMP_Text>()).Set("confirmButton", confirm).Set("cancelButton", cancel);
        var exit = Kit.Stretch(Kit.Rect("ExitFade", root)).gameObject.AddComponent<Image>();
        // Main menu, credits and restart-day buttons share the Buttons group, while the back
        // button sits on the credits page.
        var results = root.gameObject.AddComponent<EndingResultsUI>().Set("resultsPage", page).Set("darkFade", Kit.Stretch(Kit.Rect("DarkFade", root)).gameObject.AddComponent<Image>())
            .Set("creditsPage", credits).Set("heading", heading).Set("buttons", buttons).Set("endingTitle", Kit.Text(heading.transform, "EndingTitle"))
            .Set("titleUnderline", Kit.Rect("Underline", heading.transform)).Set("reportPanel", report).Set("period", Kit.Text(report, "Period"))
            .Set("trophyIcon", Kit.Rect("Trophy", report).gameObject.AddComponent<Image>()).Set("newTrophyLabel", Kit.Text(report, "NewTrophy"))
            .Set("collectionLabel", Kit.Text(report, "Collection")).Set("rows", rows).Set("details", details)
            .Set("favoriteLabel", Kit.Text(details.transform, "Favourite")).Set("favoriteValue", Kit.Text(details.transform, "FavouriteFood"))
            .Set("fact", Kit.Text(details.transform, "Fact")).Set("uiInputModule", module)
            .Set("mainMenuButton", Kit.Button(buttons.transform, "ResultsMainMenu", "menu.main_menu")).Set("creditsButton", Kit.Button(buttons.transform, "Credits", "credits.title"))
            .Set("creditsBackButton", Kit.Button(credits.transform, "CreditsBack", "menu.back")).Set("exitFade", exit)
            .Set("restartDayButton", Kit.Button(buttons.transform, "ResultsRestartDay", "menu.restart_day")).Set("saveDialog", dialog);
        return results;
    }
}
