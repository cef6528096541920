// The data assets of the flat: the action table (Data/actions.tsv), the report categories
// (Data/report.tsv), the vacation plans and habits (Data/plans.tsv), the contacts, shops and jobs
// (Data/contacts.tsv, shop.tsv, jobs.tsv), the skills, the status effects, the
// prefabs the save spawns again with their catalog, and the player's animator controller (states,
// triggers and clip events). Like Unity's assets they are made once and kept across scene loads.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

/// <summary>
/// Holds every data asset that the flat and its features use. Read fills the public fields once
/// from the tab-separated files, and they are not read again.
/// </summary>
public sealed class FlatData
{
    public ActionTimeDatabase Actions;
    public StatusEffectDefinition SugarRush, SugarCrash, AntiDepressant, SleepDeprivation, Dirty;
    public List<DailyReportCategoryDatabase> Categories = new List<DailyReportCategoryDatabase>();
    public VacationPlans Vacation;
    public List<(string id, string title, List<string> actions)> Habits = new List<(string, string, List<string>)>();
    public GameObject AppleCore, RottenFood, Cardboard, Wrapper;
    public GameObject[] Dirt;
    public List<ChatData> Contacts = new List<ChatData>();
    public DeliveryCatalog Catalog, DarkCatalog;
    public Dictionary<string, GameObject> Items = new Dictionary<string, GameObject>();
    public GameObject DeliveryBox;
    public SkillDatabase Skills;
    public CookingDatabase Cooking;
    public EndingsDefinition Endings;
    public EnvironmentEventsDefinition Events;
    public StatusEffectDefinition Drunk, High, Comedown, Tired, Fresh, Hungry, Caffeine, Withdrawal;
    public GameObject[] Mugs;
    public (string id, FurnitureBox box)[] Chairs, MugBoxes;
    public List<JobData> Jobs = new List<JobData>();
    /// <summary>
    /// Each asset passed through Saved is added here under its id. The catalog is registered as
    /// "SaveAssetCatalog" at the end of Read.
    /// </summary>
    private readonly SaveAssetCatalog _catalog = ScriptableObject.CreateInstance<SaveAssetCatalog>();
    private static FlatData _loaded;

    /// <summary>
    /// ??= runs Read only while _loaded is null, and the field is static, so the assets outlive
    /// scene loads. If Read throws, nothing is stored and the next call reads the files again.
    /// </summary>
    public static FlatData Load() => _loaded ??= Read();

    /// <summary>
    /// Yields each line split at tabs, skipping blank lines and lines whose first character is '#'.
    /// A line with spaces before its '#' counts as data. Empty fields are kept: "a\t\tb" gives
    /// three fields, the middle one "".
    /// </summary>
    private static IEnumerable<string[]> Rows(string file)
    {
        foreach (var line in File.ReadAllLines(Path.Combine(Data.Folder, file)))
            if (!line.StartsWith("#") && line.Trim().Length > 0) yield return line.Split('\t');
    }

    /// <summary>
    /// The invariant culture reads "0.5" as one half in every locale, including those that write
    /// decimals with a comma.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Appends without checking for duplicates: saving the same id twice gives two entries. It
    /// returns the asset so calls can be chained inline.
    /// </summary>
    private T Saved<T>(string id, T asset) where T : Object
    {
        _catalog.entries.Add(new SaveAssetCatalog.Entry { id = id, asset = asset });
        return asset;
    }

    /// <summary>
    /// The order matters. The base effects come before ReadHousehold, which sets the
    /// antidepressant's follow-up. The household comes before the shops, whose "Item" rows look up
    /// its prefabs. Cardboard comes before the delivery box built from it.
    /// </summary>
    private static FlatData Read()
    {
        var actions = ScriptableObject.CreateInstance<ActionTimeDatabase>();
        actions.entries = new List<ActionTimeData>();
        // actions.tsv has five columns: id, time cost (int), base chance, decay per use, usage per
        // use (int). It skips lines the same way Rows does.
        foreach (var line in File.ReadAllLines(Path.Combine(Data.Folder, "actions.tsv")))
        {
            if (line.StartsWith("#") || line.Trim().Length == 0) continue;
            var f = line.Split('\t');
            actions.entries.Add(new ActionTimeData
            {
                id = f[0], timeCost = int.Parse(f[1], CultureInfo.InvariantCulture),
                baseChance = float.Parse(f[2], CultureInfo.InvariantCulture),
                decayPerUse = float.Parse(f[3], CultureInfo.InvariantCulture),
                usagePerUse = int.Parse(f[4], CultureInfo.InvariantCulture)
            });
        }
        var data = new FlatData { Actions = actions };
        // The crash is made first so the rush can point to it: 30 minutes at 1.5× movement speed,
        // then 60 minutes at half speed.
        data.SugarCrash = Effect("Sugar crash", StatusEffectLifetime.GameMinutes, 60, new StatusModifier(StatusParameter.MovementSpeed, 0.5f));
        data.SugarRush = Effect("Sugar rush", StatusEffectLifetime.GameMinutes, 30, new StatusModifier(StatusParameter.MovementSpeed, 1.5f));
        data.SugarRush.afterExpiryEffect = data.SugarCrash;
        data.AntiDepressant = Effect("Antidepressant", StatusEffectLifetime.GameMinutes, 720, new StatusModifier(StatusParameter.MaxHappyPoints, 2f));
        data.SleepDeprivation = Effect("Sleep deprived", StatusEffectLifetime.GameMinutes, 240, new StatusModifier(StatusParameter.SleepChanceMultiplier, 1.5f), new StatusModifier(StatusParameter.MovementSpeed, 0.8f));
        // An until-end-of-day effect passes 0 minutes, which Effect raises to 1.
        data.Dirty = Effect("Dirty room", StatusEffectLifetime.UntilEndOfDay, 0, new StatusModifier(StatusParameter.HappinessSuccessChance, 0.8f));
        // These five are saved under their titles, such as "Sugar rush"; the household effects are
        // saved under short ids instead.
        foreach (var effect in new[] { data.SugarRush, data.SugarCrash, data.AntiDepressant, data.SleepDeprivation, data.Dirty })
            data.Saved(effect.name, effect);

        // Only the apple core falls, since it gets a Rigidbody; the rotten food and the dirt lie
        // where they are placed.
        data.AppleCore = data.Saved("AppleCore", Trash("AppleCore", 0.08f, true));
        data.RottenFood = data.Saved("RottenFood", Trash("RottenFood", 0.15f, false));
        data.Dirt = new[] { data.Saved("DirtStain", Trash("DirtStain", 0.4f, false)), data.Saved("DustBunny", Trash("DustBunny", 0.2f, false)) };
        data.ReadReport();
        data.ReadPlans();
        data.ReadContacts();
        data.Cardboard = data.Saved("Cardboard", Trash("Cardboard", 0.3f, false));
        data.Wrapper = data.Saved("SnackWrapper", Trash("SnackWrapper", 0.1f, false));
        data.ReadHousehold();
        data.ReadShops();
        data.DeliveryBox = data.Saved("DeliveryBox", Scenes.DeliveryBoxPrefab(data.Cardboard));
        data.ReadJobs();
        data.ReadEndings();
        data.ReadEvents();
        // The lambda returns the catalog itself, so it holds every entry saved above.
        Resources.Register("SaveAssetCatalog", () => data._catalog);
        return data;
    }

    /// <summary>Something the broom sweeps away: tagged Trash, with a collider (and a body when it falls).</summary>
    private static GameObject Trash(string name, float size, bool falls) => World.Asset(name, go =>
    {
        go.tag = "Trash";
        go.AddComponent<BoxCollider>().size = new Vector3(size, 0.05f, size);
        if (falls) go.AddComponent<Rigidbody>();
    });

    /// <summary>The household's items and effects, and recipes.tsv: the dishes the stations make.</summary>
    private void ReadHousehold()
    {
        // For example, Drunk lasts 60 game minutes with happiness success ×1.3 and movement speed
        // ×0.7. Fresh is also registered under a resource path of its own.
        Drunk = Saved("Drunk", Effect("Drunk", StatusEffectLifetime.GameMinutes, 60, new StatusModifier(StatusParameter.HappinessSuccessChance, 1.3f), new StatusModifier(StatusParameter.MovementSpeed, 0.7f)));
        High = Saved("High", Effect("High", StatusEffectLifetime.GameMinutes, 180, new StatusModifier(StatusParameter.HappinessWheelCount, 2f)));
        Comedown = Saved("Comedown", Effect("Comedown", StatusEffectLifetime.GameMinutes, 240, new StatusModifier(StatusParameter.MaxHappyPoints, 0.5f)));
        Tired = Saved("Tired", Effect("Tired muscles", StatusEffectLifetime.UntilEndOfDay, 0, new StatusModifier(StatusParameter.MovementSpeed, 0.8f)));
        Fresh = Saved("Fresh", Effect("Fresh", StatusEffectLifetime.GameMinutes, 180, new StatusModifier(StatusParameter.HappinessSuccessChance, 1.2f)));
        Resources.Register("StatusEffects/BathFreshness", () => Fresh);
        Hungry = Saved("Hungry", Effect("Hungry", StatusEffectLifetime.UntilEndOfDay, 0, new StatusModifier(StatusParameter.HappinessSuccessChance, 0.7f)));
        Caffeine = Saved("Caffeine", Effect("Caffeine", StatusEffectLifetime.GameMinutes, 120, new StatusModifier(StatusParameter.InteractionAnimationSpeed, 1.3f)));
        Withdrawal = Saved("Withdrawal", Effect("Withdrawal", StatusEffectLifetime.UntilEndOfDay, 0, new StatusModifier(StatusParameter.MovementSpeed, 0.6f)));

        // Prefab builds the asset with Scenes.Body, then runs the callback. It stores the result
        // in Items under its display name and in the save catalog as "Item." plus that name; a
        // second call with the same name replaces the Items entry.
        GameObject Prefab(string name, Vector3 size, System.Action<GameObject> build) =>
            Items[name] = Saved("Item." + name, World.Asset(name, go => { Scenes.Body(go, size); build(go); }));
        // An ingredient is food worth 1 point that counts as a meal. After MakeFood, its
        // ingredient type is set and its use type switches to EatableIngredient.
        GameObject Ingredient(string name, IngredientType type, string action) => Prefab(name, new Vector3(0.2f, 0.15f, 0.2f), go =>
        {
            Scenes.MakeFood(go, action, 1f, null, null, true);
            go.GetComponent<FoodItem>().ingredient = type;
            go.GetComponent<SimpleFood>().Set("usingInteractType", InteractionType.EatableIngredient);
        });
        // A dish is a plate of food eaten with "trEat", marked as homemade food for the cooking
        // rules.
        GameObject Dish(string name, string action) => Prefab(name, new Vector3(0.3f, 0.1f, 0.3f), go =>
        {
            Scenes.Item(go.AddComponent<PlateFood>(), solo: true, trigger: "trEat", use: InteractionType.Eatable).Set("foodActionId", action);
            go.AddComponent<FoodItem>().ingredient = IngredientType.HomemadeFood;
        });
        Ingredient("Vegetables", IngredientType.Products, "EatSalad");
        Ingredient("Chopped vegetables", IngredientType.ChoppedProducts, "EatSalad");
        var cup = Ingredient("Cup noodles", IngredientType.Noodles, "EatCupNoodles");
        var noodleWrapper = Saved("NoodleWrapper", Trash("NoodleWrapper", 0.2f, true));
        // The Set chain runs first and creates the "Contents" child, so the Find in the loop
        // succeeds. The loop then adds three empty children, Cup0 to Cup2.
        Prefab("Noodle pack", new Vector3(0.4f, 0.2f, 0.3f), go =>
        {
            Scenes.Item(go.AddComponent<FoodPack>(), solo: true, trigger: "trEat", use: InteractionType.None).Set("itemPrefab", cup)
                .Set("contentsRoot", Kit.Go("Contents", go.transform).transform).Set("emptyTrashPrefab", noodleWrapper);
            for (int i = 0; i < 3; i++) Kit.Go("Cup" + i, go.transform.Find("Contents"));
        });
        Dish("Vegetable soup", "EatHomemadeFood");
        Dish("Vegetable stew", "EatHomemadeFood");
        Dish("Noodle soup", "EatRichNoodles");
        Cooking = ScriptableObject.CreateInstance<CookingDatabase>();
        // Each recipes.tsv row is a station, one ingredient and a result name. The result is
        // looked up in Items, so it must name a prefab built above, or a KeyNotFoundException is
        // thrown. Enum.Parse is case-sensitive and throws on unknown names.
        Cooking.recipes = Rows("recipes.tsv").Select(f => new Recipe
        {
            stations = System.Enum.Parse<StationType>(f[0]), ingredient = new List<IngredientType> { System.Enum.Parse<IngredientType>(f[1]) }, result = Items[f[2]]
        }).ToList();

        var shards = Saved("MugShards", Trash("MugShards", 0.2f, false));
        var spill = Saved("CoffeeSpill", Trash("CoffeeSpill", 0.4f, false));
        // Both mugs share the caffeine effect (120 minutes of ×1.3 interaction animation speed),
        // the shards and the spill.
        Mugs = new[] { "Mug", "Cat mug" }.Select(name => Prefab(name, new Vector3(0.12f, 0.15f, 0.12f), go =>
            Scenes.Item(go.AddComponent<CoffeeMug>(), solo: true, trigger: "trEat", use: InteractionType.Drink).Set("statusEffect", Caffeine)
                .Set("trashPrefab", shards).Set("spillPrefab", spill))).ToArray();
        Prefab("Coffee pack", new Vector3(0.2f, 0.2f, 0.2f), go => Scenes.Item(go.AddComponent<CoffeePack>()));

        var bottle = Saved("EmptyBottle", Trash("EmptyBottle", 0.1f, true));
        // Comedown only exists from this method on, so the antidepressant's follow-up is set here:
        // 720 minutes of ×2 maximum happy points, then 240 minutes of ×0.5.
        AntiDepressant.afterExpiryEffect = Comedown;
        // All four bottles use the Alcohol component and share the empty-bottle trash. The
        // antidepressants are among them, with the antidepressant effect for 720 minutes.
        foreach (var (name, action, minutes, effect) in new[] { ("Beer", "DrinkBeer", 60, Drunk), ("Wine", "DrinkWine", 90, Drunk), ("Vodka", "DrinkVodka", 120, Drunk),
                     ("Antidepressants", "EatAntidepressants", 720, AntiDepressant) })
            Prefab(name, new Vector3(0.1f, 0.3f, 0.1f), go => Scenes.Item(go.AddComponent<Alcohol>(), solo: true, trigger: "trDrink", use: InteractionType.AlcoholDrink)
                .Set("alcoholEffect", effect).Set("durationMinutes", minutes).Set("actionId", action).Set("trashPrefab", bottle));
        Prefab("Pills", new Vector3(0.1f, 0.1f, 0.1f), go => Scenes.Item(go.AddComponent<Drug>(), solo: true, trigger: "trEat", use: InteractionType.Eatable)
            .Set("statusEffect", High));
        Prefab("Dust", new Vector3(0.1f, 0.1f, 0.1f), go => Scenes.Item(go.AddComponent<Dust>(), solo: true, trigger: "trEat", use: InteractionType.Eatable)
            .Set("wakeUpEffect", Withdrawal));
        Prefab("Bath foam", new Vector3(0.1f, 0.25f, 0.1f), go => Scenes.Item(go.AddComponent<BathFoamBottle>()));

        Prefab("Guitar", new Vector3(0.3f, 1f, 0.1f), go => Scenes.Item(go.AddComponent<Guitar>(), solo: true, trigger: "trGuitar", hold: HoldType.Guitar, socket: HoldSocket.Big));
        // Set returns the mouse toy, so the tag lands on the prefab's own object.
        Prefab("Mouse toy", new Vector3(0.15f, 0.1f, 0.2f), go => go.AddComponent<MouseToy>().Set("visual", Kit.Go("Squeak", go.transform).transform).gameObject.tag = "Interactable");
        Prefab("Dumbbells", new Vector3(0.4f, 0.15f, 0.15f), go => Scenes.Item(go.AddComponent<Gantel>(), solo: true, trigger: "trEat", hold: HoldType.Gantel, socket: HoldSocket.Big)
            .Set("miniGamePrefab", Scenes.WorkoutPrefab(Tired)));
        Prefab("Paint can", new Vector3(0.25f, 0.3f, 0.25f), go =>
        {
            // The renderer gets two new materials before the paint can component is added.
            go.GetComponent<MeshRenderer>().materials = new[] { new Material(), new Material() };
            Scenes.Item(go.AddComponent<PaintCan>(), hold: HoldType.Paint, socket: HoldSocket.Big, use: InteractionType.Paining).painColor = new Color(0.4f, 0.6f, 0.8f);
        });

        // Returns the box's FurnitureBox component. Chairs are paired with their display names,
        // while mug boxes are paired with the same variant ids their boxes carry.
        FurnitureBox Box(string name, string variant, InteractionType type) => Prefab(name, new Vector3(0.6f, 0.5f, 0.6f), go =>
            Scenes.Item(go.AddComponent<FurnitureBox>(), hold: HoldType.Big, socket: HoldSocket.Big).Set("variantId", variant).Set("installType", type)).GetComponent<FurnitureBox>();
        Chairs = new[] { ("Office chair", Box("Office chair box", "chair.office", InteractionType.ReplaceChair)), ("Armchair", Box("Armchair box", "chair.arm", InteractionType.ReplaceChair)) };
        MugBoxes = new[] { ("mug.plain", Box("Plain mug box", "mug.plain", InteractionType.ReplaceMug)), ("mug.cat", Box("Cat mug box", "mug.cat", InteractionType.ReplaceMug)) };

        var paper = Saved("Paper", Trash("Paper", 0.2f, true));
        var seeds = Prefab("Seed pack", new Vector3(0.1f, 0.05f, 0.15f), go => Scenes.Item(go.AddComponent<SeedPack>()));
        // The work box gets the paper trash and the seed pack prefab made just above.
        Prefab("Work box", new Vector3(0.5f, 0.4f, 0.4f), go => go.AddComponent<WorkBox>().Set("paperTrashPrefab", paper).Set("seedPackPrefab", seeds).gameObject.tag = "Interactable");
    }

    /// <summary>events.tsv: the events of the world, their prefabs and their times.</summary>
    private void ReadEvents()
    {
        // The paw marks asset is a text under a "Marks" rect; only the visitor prefab receives it.
        var paws = Saved("PawMarks", World.Asset("PawMarks", go => Kit.Text(Kit.Rect("Marks", go.transform), "PawMarks", text: "Paw marks on the doormat")));
        var prefabs = new Dictionary<string, GameObject>
        {
            ["Talking"] = Scenes.NeighboursPrefab<TalkingNeighborsEvent>("TalkingNeighbours", 2, "Voices behind the door"),
            ["Knocking"] = Scenes.NeighboursPrefab<KnockingNeighborEvent>("KnockingNeighbour", 1, "Someone knocks on the door"),
            ["Party"] = Scenes.NeighboursPrefab<NeighborPartyEvent>("NeighbourParty", 2, "Music and voices next door"),
            ["Visitor"] = Scenes.VisitorPrefab(paws),
            ["Radio"] = Scenes.RadioPrefab()
        };
        // Reads "H:M", for example "21:30" as (21, 30); a value without ':' throws.
        EnvironmentEventTime Time(string text) => new EnvironmentEventTime(int.Parse(text.Split(':')[0], CultureInfo.InvariantCulture), int.Parse(text.Split(':')[1], CultureInfo.InvariantCulture));
        Events = ScriptableObject.CreateInstance<EnvironmentEventsDefinition>();
        // events.tsv columns: title, prefab key (one of the five above, or a
        // KeyNotFoundException), socket type, chance, earliest and latest start, duration
        // "min-max" ("10-30" becomes (10, 30)), reactive only and can wake. Only the exact text
        // "yes" sets a flag.
        Events.events = Rows("events.tsv").Select(f => new EnvironmentEventSettings
        {
            title = f[0], prefab = Saved("Event." + f[1], prefabs[f[1]].GetComponent<EnvironmentEvent>()), socketType = System.Enum.Parse<EnvironmentSocketType>(f[2]),
            chance = Number(f[3]), earliestStart = Time(f[4]), latestStart = Time(f[5]),
            durationMinutes = new Vector2Int(int.Parse(f[6].Split('-')[0], CultureInfo.InvariantCulture), int.Parse(f[6].Split('-')[1], CultureInfo.InvariantCulture)),
            reactiveOnly = f[7] == "yes", canWakeSleepingPlayer = f[8] == "yes"
        }).ToArray();
    }

    /// <summary>A neighbour's rig: talking (a knock at 0.3 s of each loop, which a knocking neighbour
    /// and the visitor hear) and the visitor's stare, as bools.</summary>
    public static RuntimeAnimatorController NeighbourController()
    {
        // Transitions between Idle and Talk_Knock follow blTalk_1 in both directions. The 1.2 s
        // talk clip loops and fires "Knock" once per loop, at 0.3 s.
        var controller = new RuntimeAnimatorController { name = "Neighbour" };
        foreach (var flag in new[] { "blTalk_1", "blTalk_2" })
            controller.parameters.Add(new AnimatorControllerParameter { name = flag, type = AnimatorControllerParameterType.Bool });
        var layer = new AnimatorLayerData { name = "Base Layer" };
        var idle = new AnimatorStateData { name = "Idle", clip = Clip("Idle", 1f) };
        var talk = new AnimatorStateData { name = "Talk_Knock", clip = Clip("Talk_Knock", 1.2f, (0.3f, "Knock", null)) };
        talk.clip.isLooping = true;
        idle.transitions.Add(When("Talk_Knock", "blTalk_1", true));
        talk.transitions.Add(When("Idle", "blTalk_1", false));
        layer.states.AddRange(new[] { idle, talk });
        controller.layers.Add(layer);
        return controller;
    }

    /// <summary>endings.tsv: the routes, the work route and the settings of the endings.</summary>
    private void ReadEndings()
    {
        // A "setting" row sets the public field it names by reflection: debtorBalanceThreshold as
        // a float, any other field as an int. For example, "setting, debtorBalanceThreshold, 250"
        // stores 250f.
        Endings = ScriptableObject.CreateInstance<EndingsDefinition>();
        Endings.enableDebtorEnding = true;
        foreach (var f in Rows("endings.tsv"))
        {
            if (f[0] == "setting")
            {
                typeof(EndingsDefinition).GetField(f[1]).SetValue(Endings, f[1] == "debtorBalanceThreshold" ? (object)Number(f[2]) : int.Parse(f[2], CultureInfo.InvariantCulture));
                continue;
            }
            // Rule rows give kind, id, title, minimum score and early score, then weights such as
            // "EatSandwich:2,Sleep:0.5", which become two action weights, 2 and 0.5.
            var rule = new EndingRule
            {
                id = f[1], title = f[2], minimumScore = int.Parse(f[3], CultureInfo.InvariantCulture), earlyScore = int.Parse(f[4], CultureInfo.InvariantCulture),
                actions = f[5].Split(',').Select(a => new EndingActionWeight { actionId = a.Split(':')[0], weight = Number(a.Split(':')[1]) }).ToList()
            };
            // A "work" row replaces the work route, so the last one read wins; every other kind is
            // added to the habits.
            if (f[0] == "work") Endings.work = rule; else Endings.habits.Add(rule);
        }
        // Each of the twelve ids gets a trophy sprite registered under "EndingTrophies/" plus the
        // id. When the id has an achievement name, that name is added to the known stats list
        // once.
        foreach (var id in new[] { "depression", "debt", "medication", "work", "work_medium", "work_good", "cathub", "overeating", "drugs", "alcohol", "gambling", "fallback" })
        {
            var trophy = new Sprite { name = id };
            Resources.Register("EndingTrophies/" + id, () => trophy);
            if (EndingAchievementCatalog.ApiName(id) is string api && !Steamworks.SteamUserStats.Known.Contains(api))
                Steamworks.SteamUserStats.Known.Add(api);
        }
    }

    /// <summary>jobs.tsv: the job listings, and the skill database of every skill (its icon named
    /// after it).</summary>
    private void ReadJobs()
    {
        // There is one entry for each SkillType value, with an icon sprite named after the value.
        Skills = ScriptableObject.CreateInstance<SkillDatabase>();
        Skills.skills = new List<SkillEntry>();
        foreach (SkillType skill in System.Enum.GetValues(typeof(SkillType)))
            Skills.skills.Add(new SkillEntry { skillType = skill, skillIcon = new Sprite { name = skill.ToString() } });
        // jobs.tsv columns: title (also the asset's name), salary (int), and a comma-separated
        // list of skill names that must match SkillType exactly.
        foreach (var f in Rows("jobs.tsv"))
        {
            var job = ScriptableObject.CreateInstance<JobData>();
            job.name = job.jobTitle = f[0];
            job.salary = int.Parse(f[1], CultureInfo.InvariantCulture);
            job.requiredSkills = f[2].Split(',').Select(System.Enum.Parse<SkillType>).ToList();
            Jobs.Add(job);
        }
    }

    /// <summary>contacts.tsv: the messenger's contacts and their chat rules.</summary>
    private void ReadContacts()
    {
        // contacts.tsv columns: name, word, space-separated character and answer emoji, time to
        // forget, can call, rule name and a "#RRGGBB" colour. Each contact is saved as "Contact."
        // plus its name.
        foreach (var f in Rows("contacts.tsv"))
        {
            var contact = Saved("Contact." + f[0], ScriptableObject.CreateInstance<ChatData>());
            contact.name = f[0];
            contact.characterWord = f[1];
            contact.characterEmoji = f[2].Split(' ').ToList();
            contact.answerEmoji = f[3].Split(' ').ToList();
            contact.timeToForger = int.Parse(f[4], CultureInfo.InvariantCulture);
            contact.canCall = f[5] == "yes";
            // A rule name other than the four listed leaves the contact with a null special rule.
            ScriptableObject rule = f[6] switch
            {
                "Mother" => ScriptableObject.CreateInstance<MotherChatRule>(),
                "Friend" => ScriptableObject.CreateInstance<FriendChatRule>(),
                "Gambler" => ScriptableObject.CreateInstance<GamblerChatRule>(),
                "Luck" => ScriptableObject.CreateInstance<RollLuckRule>(),
                _ => null
            };
            contact.Set("specialRule", rule);
            // The '#' is dropped and the rest is read as hex: "#FF8000" becomes 0xFF8000, giving r
            // = 255/255 = 1, g = 0x80 = 128, so 128/255 ≈ 0.50, and b = 0. Shift binds tighter
            // than &, so the green is (rgb >> 8) & 255.
            int rgb = int.Parse(f[7].Substring(1), NumberStyles.HexNumber);
            contact.characterColor = new Color((rgb >> 16) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
            contact.characterAvatar = new Sprite { name = f[0] };
            Contacts.Add(contact);
        }
    }

    /// <summary>shop.tsv: the two shops' categories and products, and the items they deliver.</summary>
    private void ReadShops()
    {
        // Categories are keyed by category name alone, across both shops.
        var categories = new Dictionary<string, (DeliveryCategory category, List<DeliveryProduct> products)>();
        var shops = new Dictionary<string, List<DeliveryCategory>>();
        foreach (var f in Rows("shop.tsv"))
        {
            // A new category joins the shop of the row that first names it, and its description
            // depends on whether that shop is "DarkCat".
            if (!categories.TryGetValue(f[1], out var entry))
            {
                var category = ScriptableObject.CreateInstance<DeliveryCategory>();
                category.name = category.title = f[1];
                category.description = f[0] == "DarkCat" ? "No questions asked" : "Delivered to the door";
                categories[f[1]] = entry = (category, new List<DeliveryProduct>());
                if (!shops.TryGetValue(f[0], out var list)) shops[f[0]] = list = new List<DeliveryCategory>();
                list.Add(category);
            }
            // shop.tsv columns: shop, category, product, price, stock, fast food, discountable,
            // item kind and replacement kind. Each product is saved as "Product." plus its name.
            var product = Saved("Product." + f[2], ScriptableObject.CreateInstance<DeliveryProduct>());
            product.name = product.title = f[2];
            product.price = Number(f[3]);
            product.stock = int.Parse(f[4], CultureInfo.InvariantCulture);
            product.isFastFood = f[5] == "yes";
            product.canBeDiscounted = f[6] == "yes";
            product.replacementFor = System.Enum.Parse<ReplacementItemKind>(f[8]);
            // The item kind "Item" reuses the household prefab whose name equals the product's.
            // Any other kind builds a new prefab and stores it in Items under the product name:
            // either a broom or food.
            product.itemPrefab = f[7] == "Item" ? Items[f[2]] : (Items[f[2]] = Saved("Item." + f[2], World.Asset(f[2], go =>
            {
                // A food kind is "Food:" followed by an action: "Food:EatSandwich" gives the
                // action "EatSandwich" and counts as a meal because it starts with "Food:Eat",
                // while "Food:Snack" gives "Snack" and does not count as a meal.
                if (f[7] == "Broom") Scenes.MakeBroom(go);
                else Scenes.MakeFood(go, f[7].Substring(5), 1f, null, null, f[7].StartsWith("Food:Eat"));
            })));
            entry.products.Add(product);
        }
        // The product arrays are filled only after every row has been read, so each category gets
        // all its products.
        foreach (var (category, products) in categories.Values) category.products = products.ToArray();
        // Build throws KeyNotFoundException when shop.tsv has no rows for that shop name.
        DeliveryCatalog Build(string shop)
        {
            var catalog = ScriptableObject.CreateInstance<DeliveryCatalog>();
            catalog.name = shop;
            catalog.categories = shops[shop].ToArray();
            return catalog;
        }
        Catalog = Build("Delivery");
        DarkCatalog = Build("DarkCat");
    }

    /// <summary>report.tsv: category, then "action" with id, score and tags, or "rule" with tag,
    /// condition and score.</summary>
    private void ReadReport()
    {
        // Categories are created the first time they are seen, in file order. Column 0 is also
        // parsed as the ReportCategory the category carries.
        var byCategory = new Dictionary<string, DailyReportCategoryDatabase>();
        foreach (var f in Rows("report.tsv"))
        {
            if (!byCategory.TryGetValue(f[0], out var category))
            {
                category = byCategory[f[0]] = ScriptableObject.CreateInstance<DailyReportCategoryDatabase>();
                category.name = f[0];
                category.Set("category", System.Enum.Parse<ReportCategory>(f[0]));
                Categories.Add(category);
            }
            // Only rows marked exactly "action" are actions, and their tag column is optional;
            // every other row is read as a rule with a tag, a condition and a score.
            if (f[1] == "action")
                ((List<ReportAction>)Serialized.Get(category, "actions")).Add(new ReportAction
                {
                    id = f[2], score = Number(f[3]),
                    tags = f.Length > 4 ? f[4].Split(',').Select(System.Enum.Parse<ReportTag>).ToList() : new List<ReportTag>()
                });
            else
                ((List<ReportRule>)Serialized.Get(category, "rules")).Add(new ReportRule
                {
                    tag = System.Enum.Parse<ReportTag>(f[2]), condition = System.Enum.Parse<ReportRuleCondition>(f[3]), score = Number(f[4])
                });
        }
    }

    /// <summary>plans.tsv: "activity" with pool, introduction day, title and action ids, or "habit"
    /// with id, title and action ids.</summary>
    private void ReadPlans()
    {
        // The activities list is taken from the saved asset and filled in place.
        Vacation = Saved("VacationPlans", ScriptableObject.CreateInstance<VacationPlans>());
        var activities = (List<VacationPlans.Activity>)Serialized.Get(Vacation, "activities");
        foreach (var f in Rows("plans.tsv"))
        {
            // Habit rows give id, title and a comma-separated list of actions; every other row is
            // an activity with pool, introduction day, title and action ids.
            if (f[0] == "habit") { Habits.Add((f[1], f[2], f[3].Split(',').ToList())); continue; }
            activities.Add(new VacationPlans.Activity
            {
                pool = System.Enum.Parse<VacationPlans.Pool>(f[1]), introductionDay = int.Parse(f[2], CultureInfo.InvariantCulture),
                title = f[3], actionIds = f[4].Split(',').ToList()
            });
        }
    }

    /// <summary>
    /// Title and asset name are the same. The duration is at least 1 minute, so 0 becomes 1.
    /// </summary>
    private static StatusEffectDefinition Effect(string title, StatusEffectLifetime lifetime, int minutes, params StatusModifier[] modifiers)
    {
        var effect = ScriptableObject.CreateInstance<StatusEffectDefinition>();
        effect.name = effect.title = title;
        effect.lifetime = lifetime;
        effect.durationMinutes = Mathf.Max(1, minutes);
        effect.modifiers = modifiers;
        return effect;
    }

    /// <summary>
    /// A null event argument becomes an empty string parameter.
    /// </summary>
    private static AnimationClip Clip(string name, float length, params (float time, string function, string argument)[] events)
    {
        var clip = new AnimationClip { name = name, length = length };
        var list = new List<AnimationEvent>();
        foreach (var (time, function, argument) in events)
            list.Add(new AnimationEvent { time = time, functionName = function, stringParameter = argument ?? "" });
        clip.events = list.ToArray();
        return clip;
    }

    /// <summary>
    /// On leaves when the trigger fires, and When compares a bool; the 0 threshold plays no part in
    /// If and IfNot. AtEnd's exit time of 1 waits for the clip's end.
    /// </summary>
    private static AnimatorTransitionData On(string to, string trigger) => new AnimatorTransitionData
    {
        to = to, conditions = { (trigger, AnimatorConditionMode.If, 0f) }
    };
    private static AnimatorTransitionData When(string to, string parameter, bool value) => new AnimatorTransitionData
    {
        to = to, conditions = { (parameter, value ? AnimatorConditionMode.If : AnimatorConditionMode.IfNot, 0f) }
    };
    private static AnimatorTransitionData AtEnd(string to) => new AnimatorTransitionData { to = to, exitTime = 1f };

    /// <summary>A repeated use (a strum, a squeeze): "Use" at 0.2 s, the next press welcome from the
    /// combo window at 0.35 s.</summary>
    private static AnimatorStateData Combo(string name)
    {
        // The 0.6 s clip is scaled by InteractionSpeed. Its own trigger leads back into the state,
        // so each press within the loop starts it again; without a press it returns to idle at the
        // end.
        var state = new AnimatorStateData { name = name, speedParameter = "InteractionSpeed", clip = Clip(name, 0.6f, (0.2f, "onAnimationEvent", "Use"), (0.35f, "ComboWindow", null)) };
        state.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>().Set("allowCombo", true));
        return state;
    }

    /// <summary>The workout dummy: the lift and the lowering its game drives.</summary>
    public static RuntimeAnimatorController WorkoutController()
    {
        // Two 1 s states with no parameters and no transitions; changing between them is left to
        // whatever plays the states.
        var controller = new RuntimeAnimatorController { name = "Workout" };
        var layer = new AnimatorLayerData { name = "Base Layer" };
        layer.states.Add(new AnimatorStateData { name = "Workout_Lift", clip = Clip("Workout_Lift", 1f) });
        layer.states.Add(new AnimatorStateData { name = "Workout_Lower", clip = Clip("Workout_Lower", 1f) });
        controller.layers.Add(layer);
        return controller;
    }

    /// <summary>
    /// Idle; Use (a fill of the target at 0.3 s); Throw (drop at 0.2 s); Eat (the item's own use,
    /// "Use" at 0.3 s and "Finish" at 0.8 s); Drink (a bottle opened, then drunk: "Use" at 0.3 s and
    /// 0.7 s, "Finish" at 1.1 s); Sweep (the broom's use, "Use" at 0.4 s and "Finish"
    /// at 0.9 s); OpenBox (the delivery box's use, "Use" at 0.4 s); Guitar and Squeeze (repeated
    /// uses); Phone_Open (the phone in the hand at 0.1 s, handed to the UI at 0.3 s), Phone_Loop
    /// and Phone_Call_Loop (a meow each 1.5 s of a call); WakeUp.
    /// </summary>
    public static RuntimeAnimatorController PlayerController()
    {
        // The trigger names must match the ones the items use, such as "trEat", "trDrink" and
        // "trGuitar". "trTrow" and "trBSqush" are used as spelled.
        var controller = new RuntimeAnimatorController { name = "Player" };
        foreach (var trigger in new[] { "trUse", "trTrow", "trEat", "trDrink", "trBroom", "trBox", "trGuitar", "trBSqush", "trWakeup" })
            controller.parameters.Add(new AnimatorControllerParameter { name = trigger, type = AnimatorControllerParameterType.Trigger });
        controller.parameters.Add(new AnimatorControllerParameter { name = "blPhone", type = AnimatorControllerParameterType.Bool });
        controller.parameters.Add(new AnimatorControllerParameter { name = "blPhoneCall", type = AnimatorControllerParameterType.Bool });
        controller.parameters.Add(new AnimatorControllerParameter { name = "HoldType", type = AnimatorControllerParameterType.Int });
        // States that name InteractionSpeed play at its value: at 2, the 1 s Eat clip takes 0.5 s
        // and its events arrive at 0.15 s and 0.4 s.
        controller.parameters.Add(new AnimatorControllerParameter { name = "InteractionSpeed", type = AnimatorControllerParameterType.Float, defaultFloat = 1f });

        var layer = new AnimatorLayerData { name = "Base Layer" };
        var idle = new AnimatorStateData { name = "Armature|Idle", clip = Clip("Idle", 1f) };
        idle.clip.isLooping = true;
        // Use and Throw have no solo-use behaviour, unlike Eat, Drink, Sweep, OpenBox and the two
        // combo states.
        var use = new AnimatorStateData { name = "Use", speedParameter = "InteractionSpeed", clip = Clip("Use", 0.5f, (0.3f, "AnimationUse", null)) };
        var drop = new AnimatorStateData { name = "Throw", speedParameter = "InteractionSpeed", clip = Clip("Throw", 0.4f, (0.2f, "AnimationDrop", null)) };
        var eat = new AnimatorStateData { name = "Eat", speedParameter = "InteractionSpeed", clip = Clip("Eat", 1f, (0.3f, "onAnimationEvent", "Use"), (0.8f, "onAnimationEvent", "Finish")) };
        eat.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>());
        var drink = new AnimatorStateData { name = "Drink", speedParameter = "InteractionSpeed", clip = Clip("Drink", 1.2f, (0.3f, "onAnimationEvent", "Use"), (0.7f, "onAnimationEvent", "Use"), (1.1f, "onAnimationEvent", "Finish")) };
        drink.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>());
        var sweep = new AnimatorStateData { name = "Sweep", speedParameter = "InteractionSpeed", clip = Clip("Sweep", 1f, (0.4f, "onAnimationEvent", "Use"), (0.9f, "onAnimationEvent", "Finish")) };
        sweep.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>());
        var unbox = new AnimatorStateData { name = "OpenBox", speedParameter = "InteractionSpeed", clip = Clip("OpenBox", 0.8f, (0.4f, "onAnimationEvent", "Use"), (0.7f, "onAnimationEvent", "Finish")) };
        unbox.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>());
        var play = Combo("Guitar");
        var squeeze = Combo("Squeeze");
        var phone = new AnimatorStateData { name = "Phone_Open", clip = Clip("Phone_Open", 0.5f, (0.1f, "ActivateSmartPhone", null), (0.3f, "ActivateSmartPhoneUI", null)) };
        var phoneLoop = new AnimatorStateData { name = "Phone_Loop", clip = Clip("Phone_Loop", 1f) };
        phoneLoop.clip.isLooping = true;
        // The meow fires once per 1.5 s loop, at 0.7 s into it.
        var call = new AnimatorStateData { name = "Phone_Call_Loop", clip = Clip("Phone_Call_Loop", 1.5f, (0.7f, "PlayPhoneCallMeow", null)) };
        call.clip.isLooping = true;
        var wake = new AnimatorStateData { name = "WakeUp", clip = Clip("WakeUp", 1.5f) };
        // From idle, each action trigger leads to its state, and every action state goes back to
        // idle at the end of its clip.
        idle.transitions.Add(On("Use", "trUse"));
        idle.transitions.Add(On("Throw", "trTrow"));
        idle.transitions.Add(On("Eat", "trEat"));
        idle.transitions.Add(On("Drink", "trDrink"));
        idle.transitions.Add(On("Sweep", "trBroom"));
        idle.transitions.Add(On("OpenBox", "trBox"));
        idle.transitions.Add(On("Guitar", "trGuitar"));
        idle.transitions.Add(On("Squeeze", "trBSqush"));
        play.transitions.Add(On("Guitar", "trGuitar"));
        squeeze.transitions.Add(On("Squeeze", "trBSqush"));
        play.transitions.Add(AtEnd("Armature|Idle"));
        squeeze.transitions.Add(AtEnd("Armature|Idle"));
        idle.transitions.Add(When("Phone_Open", "blPhone", true));
        // The wake-up trigger works from any state, and WakeUp returns to idle when its 1.5 s clip
        // ends.
        layer.anyState.Add(On("WakeUp", "trWakeup"));
        use.transitions.Add(AtEnd("Armature|Idle"));
        drop.transitions.Add(AtEnd("Armature|Idle"));
        eat.transitions.Add(AtEnd("Armature|Idle"));
        sweep.transitions.Add(AtEnd("Armature|Idle"));
        drink.transitions.Add(AtEnd("Armature|Idle"));
        unbox.transitions.Add(AtEnd("Armature|Idle"));
        // With blPhone on, the opening plays into the loop. Clearing blPhone leaves either state
        // for idle. blPhoneCall switches between the loop and the call loop.
        phone.transitions.Add(When("Armature|Idle", "blPhone", false));
        phone.transitions.Add(AtEnd("Phone_Loop"));
        phoneLoop.transitions.Add(When("Armature|Idle", "blPhone", false));
        phoneLoop.transitions.Add(When("Phone_Call_Loop", "blPhoneCall", true));
        call.transitions.Add(When("Phone_Loop", "blPhoneCall", false));
        wake.transitions.Add(AtEnd("Armature|Idle"));
        // Every state has to be added here, or the transitions that name it point at nothing.
        layer.states.AddRange(new[] { idle, use, drop, eat, drink, sweep, unbox, play, squeeze, phone, phoneLoop, call, wake });
        controller.layers.Add(layer);
        return controller;
    }
}
