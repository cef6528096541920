// The computer in the flat: the desk with its chair point and meal point, the screen with its app
// grid (job search, wiki, leaf game, CatHub), the job search with its listings and the interview it
// hands off to, the wiki, the leaf game and CatHub with the places the player wakes up in.
using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    /// <summary>
    /// Creates and connects the computer's objects in dependency order. The desk and its two
    /// interaction points come first, then the screen with its app icons and the PC_Main that joins
    /// them, then each app's window, and last the meal at the desk. The single fade image made here
    /// is shared by CatHub and the meal.
    /// </summary>
    private static void BuildComputer(FlatData data, GameObject game, Transform hud, Transform player, GameObject trash)
    {
        var ui = game.GetComponent<UIManager>();
        var visual = player.GetComponent<PlayerVisual>();
        // The skill database from the flat data is stored in the game's SceneVariables under
        // "skillDatabase", so anything looking it up by that key finds it.
        game.GetComponent<SceneVariables>().Set("skillDatabase", data.Skills);

        // ---- the desk ----
        var desk = Kit.Go("Desk", null, new Vector3(4.5f, 0.4f, 3.2f));
        // A solid box about the desk's size (1.4 by 0.8 by 0.7), centred on the desk, which stands
        // at height 0.4.
        desk.AddComponent<BoxCollider>().size = new Vector3(1.4f, 0.8f, 0.7f);
        // The chair point is 0.8 units in front of the desk and accepts Default interactions.
        // PC_Model receives it below both as its start interaction and as the player's socket.
        var chair = Point("PCChair", desk.transform, new Vector3(0, 0, -0.8f), InteractionType.Default);
        // Half a unit to the side at desk-top height, accepting only Eatable interactions.
        // MealAtComputer receives its InteractPoint, not this GameObject.
        var mealPoint = Point("MealPoint", desk.transform, new Vector3(0.5f, 0.5f, 0), InteractionType.Eatable);
        var model = desk.AddComponent<PC_Model>();

        // ---- the screen and its apps ----
        var screen = Kit.Group("Computer", hud);
        // The screen starts fully transparent, so none of the computer shows until its alpha is
        // raised.
        screen.alpha = 0f;
        var apps = Kit.Rect("Apps", screen.transform);
        var row = Kit.Rect("Row0", apps);
        // Local helper: each call adds the next icon to Row0 as an image with a text label, then
        // adds the app component T and returns it for wiring.
        T App<T>(string name, string label) where T : MonoBehaviour
        {
            var icon = Kit.Rect(name, row);
            icon.gameObject.AddComponent<Image>();
            Kit.Text(icon, "Label", text: label);
            return icon.gameObject.AddComponent<T>();
        }
        var work = App<WorkApp>("WorkApp", "Jobs");
        var wiki = App<WikiApp>("WikiApp", "Wiki");
        var leaf = App<LeafGameApp>("LeafGameApp", "Leaves");
        var catHub = App<CatHubApp>("CatHubApp", "CatHub");
        var pc = screen.gameObject.AddComponent<PC_Main>();
        // An Animator on an inactive child of the desk. PC_Main, PC_Model and the interview all
        // receive this same dummy.
        var dummy = Kit.Go("PCDummy", desk.transform).AddComponent<Animator>();
        dummy.gameObject.SetActive(false);
        // PC_Main and PC_Model hold each other (pC_Model here, pcMain on the next call), so both
        // had to exist before either was wired.
        pc.Set("appGroup", apps.gameObject).Set("outlineApp", Kit.Rect("Outline", screen.transform).gameObject).Set("pC_Model", model)
            .Set("screen", screen).Set("dummy", dummy).Set("keyboard", Kit.Go("Keyboard", desk.transform).transform);
        model.Set("_startInteract", chair).Set("pcMain", pc).Set("playerSocket", chair.transform).Set("playerVisual", visual)
            .Set("pcDummy", dummy.gameObject).Set("pcCamera", Kit.Go("PCCamera", desk.transform));
        ui.Set("computer", pc).Set("computerWheelContainer", Kit.Rect("WheelContainer", screen.transform));

        // Stretched over the HUD as fully transparent black. CatHub and MealAtComputer both
        // receive this one image as fadeUI.
        var fade = Kit.Stretch(Kit.Rect("PCFade", hud)).gameObject.AddComponent<Image>();
        fade.color = new Color(0, 0, 0, 0);
        // The interview is built before the job search because BuildWorkSearch takes it and stores
        // its GameObject as the search's interview mini-game.
        var interview = BuildInterview(screen.transform, pc, dummy);
        // The work app holds the job search page's GameObject, which is inactive at this point,
        // together with its own icon image.
        work.Set("workSearchPrefab", BuildWorkSearch(screen.transform, pc, data, interview).gameObject)
            .Set("appIcon", work.GetComponent<Image>());
        BuildWiki(wiki, screen.transform, hud, pc);
        BuildLeafGame(leaf, screen.transform, pc);
        // GetComponent finds a FatigueManager here only if BuildDay has already added one to the
        // same game object.
        game.GetComponent<FatigueManager>().Set("leafGame", leaf);
        var catWindow = Kit.Rect("CatHubWindow", screen.transform);
        Kit.Text(catWindow, "Title", text: "CatHub: cat videos");
        catWindow.gameObject.SetActive(false);
        // Two spots in world space, (-2, 0, 0) and (1, 0, -2), passed to CatHub as its destination
        // points.
        var spots = new[] { Kit.Go("WakeSpot0", null, new Vector3(-2, 0, 0)).transform, Kit.Go("WakeSpot1", null, new Vector3(1, 0, -2)).transform };
        // No sink source is given. The trash spawn point sits 0.5 left, 0.4 down and 0.6 forward
        // of the desk; with the desk at height 0.4 and unrotated, that puts it at floor level.
        catHub.Set("CatHubWindow", catWindow.gameObject).Set("fadeUI", fade).Set("pC_Main", pc).Set("sinkSource", null)
            .Set("destinationPoints", spots).Set("trashPrefab", trash).Set("trashSpawnPoint", Kit.Go("DeskTrash", desk.transform, new Vector3(-0.5f, -0.4f, -0.6f)).transform);

        // ---- a meal at the desk ----
        var video = Kit.Rect("VideoWindow", screen.transform);
        Kit.Text(video, "Title", text: "Watching a video while eating");
        // Kept inactive; MealAtComputer receives it as its video window.
        video.gameObject.SetActive(false);
        // The food socket is at (0.5, 0.45, 0), 0.05 below the meal point at (0.5, 0.5, 0).
        desk.AddComponent<MealAtComputer>().Set("mealPoint", mealPoint.GetComponent<InteractPoint>()).Set("model", model).Set("pc", pc)
            .Set("foodSocket", Kit.Go("FoodSocket", desk.transform, new Vector3(0.5f, 0.45f, 0)).transform).Set("youtubeWindow", video.gameObject)
            .Set("fadeUI", fade);
    }

    /// <summary>
    /// Makes an interactable trigger point: tagged "Interactable", a 0.6-unit trigger cube, and an
    /// InteractPoint of the given type. The point needs 1 interaction point, names itself as main
    /// object and has base score 5.
    /// </summary>
    private static GameObject Point(string name, Transform parent, Vector3 position, InteractionType type)
    {
        var point = Kit.Go(name, parent, position);
        point.tag = "Interactable";
        var area = point.AddComponent<BoxCollider>();
        area.size = new Vector3(0.6f, 0.6f, 0.6f);
        area.isTrigger = true;
        point.AddComponent<InteractPoint>().Set("reqInteractType", type).Set("needInteractPoints", 1f).Set("mainObject", point).Set("baseScore", 5f);
        return point;
    }

    /// <summary>
    /// With a parent, the picture is an Image on a new rect under that parent. Without one,
    /// World.Asset builds a separate object with a RectTransform and an Image; this is used for
    /// templates such as skill, arrow and leaf icons.
    /// </summary>
    private static GameObject Picture(string name, Transform parent = null) => parent != null
        ? Kit.Rect(name, parent).gameObject.AddComponent<Image>().gameObject
        : World.Asset(name, go => { go.AddComponent<RectTransform>(); go.AddComponent<Image>(); });

    /// <summary>
    /// One Sprite per name with only its name set. Count and order follow the arguments, so
    /// Sprites("Up", "Down", "Left", "Right") yields four sprites in that order.
    /// </summary>
    private static Sprite[] Sprites(params string[] names) => System.Array.ConvertAll(names, n => new Sprite { name = n });

    /// <summary>
    /// Builds the job search page and returns its WorkSearch_Game. The page holds listings with
    /// spawn and despawn points, a preview zone with company, skills and skip/reply buttons, and a
    /// result screen with letter sprites, loading bar and mail text.
    /// </summary>
    private static WorkSearch_Game BuildWorkSearch(Transform screen, PC_Main pc, FlatData data, Interview_Game interview)
    {
        var page = Kit.Rect("JobSearch", screen);
        var listings = Kit.Rect("Listings", page);
        var listing = World.Asset("JobListing", go =>
        {
            go.AddComponent<RectTransform>();
            // The listing template's title, salary container, skill container and skill icon
            // template are all created under the template itself.
            go.AddComponent<JobListingItem>().Set("titleText", Kit.Text(go.transform, "Listing")).Set("salaryContainer", Kit.Rect("Salary", go.transform))
                .Set("skillIconContainer", Kit.Rect("Skills", go.transform)).Set("skillIconPrefab", Picture("SkillIcon"));
        });
        var preview = Kit.Rect("Preview", page);
        var skills = Kit.Rect("SkillGroup", preview);
        var result = Kit.Rect("Result", page);
        var letter = Picture("Letter", result).GetComponent<Image>();
        var loading = Picture("Loading", result).GetComponent<Image>();
        var checking = Kit.Text(result, "Mail");
        // Local helper: one decision effect template per outcome, named after it and with its
        // correct flag set. It is called once with true and once with false.
        JobDecisionVFX Feedback(bool correct) => World.Asset(correct ? "CorrectDecision" : "WrongDecision", go =>
        {
            go.AddComponent<RectTransform>();
            go.AddComponent<JobDecisionVFX>().Set("correct", correct);
        }).GetComponent<JobDecisionVFX>();
        var search = page.gameObject.AddComponent<WorkSearch_Game>().Set("pC_Main", pc).Set("workPrefab", listing).Set("workSpace", listings)
            .Set("spawnPoint", Kit.Rect("Spawn", listings)).Set("despawnPoint", Kit.Rect("Despawn", listings)).Set("allJobs", data.Jobs)
            .Set("avatarImage", Picture("Avatar", preview).GetComponent<Image>()).Set("companyName", Kit.Text(preview, "Company"))
            .Set("skillGroup", skills).Set("skipButton", Picture("Skip", preview).GetComponent<Image>()).Set("replyButton", Picture("Reply", preview).GetComponent<Image>())
            .Set("avatarSprites", new List<Sprite>(Sprites("Company"))).Set("skillIconPrefab", Picture("PreviewSkill"))
            .Set("resultScreen", result.gameObject).Set("previewZone", preview).Set("resultLetterImage", letter)
            .Set("letterWaitingSprite", new Sprite { name = "Envelope" }).Set("letterSuccessSprite", new Sprite { name = "Invitation" })
            .Set("letterEmptySprite", new Sprite { name = "Empty envelope" }).Set("loadingBar", loading).Set("checkingText", checking)
            .Set("interviewMiniGame", interview.gameObject).Set("correctDecisionVFX", Feedback(true)).Set("incorrectDecisionVFX", Feedback(false));
        Kit.Text(preview, "Keys", text: "Move left: skip / Move right: reply");
        // The result screen keeps its own inactive state, so showing the page later still leaves
        // the result hidden.
        result.gameObject.SetActive(false);
        page.gameObject.SetActive(false);
        return search;
    }

    /// <summary>
    /// Builds the interview page with four screens: arrow sheet, connecting, input and interview.
    /// It returns the page's Interview_Game.
    /// </summary>
    private static Interview_Game BuildInterview(Transform screen, PC_Main pc, Animator dummy)
    {
        var page = Kit.Rect("Interview", screen);
        var sheet = Kit.Rect("ArrowSheet", page);
        var connecting = Kit.Rect("Connecting", page);
        var input = Kit.Rect("InputScreen", page);
        var talk = Kit.Rect("InterviewScreen", page);
        Kit.Text(talk, "Title", text: "Interview: repeat the arrows");
        var slot = World.Asset("InputSlot", go =>
        {
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            Picture("Arrow", go.transform);
        });
        // The arrow sprites and arrow button sprites are two separate lists holding the same four
        // names in the same order.
        var game = page.gameObject.AddComponent<Interview_Game>().Set("pC_Main", pc).Set("arrowSheet", sheet.gameObject)
            .Set("arrowContainer", Kit.Rect("Arrows", sheet)).Set("arrowSprites", new List<Sprite>(Sprites("Up", "Down", "Left", "Right")))
            .Set("arrowIconPrefab", Picture("ArrowIcon")).Set("dummy", dummy).Set("connectingScreen", connecting.gameObject)
            .Set("connectingText", Kit.Text(connecting, "Connecting")).Set("inputScreen", input.gameObject).Set("inputSlotContainer", Kit.Rect("InputSlots", input))
            .Set("slotPrefab", slot).Set("attemptContainer", Kit.Rect("Attempts", input)).Set("attemptDotPrefab", Picture("Attempt"))
            .Set("arrowButtonSprites", new List<Sprite>(Sprites("Up", "Down", "Left", "Right"))).Set("emptyDot", new Sprite { name = "Used" })
            .Set("interviewScreen", talk.gameObject);
        // Each screen is switched off on its own, so activating the page alone shows none of them.
        foreach (var part in new[] { sheet, connecting, input, talk }) part.gameObject.SetActive(false);
        page.gameObject.SetActive(false);
        return game;
    }

    private static void BuildWiki(WikiApp wiki, Transform screen, Transform hud, PC_Main pc)
    {
        var window = Kit.Rect("WikiWindow", screen);
        Kit.Text(window, "Title", text: "Wiki");
        var prompt = Kit.Group("Prompt", window);
        var learning = Kit.Group("Learning", window);
        Kit.Text(learning.transform, "Learning", text: "Learning a skill");
        // The wiki's eyes overlay is made on the HUD, not inside the window, through Eyes with the
        // name "WikiEyes". The window gets three page sprites.
        wiki.Set("pc", pc).Set("window", window).Set("pageImage", Picture("Page", window).GetComponent<Image>())
            .Set("pages", Sprites("Page 1", "Page 2", "Page 3")).Set("sleepEyes", Eyes(hud, "WikiEyes")).Set("pressPrompt", prompt)
            .Set("pressLabel", Kit.Text(prompt.transform, "Press")).Set("learningGroup", learning)
            .Set("progressFill", Picture("Progress", learning.transform).GetComponent<Image>()).Set("learnedSkillIcon", Picture("Skill", learning.transform).GetComponent<Image>());
        window.gameObject.SetActive(false);
    }

    private static void BuildLeafGame(LeafGameApp leaf, Transform screen, PC_Main pc)
    {
        var window = Kit.Rect("LeafWindow", screen);
        window.sizeDelta = new Vector2(400, 300);
        var fx = Kit.Rect("Effects", window);
        var popup = Kit.Text(fx, "Popup");
        // The feedback component sits on the leaf window itself and uses the window as its field
        // shake target. Its popup template is the text made inside the effects root.
        var feedback = window.gameObject.AddComponent<LeafGameFeedback>().Set("fxRoot", fx).Set("popupTemplate", popup).Set("pc", pc)
            .Set("levelTarget", Kit.Rect("LevelTarget", window)).Set("progressTarget", Kit.Rect("ProgressTarget", window)).Set("fieldShakeTarget", window);
        var loading = Kit.Group("Loading", window);
        Kit.Text(loading.transform, "Loading", text: "Loading...");
        // Two leaf layers, Back then Front, two leaf sprites and two backgrounds. The game starts
        // with 12 leaves and allows at most 40.
        leaf.Set("pc", pc).Set("window", window).Set("leafLayers", new[] { Kit.Rect("Back", window), Kit.Rect("Front", window) })
            .Set("leafPrefab", Picture("Leaf").GetComponent<Image>()).Set("leafSprites", Sprites("Leaf", "Maple leaf"))
            .Set("levelLabel", Kit.Text(window, "Level")).Set("remainingLabel", Kit.Text(window, "Remaining")).Set("powerLabel", Kit.Text(window, "Power"))
            .Set("xpFill", Picture("Xp", window).GetComponent<Image>()).Set("feedback", feedback).Set("background", Picture("Background", window).GetComponent<Image>())
            .Set("backgroundSprites", Sprites("Lawn", "Park")).Set("loadingScreen", loading).Set("loadingFill", Picture("Fill", loading.transform).GetComponent<Image>())
            .Set("initialLeaves", 12).Set("maxLeaves", 40);
        window.gameObject.SetActive(false);
    }
}
