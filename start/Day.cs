// The day in the flat: the bed's sleep with its eyes and info panel, the daily report, the sleep
// transition calendar, fatigue with the stay-awake game and the energy bar, the daily plans with
// habits and vacation picks (HUD and pause sheets), and the room's cleanliness with the broom.
using System.Collections;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>The bed with its sleep point, the sleeping dummy and its poses, the bed camera and
    /// the sleep meter with its info panel and eyes.</summary>
    private static Bed BuildBed(Vector3 position, Transform hud, Transform player)
    {
        // A solid 1.4 by 0.6 by 2 box. The sleep point's box above it (1.4 by 0.4 by 2) keeps the
        // collider's default non-trigger setting.
        var bed = Kit.Go("Bed", null, position);
        bed.AddComponent<BoxCollider>().size = new Vector3(1.4f, 0.6f, 2f);
        var point = Kit.Go("SleepPoint", bed.transform, new Vector3(0, 0.4f, 0));
        point.tag = "Interactable";
        point.AddComponent<BoxCollider>().size = new Vector3(1.4f, 0.4f, 2f);
        // The same InteractPoint settings Point gives: Default type, 1 interaction point, itself
        // as main object, base score 5.
        point.AddComponent<InteractPoint>().Set("reqInteractType", InteractionType.Default).Set("needInteractPoints", 1f)
            .Set("mainObject", point).Set("baseScore", 5f);
        var camera = Kit.Go("BedCamera", bed.transform);
        // The bed camera and the sleeping dummy both start inactive.
        camera.SetActive(false);
        var dummy = Kit.Go("SleepDummy", bed.transform);
        dummy.SetActive(false);
        var poses = Kit.Go("DummyPositions", bed.transform);
        // Three poses spaced 0.2 apart along x: i = 0, 1, 2 gives x = -0.2, 0, 0.2, each 0.5 up.
        for (int i = 0; i < 3; i++) Kit.Go("Pose" + i, poses.transform, new Vector3(0.2f * (i - 1), 0.5f, 0));

        var sleepUI = Kit.Group("SleepUI", hud);
        // The sleep meter starts fully transparent. Its fill image and SleepInfoUI both live on
        // this group.
        sleepUI.alpha = 0f;
        var fill = Kit.Rect("SleepFill", sleepUI.transform).gameObject.AddComponent<Image>();
        var info = sleepUI.gameObject.AddComponent<SleepInfoUI>().Set("currentTimeText", Kit.Text(sleepUI.transform, "Now"))
            .Set("habitualSleepTimeText", Kit.Text(sleepUI.transform, "Usual")).Set("sleepChanceText", Kit.Text(sleepUI.transform, "Chance"))
            .Set("tapText", Kit.Text(sleepUI.transform, "Tap"));
        // Besides the meter, the bed gets the player's PlayerVisual, its own eyes overlay named
        // "SleepEyes" and a power of 1.
        return bed.AddComponent<Bed>().Set("_sleepInteract", point).Set("playerVisual", player.GetComponent<PlayerVisual>())
            .Set("sleepDummy", dummy).Set("dummyPositions", poses.transform).Set("bedCamera", camera).Set("sleepFill", fill)
            .Set("sleepUI", sleepUI).Set("sleepInfoUI", info).Set("sleepEyes", Eyes(hud, "SleepEyes")).Set("power", 1f);
    }

    /// <summary>
    /// Each call makes a new transparent group on the HUD with two RectMask2D children, Eye1 and
    /// Eye2. A SleepEyes receives both masks, a maxEyeOpened of 540 and the group as its canvas.
    /// The three calls in this document (SleepEyes, WikiEyes, TiredEyes) therefore give three
    /// separate overlays.
    /// </summary>
    private static SleepEyes Eyes(Transform hud, string name)
    {
        var group = Kit.Group(name, hud);
        group.alpha = 0f;
        RectMask2D Eye(string eye) => Kit.Rect(eye, group.transform).gameObject.AddComponent<RectMask2D>();
        return group.gameObject.AddComponent<SleepEyes>().Set("eye1", Eye("Eye1")).Set("eye2", Eye("Eye2"))
            .Set("maxEyeOpened", 540f).Set("_canvasVisible", group);
    }

    /// <summary>The day's end: report, calendar, fatigue, plans and cleanliness, joined to the game manager.</summary>
    private static void BuildDay(FlatData data, GameObject game, Transform hud, HappyPointsManager happy, Transform player, Transform pauseRoot)
    {
        var manager = game.GetComponent<GameManager>();

        // ---- daily report ----
        var report = Kit.Go("DailyReport", hud).AddComponent<DailyReport>();
        var panel = Kit.Rect("ReportPanel", report.transform);
        var rows = Kit.Rect("Categories", panel);
        rows.gameObject.AddComponent<VerticalLayoutGroup>();
        // The category template holds an icon, name and score texts, plus a DailyCategory with
        // red, gray and green for bad, neutral and good. The report itself gets the same three
        // colours.
        var category = World.Asset("ReportCategory", go =>
        {
            go.AddComponent<RectTransform>();
            Kit.Rect("Icon", go.transform).gameObject.AddComponent<Image>();
            Kit.Text(go.transform, "Name");
            Kit.Text(go.transform, "Score");
            go.AddComponent<DailyCategory>().Set("badColor", Color.red).Set("neutralColor", Color.gray).Set("goodColor", Color.green);
        });
        var icon = Kit.Rect("DayResult", panel).gameObject.AddComponent<Image>();
        // The panel serves both as the report panel and as the feedback paper, and the
        // DailyReportVFX is added onto it.
        report.Set("reportPanel", panel).Set("categoryPrefab", category).Set("categoryContainer", rows)
            .Set("totalScore", Kit.Text(panel, "Total")).Set("happyPointsManager", happy).Set("monthCount", Kit.Text(panel, "Month"))
            .Set("jobChance", Kit.Text(panel, "JobOdds")).Set("categoryList", data.Categories).Set("dayResultIcon", icon)
            .Set("dayResultText", Kit.Text(panel, "Verdict")).Set("happyModifierText", Kit.Text(panel, "HappyModifier"))
            .Set("badColor", Color.red).Set("neutralColor", Color.gray).Set("goodColor", Color.green)
            .Set("feedbackPaper", panel).Set("feedback", panel.gameObject.AddComponent<DailyReportVFX>());
        panel.gameObject.SetActive(false);

        // ---- the calendar between the days ----
        var calendar = Kit.Group("SleepTransition", hud);
        calendar.alpha = 0f;
        // Local helper: a text in the given group, placed at vertical offset y.
        TMP_Text Label(RectTransform group, string name, float y)
        {
            var text = Kit.Text(group, name);
            text.rectTransform.anchoredPosition = new Vector2(0, y);
            return text;
        }
        // The day and month groups each sit inside a parent rect of their own. The old labels are
        // at y 0 and the new ones at y -60, so each new value starts 60 units below the old.
        var dayGroup = Kit.Rect("Day", Kit.Rect("DayMask", calendar.transform));
        var monthGroup = Kit.Rect("Month", Kit.Rect("MonthMask", calendar.transform));
        var transition = calendar.gameObject.AddComponent<SleepTransitionUI>().Set("canvasGroup", calendar)
            .Set("clock", Kit.Text(calendar.transform, "Clock")).Set("dayOld", Label(dayGroup, "DayOld", 0)).Set("dayNew", Label(dayGroup, "DayNew", -60))
            .Set("monthOld", Label(monthGroup, "MonthOld", 0)).Set("monthNew", Label(monthGroup, "MonthNew", -60))
            .Set("dayGroup", dayGroup).Set("monthGroup", monthGroup);

        // ---- fatigue ----
        var tap = Kit.Group("StayAwakeTap", hud);
        // The stay-awake game gets its own eyes overlay, "TiredEyes", and the tap group with its
        // text.
        var stayAwake = tap.gameObject.AddComponent<StayAwakeMiniGame>().Set("sleepEyes", Eyes(hud, "TiredEyes"))
            .Set("tapGroup", tap).Set("tapText", Kit.Text(tap.transform, "Tap"));
        // The FatigueManager is added here, and BuildComputer and BuildEndings later look it up
        // with GetComponent. It takes the player's data, controller and interaction components.
        var fatigue = game.AddComponent<FatigueManager>().Set("playerData", player.GetComponent<PlayerData>())
            .Set("playerController", player.GetComponent<PlayerController>()).Set("playerInteraction", player.GetComponent<PlayerInteractActive>())
            .Set("miniGame", stayAwake);
        var energy = Kit.Group("EnergyBar", hud);
        Image Fill(string name) => Kit.Rect(name, energy.transform).gameObject.AddComponent<Image>();
        energy.gameObject.AddComponent<EnergyBarUI>().Set("manager", fatigue).Set("canvasGroup", energy)
            .Set("fill1", Fill("Fill1")).Set("fill2", Fill("Fill2")).Set("fill3", Fill("Fill3"));

        // ---- daily plans ----
        var habits = game.AddComponent<HabitManager>();
        // The habits list and the Habit type are both non-public, so they are reached by
        // reflection. Serialized.Get reads the list, and GetNestedType with NonPublic finds the
        // type.
        var habitList = (IList)Serialized.Get(habits, "habits");
        var habitType = typeof(HabitManager).GetNestedType("Habit", System.Reflection.BindingFlags.NonPublic);
        foreach (var (id, title, actions) in data.Habits)
        {
            // One habit per entry in data.Habits; if that list is empty, the habits list is left
            // unchanged. The cast requires Habit to be a DailyPlanTask, or it throws
            // InvalidCastException. Title and action ids are set directly and the id through Set,
            // before the habit is added.
            var habit = (DailyPlanTask)System.Activator.CreateInstance(habitType);
            habit.title = title;
            habit.actionIds = actions;
            habitList.Add(habit.Set("id", id));
        }
        // The delivery shop, plant pot and kettle are given null here.
        var plans = game.AddComponent<DailyPlansManager>().Set("vacationPlans", data.Vacation).Set("habitManager", habits)
            .Set("deliveryShop", null).Set("plantPot", null).Set("kettle", null);
        // Two identical sheets, one on the HUD and one under the pause root. Each also gets its
        // own row template and its own "All done!" mark.
        var (sheet, sheetRows) = PlanSheet("DailyPlans", hud);
        var (pauseSheet, pauseRows) = PlanSheet("PausePlans", pauseRoot);
        var plansUI = sheet.gameObject.AddComponent<DailyPlansUI>().Set("group", sheet).Set("rowsContainer", sheetRows)
            .Set("rowPrefab", PlanRow()).Set("completedMark", Kit.Text(sheet.transform, "Done", text: "All done!").gameObject)
            .Set("pauseGroup", pauseSheet).Set("pauseRowsContainer", pauseRows).Set("pauseRowPrefab", PlanRow())
            .Set("pauseCompletedMark", Kit.Text(pauseSheet.transform, "Done", text: "All done!").gameObject);

        // ---- cleanliness ----
        var sockets = new Transform[4];
        // Four sockets in a line at z 3, just above the floor: i = 0 to 3 gives x = -3.5, -2.5,
        // -1.5, -0.5.
        for (int i = 0; i < sockets.Length; i++) sockets[i] = Kit.Go("DirtSocket" + i, null, new Vector3(-3.5f + i, 0.01f, 3)).transform;
        var cleanliness = game.AddComponent<CleanlinessManager>().Set("rottenFoodPrefab", data.RottenFood).Set("dirtStatus", data.Dirty)
            .Set("dirtPrefabs", data.Dirt).Set("dirtSockets", sockets);
        BuildBroom(new Vector3(-2f, 0.6f, 2.5f));

        game.GetComponent<UIManager>().Set("dailyPlansUI", plansUI);
        // The player's own Animator becomes the wake-up animator, and the alarm audio is left
        // null.
        manager.Set("dailyReport", report).Set("sleepTransition", transition).Set("fatigueManager", fatigue)
            .Set("dailyPlansManager", plans).Set("cleanlinessManager", cleanliness).Set("wakeUpAnimator", player.GetComponent<Animator>())
            .Set("alarmAudio", null);
    }

    /// <summary>
    /// The rows rect is nested in a Page rect, and the title goes on Page (rows.parent), so it sits
    /// beside the rows rather than among them.
    /// </summary>
    private static (CanvasGroup sheet, RectTransform rows) PlanSheet(string name, Transform parent)
    {
        var sheet = Kit.Group(name, parent);
        var rows = Kit.Rect("Rows", Kit.Rect("Page", sheet.transform));
        Kit.Text(rows.parent, "Title", text: "Today's plans");
        return (sheet, rows);
    }

    /// <summary>
    /// The row template has a label text and a "[x]" text that serves as the checkmark.
    /// </summary>
    private static DailyPlanRowUI PlanRow() => World.Asset("PlanRow", go =>
    {
        go.AddComponent<RectTransform>();
        var check = Kit.Text(go.transform, "Check", text: "[x]").gameObject;
        go.AddComponent<DailyPlanRowUI>().Set("label", Kit.Text(go.transform, "Label")).Set("checkmark", check);
    }).GetComponent<DailyPlanRowUI>();

    /// <summary>The broom: picked up into the big socket; Use with it sweeps the trash around it;
    /// each morning's tidy-up puts it back in its place.</summary>
    private static Broom BuildBroom(Vector3 position)
    {
        // The home is a separate object at the broom's start position, so it stays put while the
        // broom is carried around.
        var home = Kit.Go("BroomHome", null, position);
        var broom = Kit.Go("Broom", null, position);
        return MakeBroom(broom).Set("ReturnOnCleanup", true).Set("HomeSocket", home.transform);
    }

    /// <summary>A broom in the flat or as the replacement the shop delivers.</summary>
    internal static Broom MakeBroom(GameObject broom)
    {
        // Tagged "Interactable" with a tall thin 0.2 by 1.2 by 0.2 collider. The kinematic
        // Rigidbody means gravity and physics forces do not move the broom.
        broom.tag = "Interactable";
        broom.AddComponent<BoxCollider>().size = new Vector3(0.2f, 1.2f, 0.2f);
        broom.AddComponent<Rigidbody>().isKinematic = true;
        broom.AddComponent<MeshRenderer>();
        // The clean point is 0.6 below the broom's centre, the bottom end of its 1.2-unit
        // collider, and 0.3 forward.
        var clean = Kit.Go("CleanPoint", broom.transform, new Vector3(0, -0.6f, 0.3f));
        // The broom is carried in the big socket, fires the "trBroom" animation trigger and cleans
        // within a radius of 2.
        return broom.AddComponent<Broom>().Set("reqInteractType", InteractionType.Default).Set("needInteractPoints", 1f)
            .Set("baseScore", 5f).Set("HasSoloUse", true).Set("AnimationTrigger", "trBroom").Set("HoldType", HoldType.Broom)
            .Set("HoldSoc", HoldSocket.Big).Set("usingInteractType", InteractionType.Default).Set("cleanPoint", clean.transform)
            .Set("cleanRadius", 2f);
    }
}
