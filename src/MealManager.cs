/*
 * Tracks eating across a day. A per-day meal count clears hunger on the first meal and flags
 * overeating past a limit. A per-dish history counts the distinct days each dish was eaten. After
 * enough waking time with no meal, a hunger effect starts and the stomach growls. The start of a
 * day resets the daily counters, and time advances drive the growl check. Capture and restore copy
 * the counters and history to and from a serializable form, and the history also picks a favorite
 * dish key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
[DisallowMultipleComponent]
public sealed class MealManager : MonoBehaviour
{
    [SerializeField, Min(1)] private int hoursUntilHungry = 6;
    [SerializeField, Min(0)] private int mealsBeforeOvereating = 3;
    [Tooltip("Eating the same dish on this many different days marks it as repetitive. Multiple servings in one day count once."), SerializeField, Min(2)] private int repeatedFoodFromDay = 4;
    [SerializeField] private StatusEffectDefinition hungerEffect;
    [SerializeField] private CharacterAudio stomachAudio;
    [SerializeField] private EndingsManager endingsManager;
    /// <summary>
    /// Keyed by food id with ordinal comparison. Each entry's eatenToday flag is cleared at the
    /// start of a day, so daysEaten grows at most once per day.
    /// </summary>
    private readonly Dictionary<string, FoodHistoryEntry> _foodHistory = new Dictionary<string, FoodHistoryEntry>(StringComparer.Ordinal);
    private int _mealsToday;
    /// <summary>
    /// The waking minute at which the next growl may play. Zero means no growl has played yet
    /// today, and that is the state that applies the hunger effect.
    /// </summary>
    private int _nextGrowlMinute;

    [Serializable]
    public sealed class FoodHistoryEntry
    {
        public string foodId;
        public int daysEaten;
        public bool eatenToday;
    }

    [Serializable]
    public sealed class SaveData
    {
        public int mealsToday;
        public int nextGrowlMinute;
        public System.Collections.Generic.List<FoodHistoryEntry> foods = new System.Collections.Generic.List<FoodHistoryEntry>();
    }
    private void OnEnable() { GameManager.OnNewDayStarted += BeginDay; TimeManager.MinutesAdvanced += OnMinutesAdvanced; }
    private void OnDisable() { GameManager.OnNewDayStarted -= BeginDay; TimeManager.MinutesAdvanced -= OnMinutesAdvanced; }
    /// <summary>
    /// Runs on each new day. It resets the meal count and growl timer and clears eatenToday, but
    /// keeps daysEaten.
    /// </summary>
    private void BeginDay()
    {
        _mealsToday = 0;
        _nextGrowlMinute = 0;
        foreach (FoodHistoryEntry entry in _foodHistory.Values) entry.eatenToday = false;
    }
    /// <summary>
    /// Records the dish first, then counts the meal. The first meal removes hunger. With the
    /// default limit of 3, the fourth and every later meal of the day marks overeating.
    /// </summary>
    public void RecordMeal(string foodId = null)
    {
        RecordFood(foodId);
        _mealsToday++;
        if (_mealsToday == 1) GameManager.Instance.RemoveStatusEffect(hungerEffect);
        if (_mealsToday <= mealsBeforeOvereating) return;
        SceneVariables.Instance.MarkTodayAction("Overeat");
        if (endingsManager != null) endingsManager.RecordAction("Overeat", 1f);
    }
    /// <summary>
    /// A blank or null id records nothing. Extra servings on the same day return early. With
    /// repeatedFoodFromDay at 4, a dish eaten on four separate days marks new food on the first day
    /// and repetition from the fourth day on.
    /// </summary>
    public void RecordFood(string foodId)
    {
        if (string.IsNullOrWhiteSpace(foodId)) return;
        if (!_foodHistory.TryGetValue(foodId, out FoodHistoryEntry entry)) _foodHistory.Add(foodId, entry = new FoodHistoryEntry { foodId = foodId });
        if (entry.eatenToday) return;
        entry.eatenToday = true; entry.daysEaten++;
        if (entry.daysEaten == 1) SceneVariables.Instance.MarkTodayAction("idNewFood");
        else if (entry.daysEaten >= repeatedFoodFromDay) SceneVariables.Instance.MarkTodayAction("idRepeatFood");
    }
    public SaveData CaptureMealState()
    {
        var data = new SaveData { mealsToday = _mealsToday, nextGrowlMinute = _nextGrowlMinute };
        // Entries are copied, so later meals do not change the captured data.
        foreach (FoodHistoryEntry entry in _foodHistory.Values) data.foods.Add(new FoodHistoryEntry { foodId = entry.foodId, daysEaten = entry.daysEaten, eatenToday = entry.eatenToday });
        return data;
    }
    /// <summary>
    /// Only dishes with a name key are counted. The favorite is the dish with the most days eaten,
    /// and a tie goes to the ordinally smaller id, so EatBurger beats EatPizza when both have 3
    /// days. Returns null if no listed dish was eaten.
    /// </summary>
    public string GetFavoriteFoodKey(out int distinctFoods)
    {
        distinctFoods = 0; FoodHistoryEntry favorite = null; string key = null;
        foreach (FoodHistoryEntry entry in _foodHistory.Values)
        {
            string candidateKey = DishNameKey(entry.foodId); if (candidateKey == null) continue;
            distinctFoods++;
            if (favorite == null || entry.daysEaten > favorite.daysEaten || (entry.daysEaten == favorite.daysEaten && string.CompareOrdinal(entry.foodId, favorite.foodId) < 0)) { favorite = entry; key = candidateKey; }
        }
        return key;
    }
    private static string DishNameKey(string foodId)
    {
        switch (foodId)
        {
            case "EatSandwich": return "product.sandwich"; case "EatPizza": return "product.pizza"; case "EatBurger": return "product.burger";
            case "EatNuggets": return "product.nuggets"; case "EatFries": return "product.fries"; case "EatSalad": return "product.salad";
            case "cup_noodles_red": return "product.noodles_red"; case "cup_noodles_blue": return "product.noodles_blue";
            case "EatCupNoodles": return "ending.food.cup_noodles"; case "EatHomemadeFood": return "ending.food.homemade"; case "EatSimpleFood": return "ending.food.simple";
            case "EatNoodles": return "ending.food.noodles"; case "EatRichNoodles": return "ending.food.rich_noodles"; default: return null;
        }
    }
    /// <summary>
    /// Validates everything into a separate dictionary before live state is touched, so an invalid
    /// save throws and leaves the current history as it was. Null data resets to an empty state.
    /// </summary>
    public void RestoreMealState(SaveData data)
    {
        var restoredFoods = new Dictionary<string, FoodHistoryEntry>(StringComparer.Ordinal);
        if (data != null)
        {
            if (data.foods == null || data.mealsToday < 0 || data.nextGrowlMinute < 0) throw new InvalidOperationException("Invalid saved meal state.");
            foreach (FoodHistoryEntry entry in data.foods)
            {
                // Rejects null or blank ids, counts below 1, duplicate ids, and int.MaxValue,
                // because RecordFood could not increment that count again.
                if (entry == null || string.IsNullOrWhiteSpace(entry.foodId) || entry.daysEaten < 1 || entry.daysEaten == int.MaxValue || restoredFoods.ContainsKey(entry.foodId)) throw new InvalidOperationException("Invalid saved food history.");
                restoredFoods.Add(entry.foodId, new FoodHistoryEntry { foodId = entry.foodId, daysEaten = entry.daysEaten, eatenToday = entry.eatenToday });
            }
        }
        _foodHistory.Clear();
        foreach (KeyValuePair<string, FoodHistoryEntry> entry in restoredFoods) _foodHistory.Add(entry.Key, entry.Value);
        _mealsToday = data?.mealsToday ?? 0;
        _nextGrowlMinute = data?.nextGrowlMinute ?? 0;
    }
    /// <summary>
    /// Growls only while nothing has been eaten today and no day transition, game over or load is
    /// active. Once waking time reaches hoursUntilHungry hours (360 minutes by default), the first
    /// pass applies hunger. Each pass plays a growl and schedules the next one 90 to 150 minutes
    /// later.
    /// </summary>
    private void OnMinutesAdvanced(int minutes)
    {
        GameManager manager = GameManager.Instance;
        if (_mealsToday != 0 || minutes <= 0 || manager == null || manager.IsDayTransitionActive || manager.IsGameOverActive || MorningSave.IsLoading || hungerEffect == null) return;
        int sinceWakeUp = TimeManager.Instance.minutesSinceWakeUp;
        if (sinceWakeUp < hoursUntilHungry * 60 || sinceWakeUp < _nextGrowlMinute) return;
        if (_nextGrowlMinute == 0) manager.ApplyStatusEffect(hungerEffect);
        if (stomachAudio != null) stomachAudio.PlayCharacterSound("StomachGrowl");
        _nextGrowlMinute = sinceWakeUp + UnityEngine.Random.Range(90, 151);
    }
}
