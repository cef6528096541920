/*
 * Builds each day's plan task list and tracks its completion from the actions marked in
 * SceneVariables. BeginDay picks the source of tasks: a queued next-day definition, the first-day
 * definition, or, while the scene's own definition is still in use, activities from the vacation
 * calendar filtered by CanOffer. CanOffer checks room objects, delivery stock and money. Marked
 * actions run Refresh, which updates progress, records the completion reward as an action and
 * raises PlansChanged. CaptureSave and RestoreSave store the chosen day as asset and action ids,
 * so a restore rebuilds the same tasks without choosing again.
 */
using System.Collections.Generic;
using UnityEngine;

public class DailyPlansManager : MonoBehaviour, IMorningSaveParticipant
{
    [SerializeField] private VacationPlans vacationPlans;
    [SerializeField] private HabitManager habitManager;

    [Header("Activity availability")]
    [SerializeField] private DeliveryShopManager deliveryShop;
    [SerializeField] private PlantPot plantPot;
    [SerializeField] private Kettle kettle;

    [HideInInspector, SerializeField] private DailyPlansDefinition definition;
    [HideInInspector, SerializeField] private DailyPlansDefinition firstDayDefinition;

    private DailyPlansDefinition _sceneDefault;
    private readonly HashSet<string> _triedActions = new();
    private List<DailyPlanTask> _selectedActivities;
    private bool _firstDay = true;
    private DailyPlansDefinition _nextDefinition;
    private bool _hasNextDefinition;
    private readonly DailyPlansProgress _progress = new();
    private SceneVariables _variables;

    public event System.Action<bool> PlansChanged;
    public IReadOnlyList<DailyPlanProgress> Tasks => _progress.Tasks;
    public bool Completed => _progress.Completed;

    public void Initialize(SceneVariables variables)
    {
        // Captured only while no variables are set yet, so it holds the serialized definition
        // before BeginDay or RestoreSave replaces it. The vacation branch compares against it.
        if (_variables == null) _sceneDefault = definition;
        // Unsubscribes from the previous variables first so that replacing them never leaves a
        // stale or duplicate handler.
        if (_variables != null) _variables.TodayActionMarked -= OnActionMarked;
        _variables = variables;
        // Subscribes here only when enabled; otherwise OnEnable subscribes later, which keeps
        // exactly one subscription.
        if (_variables != null && isActiveAndEnabled)
            _variables.TodayActionMarked += OnActionMarked;
        // Save restoration adopts the main game's definition itself; a new
        // day of the first visit still begins now.
        if (!MorningSave.IsLoading) BeginDay();
    }

    /// <summary>
    /// Consumed by the next BeginDay. Passing null still counts as queued and makes that day's
    /// definition null.
    /// </summary>
    public void SetNextDayDefinition(DailyPlansDefinition next)
    {
        _nextDefinition = next;
        _hasNextDefinition = true;
    }

    public void BeginDay()
    {
        List<DailyPlanTask> habits = habitManager != null ? habitManager.GetActiveTasks() : null;

        DailyPlansDefinition active = definition;
        if (_hasNextDefinition)
        {
            definition = _nextDefinition;
            _nextDefinition = null;
            _hasNextDefinition = false;
            active = definition;
        }
        else if (_firstDay && firstDayDefinition != null)
        {
            active = firstDayDefinition;
        }
        // Cleared after the first BeginDay whichever branch runs, so the first-day definition is
        // used at most once.
        _firstDay = false;

        // The scene starter yields to the vacation calendar outside its own
        // day; a definition the game assigned always wins.
        if (vacationPlans != null && definition == _sceneDefault && active == definition)
        {
            // Progress still holds the previous day's tasks here, so the vacation choice avoids
            // yesterday's and the habits' action ids.
            HashSet<string> used = new();
            foreach (DailyPlanProgress task in _progress.Tasks)
                used.UnionWith(task.ActionIds);
            if (habits != null)
                foreach (DailyPlanTask habit in habits)
                    used.UnionWith(habit.actionIds);

            int month = TimeManager.Instance.currentMonth;
            _selectedActivities = vacationPlans.Choose(month, _triedActions, used, CanOffer);
            // A null active definition and extra index -1 are what the save records for a vacation
            // day.
            _activeDefinition = null;
            _extraIndex = -1;
            _progress.SetTasks(_selectedActivities, habits, "DailyPlansCompleted");
        }
        else
        {
            BeginDefinition(active, habits);
        }
        // True is raised after a new task list is built, while Refresh raises false for progress
        // changes within the list.
        Refresh(notify: false);
        PlansChanged?.Invoke(true);
    }

    private void BeginDefinition(DailyPlansDefinition active, List<DailyPlanTask> habits)
    {
        // An invalid definition is logged and then treated as null, which gives no definition
        // tasks and no extra task.
        if (active != null && !active.Validate(out string error))
        {
            Debug.LogError($"Daily Plans '{active.name}': {error}", this);
            active = null;
        }

        int extra = ChooseExtra(active, habits);
        _selectedActivities = null;
        _activeDefinition = active;
        _extraIndex = extra;
        _progress.BeginDay(active, extra, habits);
    }

    private DailyPlansDefinition _activeDefinition;
    private int _extraIndex;

    private void OnActionMarked(string actionId)
    {
        Refresh(notify: true);
    }

    public void FinishDay()
    {
        if (_variables == null) return;
        _triedActions.UnionWith(_variables.TodayActions);
        if (habitManager != null) habitManager.FinishDay(_variables.DidTodayAction);
    }

    private bool CanOffer(DailyPlanTask task)
    {
        // Only the first action id of a task selects the availability rule; ids with no case are
        // always offered.
        switch (task.actionIds[0])
        {
            case "PC_Wiki":
                return _variables != null && _variables.HasUnlearnedSkills;
            case "Chatting":
                var messenger = MessengerManager.Instance;
                if (messenger == null) return false;
                foreach (ChatData contact in messenger.Contacts)
                    if (contact != null && !messenger.GetConversation(contact).Offline)
                        return true;
                return false;
            case "Workout":
                return !GameManager.Instance.AutoCompleteHouseholdMiniGames
                    && RoomHas<Gantel>();
            case "GuitarPlay":
                return RoomHas<Guitar>();
            case "DrinkCoffee":
                // && binds tighter than ||, so a coffee mug in the room is enough on its own, even
                // without a kettle.
                return kettle != null && kettle.isActiveAndEnabled
                    && (kettle.CoffeeUses > 0 || kettle.IsBrewing || kettle.IsReady || RoomHas<CoffeePack>())
                    || RoomHas<CoffeeMug>();
            case "PlantSeed":
                return plantPot != null && plantPot.isActiveAndEnabled && !plantPot.HasPlant
                    && (RoomHas<SeedPack>() || HasDelivery(IsSeedPack)
                        || CanBuy(p => IsSeedPack(p.itemPrefab)));
            case "WaterPlant":
                return plantPot != null && plantPot.isActiveAndEnabled && plantPot.CanWaterToday;
            case "OrderFastFood":
                return CanBuy(p => p.isFastFood);
            case "EatPizza":
            case "EatBurger":
            case "EatNuggets":
            case "EatFries":
            case "EatSalad":
            case "DrinkSoda":
                return CanBuy(p => Matches(p.itemPrefab)) || HasDelivery(Matches)
                    || RoomHas<SimpleFood>(food => task.actionIds.Contains(food.FoodActionId))
                    || RoomHas<FoodPack>(pack => Matches(pack.gameObject));

                // A food pack that still has items is judged by the item it holds, and an empty
                // pack matches nothing.
                bool Matches(GameObject item)
                {
                    if (item != null && item.TryGetComponent(out FoodPack pack))
                        item = pack.RemainingItems > 0 ? pack.ItemPrefab : null;
                    return item != null && item.TryGetComponent(out SimpleFood food)
                        && task.actionIds.Contains(food.FoodActionId);
                }
            default:
                return true;
        }
    }

    private static bool IsSeedPack(GameObject item)
    {
        return item != null && item.TryGetComponent(out SeedPack _);
    }

    private bool HasDelivery(System.Predicate<GameObject> matches)
    {
        // Counts an item already ordered from the shop or one waiting in a delivery box in the
        // room.
        return deliveryShop != null && deliveryShop.HasOrderedItem(matches)
            || RoomHas<DeliveryBox>(box => box.ContainsItem(matches));
    }

    private bool CanBuy(System.Predicate<DeliveryProduct> matches)
    {
        // Nothing can be bought while the shop is closed or another order is pending.
        if (deliveryShop == null || deliveryShop.Catalog == null
            || !deliveryShop.IsOpen || deliveryShop.HasPendingOrder)
            return false;
        deliveryShop.EnsureDiscounts();
        foreach (DeliveryCategory category in deliveryShop.Catalog.categories)
        {
            if (category == null || category.products == null) continue;
            foreach (DeliveryProduct product in category.products)
                if (product != null && product.itemPrefab != null && matches(product)
                    && deliveryShop.State.GetStock(product) > 0
                    && deliveryShop.State.GetPrice(product) <= (decimal)_variables.currentMoney)
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Scans every loaded T but counts only active ones in this object's scene that are gameplay
    /// transforms. A null predicate accepts any of them.
    /// </summary>
    private bool RoomHas<T>(System.Predicate<T> matches = null) where T : MonoBehaviour
    {
        foreach (T component in Object.FindObjectsByType<T>())
        {
            if (component.gameObject.scene != gameObject.scene
                || !component.isActiveAndEnabled
                || !WorldSaveState.IsGameplayTransform(component.transform))
                continue;
            if (matches == null || matches(component))
                return true;
        }
        return false;
    }

    private int ChooseExtra(DailyPlansDefinition plans, List<DailyPlanTask> habits)
    {
        // -1 means no extra task.
        if (plans == null || plans.extraTasks.Count == 0) return -1;
        var available = new List<int>();
        for (int i = 0; i < plans.extraTasks.Count; i++)
        {
            var extra = plans.extraTasks[i];
            // Skips wiki extras when no skills are left and extras that repeat a habit's actions.
            // Example: extras Workout, PC_Wiki, Guitar with a Workout habit and no skills leave
            // only index 2.
            if (extra.actionIds.Contains("PC_Wiki")
                && (_variables == null || !_variables.HasUnlearnedSkills))
                continue;

            if (habits == null || !habits.Exists(extra.HasSameActions))
                available.Add(i);
        }
        return available.Count == 0 ? -1 : available[Random.Range(0, available.Count)];
    }

    private void Refresh(bool notify)
    {
        if (_variables == null) return;
        // A wiki task also counts as done once all skills are learned and the relax variant was
        // done today.
        bool updated = _progress.Refresh(actionId => _variables.DidTodayAction(actionId)
            || actionId == "PC_Wiki" && !_variables.HasUnlearnedSkills
                && _variables.DidTodayAction("PC_WikiRelax"));

        // The reward is stored as a today action, so it is marked like any other action.
        if (_progress.TryClaimReward(out string reward))
            _variables.MarkTodayAction(reward);

        if (updated && notify)
            PlansChanged?.Invoke(false);
    }

    private void OnEnable()
    {
        // Before Initialize there is nothing to subscribe to; Initialize subscribes instead.
        if (_variables == null) return;
        _variables.TodayActionMarked += OnActionMarked;
        Refresh(notify: true);
    }

    private void OnDisable()
    {
        if (_variables != null)
            _variables.TodayActionMarked -= OnActionMarked;
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 250;

    public string CaptureSave()
    {
        // Vacation activities are saved by their first action id, which RestoreSave resolves again
        // through FindTask.
        return JsonUtility.ToJson(new SavedPlans
        {
            definition = SaveAssets.Id(definition),
            active = SaveAssets.Id(_activeDefinition),
            next = SaveAssets.Id(_nextDefinition),
            extra = _extraIndex,
            firstDay = _firstDay,
            hasNext = _hasNextDefinition,
            habits = habitManager != null ? habitManager.CaptureMorning() : null,
            vacation = _selectedActivities != null,
            activities = _selectedActivities?.ConvertAll(task => task.actionIds[0]),
            tried = new List<string>(_triedActions)
        });
    }

    public void RestoreSave(string json)
    {
        SavedPlans saved = JsonUtility.FromJson<SavedPlans>(json)
            ?? throw new System.InvalidOperationException("Invalid saved daily plans.");

        definition = SaveAssets.Get<DailyPlansDefinition>(saved.definition);
        _activeDefinition = SaveAssets.Get<DailyPlansDefinition>(saved.active);
        _nextDefinition = SaveAssets.Get<DailyPlansDefinition>(saved.next);
        _extraIndex = saved.extra;
        _firstDay = saved.firstDay;
        _hasNextDefinition = saved.hasNext;
        // -1 is accepted as no extra; any other index outside the saved definition's extra list
        // aborts the restore.
        if (_activeDefinition != null && _activeDefinition.extraTasks.Count > 0
            && (_extraIndex < -1 || _extraIndex >= _activeDefinition.extraTasks.Count))
            throw new System.InvalidOperationException("A saved daily task is no longer available.");

        if (habitManager != null)
            habitManager.RestoreMorning(saved.habits);

        var habits = habitManager != null ? habitManager.GetActiveTasks() : null;
        _triedActions.Clear();
        if (saved.tried != null)
            _triedActions.UnionWith(saved.tried);

        if (saved.vacation)
        {
            if (vacationPlans == null || saved.activities == null)
                throw new System.InvalidOperationException("Missing saved vacation plans.");
            // Each saved id must resolve to a vacation task, or the whole restore throws.
            _selectedActivities = saved.activities.ConvertAll(id =>
                vacationPlans.FindTask(id) ?? throw new System.InvalidOperationException("Missing vacation activity: " + id));
            _progress.SetTasks(_selectedActivities, habits, "DailyPlansCompleted");
        }
        else
        {
            _selectedActivities = null;
            _progress.BeginDay(_activeDefinition, _extraIndex, habits);
        }
        // This refresh uses plain DidTodayAction, without the wiki substitution used in Refresh.
        if (_variables != null) _progress.Refresh(_variables.DidTodayAction);
        // The reward of an already completed day is claimed without being marked again.
        if (_progress.Completed)
            _progress.TryClaimReward(out _);
        PlansChanged?.Invoke(true);
    }

    [System.Serializable]
    private sealed class SavedPlans
    {
        public string definition;
        public string active;
        public string next;
        public int extra;
        public bool firstDay;
        public bool hasNext;
        public bool vacation;
        public List<string> activities;
        public List<string> tried;
        public List<HabitManager.SavedHabit> habits;
    }
}
