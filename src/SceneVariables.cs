/*
 * Holds the player's state for the current playthrough as a scene singleton. This covers outfit,
 * happy points, money, casino and leaf-game progress, alarm and bedtimes, known skills, the
 * wiki-learning target, today's actions, mini-game records and delivery orders. For morning saves,
 * CaptureSave writes all of it into one JSON object. RestoreSave checks that object, writes it
 * back, turns saved delivery ids back into prefabs through SaveAssets, and raises OutfitChanged
 * last. Awake records the starting skills and interview level, so the per-run counters count only
 * what was gained afterwards. Wiki learning picks one random unknown skill and keeps it as the
 * target until it becomes known.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Random = UnityEngine.Random;

public class SceneVariables : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// Set by the first instance to run Awake; any later instance destroys its own GameObject.
    /// </summary>
    public static SceneVariables Instance;
    public GameObject player;
    public CookingDatabase cookingDatabase;
    public SkillDatabase skillDatabase;

    [Header("Outfit")]
    [SerializeField, Min(0)] int currentOutfitIndex;

    [Header("HappyPoints")]
    [Min(0)] public int maxHappyPoints = 6;
    [Min(0)] public int happyPointsCap = 6;
    public int happyPoints;

    [Header("Money")]
    public float currentMoney = 3525.11f;
    public float moneyDecay;

    [Header("Casino (current playthrough)")]
    public bool casinoInitialized;
    [Min(0)] public float casinoReferenceBalance;
    public float casinoNetResult;

    [Header("Leaf game (current playthrough)")]
    [Min(1)] public int leafGameLevel = 1;
    [Min(0)] public int leafGameXp;
    [Min(1)] public int leafGameField = 1;
    [Tooltip("-1 starts a new field. Otherwise this is the number of leaves still present."), Min(-1)]
    public int leafGameRemaining = -1;
    public int leafGameFieldSeed;

    [Header("Sleep")]
    public bool alarmEnabled;
    [Range(0, 23)] public int alarmHours;
    public List<int> sleepTimes = new List<int>();

    public List<SkillType> knownSkills = new List<SkillType>();
    [Header("Wiki Learning")]
    [Range(0f, 1f)] public float wikiLearningProgress;
    /// <summary>
    /// Separate flag because the skill field alone cannot say whether a target has been picked.
    /// </summary>
    bool _hasWikiLearningSkill;
    SkillType _wikiLearningSkill;
    public float baseInterviewChance = 0.1f;
    [Header("Interview")]
    public int inverviewLevel;
    /// <summary>
    /// Copy of knownSkills taken in Awake, or null if the list was null then; used only as the
    /// baseline for SkillsLearnedThisRun.
    /// </summary>
    HashSet<SkillType> _startingSkills;
    int _startingInterviewLevel;
    HashSet<string> _todayActions = new HashSet<string>();

    [Header("MiniGames")]
    public float deliveryBoxMiniGameTime;
    public float workoutMiniGameTime;

    [Header("Delivery")]
    [Min(0)] public int deliveryMinutes = 180;
    /// <summary>
    /// Each inner list is one order of product prefabs; saves store them as asset ids via
    /// PrefabList.
    /// </summary>
    public List<List<GameObject>> deliveryOrder = new List<List<GameObject>>();

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => -900;
    /// <summary>
    /// leafStateVersion is written as 1 so RestoreSave can tell saves that carry leaf fields from
    /// ones where JsonUtility left it at 0.
    /// </summary>
    public string CaptureSave() => JsonUtility.ToJson(new SavedVariables
    {
        outfit = currentOutfitIndex,
        happy = happyPoints,
        limit = maxHappyPoints,
        cap = happyPointsCap,
        money = currentMoney,
        moneyDecay = moneyDecay,
        interview = inverviewLevel,
        casinoInitialized = casinoInitialized,
        referenceBalance = casinoReferenceBalance,
        netResult = casinoNetResult,
        leafStateVersion = 1,
        leafLevel = leafGameLevel,
        leafXp = leafGameXp,
        leafField = leafGameField,
        leafRemaining = leafGameRemaining,
        leafFieldSeed = leafGameFieldSeed,
        alarmEnabled = alarmEnabled,
        alarmHour = alarmHours,
        wikiProgress = wikiLearningProgress,
        hasWikiSkill = _hasWikiLearningSkill,
        wikiSkill = _wikiLearningSkill,
        skills = new List<SkillType>(knownSkills),
        bedtimes = new List<int>(sleepTimes),
        deliveryRecord = deliveryBoxMiniGameTime,
        workoutRecord = workoutMiniGameTime,
        actions = new List<string>(_todayActions),
        deliveryMinutes = deliveryMinutes,
        legacyOrders = CaptureLegacyOrders()
    });
    public void RestoreSave(string json)
    {
        var data = JsonUtility.FromJson<SavedVariables>(json);
        // All checks run before any field is assigned, so a rejected save throws and leaves the
        // current state untouched. For example, limit 7 with cap 6 is rejected, as is money that
        // is NaN or infinite.
        if (data == null || data.cap < 0 || data.limit < 0 || data.limit > data.cap
            || float.IsNaN(data.money) || float.IsInfinity(data.money) || data.skills == null || data.bedtimes == null
            || data.actions == null || data.legacyOrders == null)
            throw new InvalidOperationException("Invalid player state.");
        happyPoints = data.happy;
        maxHappyPoints = data.limit;
        happyPointsCap = data.cap;
        currentMoney = data.money;
        moneyDecay = data.moneyDecay;
        inverviewLevel = data.interview;
        casinoInitialized = data.casinoInitialized;
        casinoReferenceBalance = data.referenceBalance;
        casinoNetResult = data.netResult;
        // Without leaf data (version 0) the leaf game restarts fresh; otherwise values are
        // clamped, so a saved leafRemaining of -5 becomes -1, which starts a new field.
        leafGameLevel = data.leafStateVersion > 0 ? Mathf.Max(1, data.leafLevel) : 1;
        leafGameXp = data.leafStateVersion > 0 ? Mathf.Max(0, data.leafXp) : 0;
        leafGameField = data.leafStateVersion > 0 ? Mathf.Max(1, data.leafField) : 1;
        leafGameRemaining = data.leafStateVersion > 0 ? Mathf.Max(-1, data.leafRemaining) : -1;
        leafGameFieldSeed = data.leafStateVersion > 0 ? data.leafFieldSeed : 0;
        alarmEnabled = data.alarmEnabled;
        alarmHours = data.alarmHour;
        deliveryMinutes = data.deliveryMinutes;
        wikiLearningProgress = data.wikiProgress;
        _hasWikiLearningSkill = data.hasWikiSkill;
        _wikiLearningSkill = data.wikiSkill;
        deliveryBoxMiniGameTime = data.deliveryRecord;
        workoutMiniGameTime = data.workoutRecord;
        // The deserialized lists are adopted directly rather than copied.
        knownSkills = data.skills;
        sleepTimes = data.bedtimes;
        _todayActions = new HashSet<string>(data.actions);
        // Cleared first so restored orders replace, rather than extend, the ones already in
        // memory.
        deliveryOrder.Clear();
        foreach (var legacy in data.legacyOrders)
        {
            var products = new List<GameObject>();
            foreach (var id in legacy.prefabs) products.Add(SaveAssets.Get<GameObject>(id));
            deliveryOrder.Add(products);
        }
        // The event is raised even when the index did not change, unlike SetCurrentOutfit, so
        // listeners resync after a load.
        currentOutfitIndex = Mathf.Max(0, data.outfit);
        OutfitChanged?.Invoke(currentOutfitIndex);
    }
    public int CurrentOutfitIndex => currentOutfitIndex;
    public event Action<int> OutfitChanged;

    public void SetCurrentOutfit(int index)
    {
        // Negative indices are ignored, and re-selecting the current outfit raises no event; there
        // is no upper bound check here.
        if (index < 0 || currentOutfitIndex == index)
            return;
        currentOutfitIndex = index;
        OutfitChanged?.Invoke(index);
    }

    /// <summary>
    /// Gain since Awake: starting level 2 and current level 5 gives 3; a lower current level gives
    /// 0.
    /// </summary>
    internal int InterviewsThisRun => Mathf.Max(0, inverviewLevel - _startingInterviewLevel);
    internal int SkillsLearnedThisRun
    {
        get
        {
            if (knownSkills == null)
                return 0;
            // The set drops duplicates. With starting skills {A} and known [A, B, B], the result
            // is 1.
            var skills = new HashSet<SkillType>(knownSkills);
            if (_startingSkills != null)
                skills.ExceptWith(_startingSkills);
            return skills.Count;
        }
    }
    public IReadOnlyCollection<string> TodayActions => _todayActions;
    public event Action<string> TodayActionMarked;
    public bool HasUnlearnedSkills
    {
        get
        {
            if (skillDatabase == null || skillDatabase.skills == null)
                return false;
            // True as soon as one non-null database entry has a skill type not in knownSkills.
            foreach (var entry in skillDatabase.skills)
                if (entry != null && !knownSkills.Contains(entry.skillType))
                    return true;
            return false;
        }
    }
    public bool TryGetWikiLearningSkill(out SkillType skill)
    {
        // A target picked earlier is kept until it is learned; after that the flag is cleared and
        // a new one is drawn.
        if (_hasWikiLearningSkill && !knownSkills.Contains(_wikiLearningSkill))
        {
            skill = _wikiLearningSkill;
            return true;
        }
        _hasWikiLearningSkill = false;

        // Candidates are distinct, so a skill listed twice in the database is not twice as likely
        // to be picked.
        var candidates = new List<SkillType>();
        if (skillDatabase != null && skillDatabase.skills != null)
            foreach (var entry in skillDatabase.skills)
                if (entry != null && !knownSkills.Contains(entry.skillType) && !candidates.Contains(entry.skillType))
                    candidates.Add(entry.skillType);
        if (candidates.Count == 0)
        {
            // Agility only fills the out parameter; callers should rely on the false return.
            skill = SkillType.Agility;
            return false;
        }

        // Random.Range with int arguments excludes the upper bound, giving an index from 0 to
        // Count-1. Storing the pick makes repeated calls return the same skill.
        _wikiLearningSkill = candidates[Random.Range(0, candidates.Count)];
        _hasWikiLearningSkill = true;
        skill = _wikiLearningSkill;
        return true;
    }
    public bool CompleteWikiLearningSkill(out SkillType learnedSkill)
    {
        // Uses the same target TryGetWikiLearningSkill reports. Clearing the flag after adding
        // makes the next call draw a new skill.
        if (!TryGetWikiLearningSkill(out learnedSkill))
            return false;
        knownSkills.Add(learnedSkill);
        _hasWikiLearningSkill = false;
        return true;
    }

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // Baselines are taken here, before gameplay changes the values, so the run counters
        // measure from scene start.
        _startingSkills = knownSkills == null ? null : new HashSet<SkillType>(knownSkills);
        _startingInterviewLevel = inverviewLevel;
        player = GameObject.FindGameObjectWithTag("Player");
    }

    public bool DidTodayAction(string actionId)
    {
        return _todayActions.Contains(actionId);
    }

    public void MarkTodayAction(string actionId)
    {
        // Blank ids are ignored, and the event fires only the first time an id is added.
        // ClearTodayActions raises no event.
        if (!string.IsNullOrWhiteSpace(actionId) && _todayActions.Add(actionId))
            TodayActionMarked?.Invoke(actionId);
    }

    public void ClearTodayActions()
    {
        _todayActions.Clear();
    }

    // Store bedtimes
    public void AddSleepTime(int hour)
    {
        // Only the two most recent bedtimes are kept: [22, 23] plus 1 becomes [23, 1].
        sleepTimes.Add(hour);
        if (sleepTimes.Count > 2)
            sleepTimes.RemoveAt(0);
    }

    // Helper: compute "average" hour. For 2 entries, use difference.
    public int GetHabitualSleepHour()
    {
        if (sleepTimes.Count == 0)
            return 23;
        if (sleepTimes.Count == 1)
            return sleepTimes[0];

        // Example: [23, 1] gives diff -22, which wraps to 2; predicted is 23 + 1 = 24, which wraps
        // to 0. Integer division truncates toward zero, so a diff of -3 moves the result back only
        // 1 hour.
        int prev = sleepTimes[0];
        int diff = sleepTimes[1] - prev;

        // Handle wraparound
        if (diff > 12) diff -= 24;
        else if (diff < -12) diff += 24;

        int predicted = prev + (diff / 2);
        if (predicted < 0) predicted += 24;
        else if (predicted >= 24) predicted -= 24;

        return predicted;
    }

    /// <summary>
    /// Wrapper class, since JsonUtility cannot serialize a list of lists directly.
    /// </summary>
    [Serializable]
    sealed class PrefabList { public List<string> prefabs = new List<string>(); }
    [Serializable]
    sealed class SavedVariables
    {
        public int outfit, happy, limit, cap, interview, alarmHour, deliveryMinutes;
        public int leafStateVersion, leafLevel, leafXp, leafField, leafRemaining, leafFieldSeed;
        public float money, moneyDecay, referenceBalance, netResult, wikiProgress, deliveryRecord, workoutRecord;
        public bool casinoInitialized, alarmEnabled, hasWikiSkill;
        public SkillType wikiSkill;
        public List<SkillType> skills = new List<SkillType>();
        public List<int> bedtimes = new List<int>();
        public List<string> actions = new List<string>();
        public List<PrefabList> legacyOrders = new List<PrefabList>();
    }

    /// <summary>
    /// A null inner order is saved as an empty id list, so the order count and positions survive a
    /// save.
    /// </summary>
    List<PrefabList> CaptureLegacyOrders()
    {
        var orders = new List<PrefabList>();
        foreach (var products in deliveryOrder)
        {
            var ids = new PrefabList();
            if (products != null)
                foreach (var product in products) ids.prefabs.Add(SaveAssets.Id(product));
            orders.Add(ids);
        }
        return orders;
    }
}
