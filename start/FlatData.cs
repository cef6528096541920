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

public sealed class FlatData
{
    public ActionTimeDatabase Actions;
    public StatusEffectDefinition SugarRush, SugarCrash, Full, AntiDepressant, SleepDeprivation, Dirty;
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
    public List<JobData> Jobs = new List<JobData>();
    private readonly SaveAssetCatalog _catalog = ScriptableObject.CreateInstance<SaveAssetCatalog>();
    private static FlatData _loaded;

    public static FlatData Load() => _loaded ??= Read();

    private static IEnumerable<string[]> Rows(string file)
    {
        foreach (var line in File.ReadAllLines(Path.Combine(Data.Folder, file)))
            if (!line.StartsWith("#") && line.Trim().Length > 0) yield return line.Split('\t');
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private T Saved<T>(string id, T asset) where T : Object
    {
        _catalog.entries.Add(new SaveAssetCatalog.Entry { id = id, asset = asset });
        return asset;
    }

    private static FlatData Read()
    {
        var actions = ScriptableObject.CreateInstance<ActionTimeDatabase>();
        actions.entries = new List<ActionTimeData>();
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
        data.SugarCrash = Effect("Sugar crash", StatusEffectLifetime.GameMinutes, 60, new StatusModifier(StatusParameter.MovementSpeed, 0.5f));
        data.SugarRush = Effect("Sugar rush", StatusEffectLifetime.GameMinutes, 30, new StatusModifier(StatusParameter.MovementSpeed, 1.5f));
        data.SugarRush.afterExpiryEffect = data.SugarCrash;
        data.Full = Effect("Full", StatusEffectLifetime.UntilEndOfDay, 0, new StatusModifier(StatusParameter.InteractionPower, 2f));
        data.AntiDepressant = Effect("Antidepressant", StatusEffectLifetime.GameMinutes, 720, new StatusModifier(StatusParameter.MaxHappyPoints, 2f));
        data.SleepDeprivation = Effect("Sleep deprived", StatusEffectLifetime.GameMinutes, 240, new StatusModifier(StatusParameter.SleepChanceMultiplier, 1.5f), new StatusModifier(StatusParameter.MovementSpeed, 0.8f));
        data.Dirty = Effect("Dirty room", StatusEffectLifetime.UntilEndOfDay, 0, new StatusModifier(StatusParameter.HappinessSuccessChance, 0.8f));
        foreach (var effect in new[] { data.SugarRush, data.SugarCrash, data.Full, data.AntiDepressant, data.SleepDeprivation, data.Dirty })
            data.Saved(effect.name, effect);

        data.AppleCore = data.Saved("AppleCore", Trash("AppleCore", 0.08f, true));
        data.RottenFood = data.Saved("RottenFood", Trash("RottenFood", 0.15f, false));
        data.Dirt = new[] { data.Saved("DirtStain", Trash("DirtStain", 0.4f, false)), data.Saved("DustBunny", Trash("DustBunny", 0.2f, false)) };
        data.ReadReport();
        data.ReadPlans();
        data.ReadContacts();
        data.Cardboard = data.Saved("Cardboard", Trash("Cardboard", 0.3f, false));
        data.Wrapper = data.Saved("SnackWrapper", Trash("SnackWrapper", 0.1f, false));
        data.ReadShops();
        data.DeliveryBox = data.Saved("DeliveryBox", Scenes.DeliveryBoxPrefab(data.Cardboard));
        data.ReadJobs();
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

    /// <summary>jobs.tsv: the job listings, and the skill database of every skill (its icon named
    /// after it).</summary>
    private void ReadJobs()
    {
        Skills = ScriptableObject.CreateInstance<SkillDatabase>();
        Skills.skills = new List<SkillEntry>();
        foreach (SkillType skill in System.Enum.GetValues(typeof(SkillType)))
            Skills.skills.Add(new SkillEntry { skillType = skill, skillIcon = new Sprite { name = skill.ToString() } });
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
        foreach (var f in Rows("contacts.tsv"))
        {
            var contact = Saved("Contact." + f[0], ScriptableObject.CreateInstance<ChatData>());
            contact.name = f[0];
            contact.characterWord = f[1];
            contact.characterEmoji = f[2].Split(' ').ToList();
            contact.answerEmoji = f[3].Split(' ').ToList();
            contact.timeToForger = int.Parse(f[4], CultureInfo.InvariantCulture);
            contact.canCall = f[5] == "yes";
            ScriptableObject rule = f[6] switch
            {
                "Mother" => ScriptableObject.CreateInstance<MotherChatRule>(),
                "Friend" => ScriptableObject.CreateInstance<FriendChatRule>(),
                "Gambler" => ScriptableObject.CreateInstance<GamblerChatRule>(),
                "Luck" => ScriptableObject.CreateInstance<RollLuckRule>(),
                _ => null
            };
            contact.Set("specialRule", rule);
            int rgb = int.Parse(f[7].Substring(1), NumberStyles.HexNumber);
            contact.characterColor = new Color((rgb >> 16) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
            contact.characterAvatar = new Sprite { name = f[0] };
            Contacts.Add(contact);
        }
    }

    /// <summary>shop.tsv: the two shops' categories and products, and the items they deliver.</summary>
    private void ReadShops()
    {
        var categories = new Dictionary<string, (DeliveryCategory category, List<DeliveryProduct> products)>();
        var shops = new Dictionary<string, List<DeliveryCategory>>();
        foreach (var f in Rows("shop.tsv"))
        {
            if (!categories.TryGetValue(f[1], out var entry))
            {
                var category = ScriptableObject.CreateInstance<DeliveryCategory>();
                category.name = category.title = f[1];
                category.description = f[0] == "DarkCat" ? "No questions asked" : "Delivered to the door";
                categories[f[1]] = entry = (category, new List<DeliveryProduct>());
                if (!shops.TryGetValue(f[0], out var list)) shops[f[0]] = list = new List<DeliveryCategory>();
                list.Add(category);
            }
            var product = Saved("Product." + f[2], ScriptableObject.CreateInstance<DeliveryProduct>());
            product.name = product.title = f[2];
            product.price = Number(f[3]);
            product.stock = int.Parse(f[4], CultureInfo.InvariantCulture);
            product.isFastFood = f[5] == "yes";
            product.canBeDiscounted = f[6] == "yes";
            product.replacementFor = System.Enum.Parse<ReplacementItemKind>(f[8]);
            product.itemPrefab = Items[f[2]] = Saved("Item." + f[2], World.Asset(f[2], go =>
            {
                if (f[7] == "Broom") Scenes.MakeBroom(go);
                else Scenes.MakeFood(go, f[7].Substring(5), 1f, null, null, f[7].StartsWith("Food:Eat"));
            }));
            entry.products.Add(product);
        }
        foreach (var (category, products) in categories.Values) category.products = products.ToArray();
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
        Vacation = Saved("VacationPlans", ScriptableObject.CreateInstance<VacationPlans>());
        var activities = (List<VacationPlans.Activity>)Serialized.Get(Vacation, "activities");
        foreach (var f in Rows("plans.tsv"))
        {
            if (f[0] == "habit") { Habits.Add((f[1], f[2], f[3].Split(',').ToList())); continue; }
            activities.Add(new VacationPlans.Activity
            {
                pool = System.Enum.Parse<VacationPlans.Pool>(f[1]), introductionDay = int.Parse(f[2], CultureInfo.InvariantCulture),
                title = f[3], actionIds = f[4].Split(',').ToList()
            });
        }
    }

    private static StatusEffectDefinition Effect(string title, StatusEffectLifetime lifetime, int minutes, params StatusModifier[] modifiers)
    {
        var effect = ScriptableObject.CreateInstance<StatusEffectDefinition>();
        effect.name = effect.title = title;
        effect.lifetime = lifetime;
        effect.durationMinutes = Mathf.Max(1, minutes);
        effect.modifiers = modifiers;
        return effect;
    }

    private static AnimationClip Clip(string name, float length, params (float time, string function, string argument)[] events)
    {
        var clip = new AnimationClip { name = name, length = length };
        var list = new List<AnimationEvent>();
        foreach (var (time, function, argument) in events)
            list.Add(new AnimationEvent { time = time, functionName = function, stringParameter = argument ?? "" });
        clip.events = list.ToArray();
        return clip;
    }

    private static AnimatorTransitionData On(string to, string trigger) => new AnimatorTransitionData
    {
        to = to, conditions = { (trigger, AnimatorConditionMode.If, 0f) }
    };
    private static AnimatorTransitionData When(string to, string parameter, bool value) => new AnimatorTransitionData
    {
        to = to, conditions = { (parameter, value ? AnimatorConditionMode.If : AnimatorConditionMode.IfNot, 0f) }
    };
    private static AnimatorTransitionData AtEnd(string to) => new AnimatorTransitionData { to = to, exitTime = 1f };

    /// <summary>
    /// Idle; Use (a fill of the target at 0.3 s); Throw (drop at 0.2 s); Eat (the item's own use,
    /// "Use" at 0.3 s and "Finish" at 0.8 s); Sweep (the broom's use, "Use" at 0.4 s and "Finish"
    /// at 0.9 s); OpenBox (the delivery box's use, "Use" at 0.4 s); Phone_Open (the phone in the hand at 0.1 s, handed to the UI at 0.3 s), Phone_Loop
    /// and Phone_Call_Loop (a meow each 1.5 s of a call); WakeUp.
    /// </summary>
    public static RuntimeAnimatorController PlayerController()
    {
        var controller = new RuntimeAnimatorController { name = "Player" };
        foreach (var trigger in new[] { "trUse", "trTrow", "trEat", "trBroom", "trBox", "trWakeup" })
            controller.parameters.Add(new AnimatorControllerParameter { name = trigger, type = AnimatorControllerParameterType.Trigger });
        controller.parameters.Add(new AnimatorControllerParameter { name = "blPhone", type = AnimatorControllerParameterType.Bool });
        controller.parameters.Add(new AnimatorControllerParameter { name = "blPhoneCall", type = AnimatorControllerParameterType.Bool });
        controller.parameters.Add(new AnimatorControllerParameter { name = "HoldType", type = AnimatorControllerParameterType.Int });
        controller.parameters.Add(new AnimatorControllerParameter { name = "InteractionSpeed", type = AnimatorControllerParameterType.Float, defaultFloat = 1f });

        var layer = new AnimatorLayerData { name = "Base Layer" };
        var idle = new AnimatorStateData { name = "Armature|Idle", clip = Clip("Idle", 1f) };
        idle.clip.isLooping = true;
        var use = new AnimatorStateData { name = "Use", speedParameter = "InteractionSpeed", clip = Clip("Use", 0.5f, (0.3f, "AnimationUse", null)) };
        var drop = new AnimatorStateData { name = "Throw", speedParameter = "InteractionSpeed", clip = Clip("Throw", 0.4f, (0.2f, "AnimationDrop", null)) };
        var eat = new AnimatorStateData { name = "Eat", speedParameter = "InteractionSpeed", clip = Clip("Eat", 1f, (0.3f, "onAnimationEvent", "Use"), (0.8f, "onAnimationEvent", "Finish")) };
        eat.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>());
        var sweep = new AnimatorStateData { name = "Sweep", speedParameter = "InteractionSpeed", clip = Clip("Sweep", 1f, (0.4f, "onAnimationEvent", "Use"), (0.9f, "onAnimationEvent", "Finish")) };
        sweep.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>());
        var unbox = new AnimatorStateData { name = "OpenBox", speedParameter = "InteractionSpeed", clip = Clip("OpenBox", 0.8f, (0.4f, "onAnimationEvent", "Use"), (0.7f, "onAnimationEvent", "Finish")) };
        unbox.behaviours.Add(ScriptableObject.CreateInstance<SoloUseStateBehaviour>());
        var phone = new AnimatorStateData { name = "Phone_Open", clip = Clip("Phone_Open", 0.5f, (0.1f, "ActivateSmartPhone", null), (0.3f, "ActivateSmartPhoneUI", null)) };
        var phoneLoop = new AnimatorStateData { name = "Phone_Loop", clip = Clip("Phone_Loop", 1f) };
        phoneLoop.clip.isLooping = true;
        var call = new AnimatorStateData { name = "Phone_Call_Loop", clip = Clip("Phone_Call_Loop", 1.5f, (0.7f, "PlayPhoneCallMeow", null)) };
        call.clip.isLooping = true;
        var wake = new AnimatorStateData { name = "WakeUp", clip = Clip("WakeUp", 1.5f) };
        idle.transitions.Add(On("Use", "trUse"));
        idle.transitions.Add(On("Throw", "trTrow"));
        idle.transitions.Add(On("Eat", "trEat"));
        idle.transitions.Add(On("Sweep", "trBroom"));
        idle.transitions.Add(On("OpenBox", "trBox"));
        idle.transitions.Add(When("Phone_Open", "blPhone", true));
        layer.anyState.Add(On("WakeUp", "trWakeup"));
        use.transitions.Add(AtEnd("Armature|Idle"));
        drop.transitions.Add(AtEnd("Armature|Idle"));
        eat.transitions.Add(AtEnd("Armature|Idle"));
        sweep.transitions.Add(AtEnd("Armature|Idle"));
        unbox.transitions.Add(AtEnd("Armature|Idle"));
        phone.transitions.Add(When("Armature|Idle", "blPhone", false));
        phone.transitions.Add(AtEnd("Phone_Loop"));
        phoneLoop.transitions.Add(When("Armature|Idle", "blPhone", false));
        phoneLoop.transitions.Add(When("Phone_Call_Loop", "blPhoneCall", true));
        call.transitions.Add(When("Phone_Loop", "blPhoneCall", false));
        wake.transitions.Add(AtEnd("Armature|Idle"));
        layer.states.AddRange(new[] { idle, use, drop, eat, sweep, unbox, phone, phoneLoop, call, wake });
        controller.layers.Add(layer);
        return controller;
    }
}
