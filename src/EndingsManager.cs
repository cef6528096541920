/*
 * Tracks route scores and activity counters for one playthrough, then picks a single ending from
 * them. RecordAction adds weighted points to every habit rule and the work rule whose actions
 * match the id, and raises ScoresChanged when any score grows. The other Record methods only bump
 * counters. TrySelectEnding resolves an ending through TryResolveEnding and stores it; once a
 * title is stored, the recording calls stop changing state. EstimateJobOdds and GetAlcoholDuration
 * read the same scores, and the scores and counters are written to and restored from JSON as a
 * morning save participant.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class EndingsManager : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// Used both as the result when odds cannot be estimated and as the upper clamp in
    /// EstimateJobOdds; with zero progress the formula gives 15000^(1-0) = 15000.
    /// </summary>
    public const int InitialJobOdds = 15000;

    [Header("Alcohol tolerance")]
    [Tooltip("Uses the alcohol ending score. The current drink is counted after its duration is chosen.")]
    [SerializeField, Min(0f)] private int alcoholToleranceStartScore = 12;
    [SerializeField, Min(1f)] private int alcoholToleranceFullScore = 60;
    [SerializeField, Min(1f)] private int beerMinimumDurationMinutes = 10;
    [SerializeField, Min(1f)] private int wineMinimumDurationMinutes = 30;

    [Header("Current playthrough (reset at scene start)")]
    [SerializeField] private List<RouteScore> scores = new List<RouteScore>();
    [SerializeField] private EndingsDefinition definition;
    [SerializeField] private string selectedEndingTitle;
    [SerializeField] private string selectedEndingId;
    [SerializeField] private int alcoholicDrinks;
    [SerializeField] private int casinoSpins;
    [SerializeField] private int applicationsSent;
    [SerializeField] private int mealsPrepared;
    [SerializeField] private int workoutsCompleted;

    public bool HasSelectedEnding => !string.IsNullOrEmpty(selectedEndingTitle);
    public string SelectedEndingTitle => selectedEndingTitle;
    public string SelectedEndingId => selectedEndingId;
    public EndingsDefinition Definition => definition;
    public event Action ScoresChanged;

    private void Awake()
    {
        // These fields are serialized, so without this reset a run would start from whatever
        // values the scene asset holds.
        scores.Clear();
        selectedEndingTitle = null;
        selectedEndingId = null;
        alcoholicDrinks = casinoSpins = applicationsSent = mealsPrepared = workoutsCompleted = 0;
    }

    public void RecordAction(string actionId, float scoreMultiplier = 1f)
    {
        // Once an ending is locked in, further actions are ignored so the outcome cannot drift.
        if (HasSelectedEnding || string.IsNullOrWhiteSpace(actionId))
        {
            return;
        }

        // Rejects NaN, infinite, zero and negative multipliers, so a score can only grow by a
        // finite positive amount.
        if (float.IsNaN(scoreMultiplier) || float.IsInfinity(scoreMultiplier) || scoreMultiplier <= 0f)
        {
            return;
        }

        // Counters are updated before the definition check, so statistics still count drinks,
        // spins and workouts when no definition is assigned. Other ids affect only scores.
        switch (actionId)
        {
            case "DrinkBeer":
            case "DrinkWine":
            case "DrinkVodka":
                alcoholicDrinks++; break;
            case "CasinoSpin": casinoSpins++; break;
            case "Workout": workoutsCompleted++; break;
        }

        if (definition == null)
        {
            return;
        }

        var changed = false;
        foreach (var habit in definition.habits)
        {
            // Uses |= rather than || so that every rule is still scored after an earlier one has
            // already reported a change.
            changed |= AddScore(habit, actionId, scoreMultiplier);
        }

        changed |= AddScore(definition.work, actionId, scoreMultiplier);

        if (changed)
        {
            // Raised once per action, however many routes gained points.
            ScoresChanged?.Invoke();
        }
    }

    public void RecordApplicationSent()
    {
        if (!HasSelectedEnding)
        {
            applicationsSent++;
        }
    }

    public void RecordPreparedMeal(GameObject spawnedResult)
    {
        // A meal is counted only when the spawned object has a FoodItem whose ingredient is one of
        // the six listed types; any other result is ignored.
        if (HasSelectedEnding || spawnedResult == null ||
            !spawnedResult.TryGetComponent(out FoodItem food))
        {
            return;
        }

        var ingredient = food.ingredient;
        if (ingredient == IngredientType.CerealBox || ingredient == IngredientType.MashedPotato ||
            ingredient == IngredientType.Rice || ingredient == IngredientType.MashedPumpkin ||
            ingredient == IngredientType.Cucumber || ingredient == IngredientType.CookedNoodles)
        {
            mealsPrepared++;
        }
    }

    public EndingStatistics CaptureStatistics()
    {
        // Each singleton is optional. Without GameManager there is no favourite meal and the count
        // is zero; without TimeManager the month is 0; without SceneVariables the run values are
        // zero and the leaf level is 1. The last two flags are true when that route has any
        // positive score.
        var variables = SceneVariables.Instance;
        var meals = GameManager.Instance != null ? GameManager.Instance.Meals : null;
        string favouriteMeal = null;
        var favouriteMealCount = 0;
        if (meals != null)
        {
            favouriteMeal = meals.GetFavoriteFoodKey(out favouriteMealCount);
        }
        return new EndingStatistics(alcoholicDrinks, casinoSpins, applicationsSent,
            mealsPrepared, workoutsCompleted,
            TimeManager.Instance != null ? TimeManager.Instance.currentMonth : 0,
            variables != null ? variables.SkillsLearnedThisRun : 0,
            variables != null ? variables.InterviewsThisRun : 0,
            variables != null ? variables.casinoNetResult : 0f,
            variables != null ? variables.leafGameLevel : 1,
            favouriteMealCount, favouriteMeal,
            GetScore("medication") > 0f, GetScore("drugs") > 0f);
    }

    /// <summary>
    /// Sums the weights of every matching action in the rule, flooring negative weights at 0, and
    /// multiplies by the multiplier. For example, weights 2 and 3 with multiplier 1.5 gain 7.5. A
    /// zero gain returns false, so no empty entry is ever added.
    /// </summary>
    private bool AddScore(EndingRule rule, string actionId, float scoreMultiplier)
    {
        if (rule == null || string.IsNullOrWhiteSpace(rule.id) || rule.actions == null)
        {
            return false;
        }

        var gained = 0f;
        foreach (var action in rule.actions)
        {
            if (action != null && action.actionId == actionId)
            {
                gained += Mathf.Max(0f, action.weight) * scoreMultiplier;
            }
        }

        if (gained == 0f)
        {
            return false;
        }

        foreach (var routeScore in scores)
        {
            if (routeScore.id == rule.id)
            {
                routeScore.score += gained;
                return true;
            }
        }

        scores.Add(new RouteScore { id = rule.id, score = gained });
        return true;
    }

    public float GetScore(string routeId)
    {
        // A blank id, or a route that has not gained points yet, reads as 0.
        if (string.IsNullOrWhiteSpace(routeId))
        {
            return 0f;
        }

        foreach (var routeScore in scores)
        {
            if (routeScore.id == routeId)
            {
                return routeScore.score;
            }
        }

        return 0f;
    }

    public int GetAlcoholDuration(string actionId, int baseMinutes)
    {
        // Only beer and wine scale with tolerance; any other id returns the base, raised to at
        // least 1. Worked example: start 12, full 60, alcohol score 36 gives range 48 and
        // tolerance 0.5. With wine minimum 30 and base 90, the result is 90 + (30-90)*0.5 = 60.
        var normalBase = Mathf.Max(1, baseMinutes);
        int fastestMinutes;
        switch (actionId)
        {
            case "DrinkBeer": fastestMinutes = beerMinimumDurationMinutes; break;
            case "DrinkWine": fastestMinutes = wineMinimumDurationMinutes; break;
            default: return normalBase;
        }

        var tolerancePenalty = Mathf.Max(0, alcoholToleranceStartScore);
        var toleranceRange = Mathf.Max(1f, alcoholToleranceFullScore - tolerancePenalty);
        var tolerance = Mathf.Clamp01((GetScore("alcohol") - tolerancePenalty) / toleranceRange);
        // Clamping to the base means a base shorter than the minimum is never lengthened.
        fastestMinutes = Mathf.Clamp(fastestMinutes, 1, normalBase);
        return Mathf.RoundToInt(normalBase + (fastestMinutes - normalBase) * tolerance);
    }

    public bool TrySelectEnding(int completedMonth, SceneVariables variables, out string title)
    {
        // Repeat calls return true with the cached title. When resolution fails, nothing is stored
        // and a later call tries again.
        title = selectedEndingTitle;
        if (HasSelectedEnding)
        {
            return true;
        }

        if (!TryResolveEnding(completedMonth, variables, out var endingId, out title))
        {
            return false;
        }

        selectedEndingTitle = title;
        selectedEndingId = endingId;
        return true;
    }

    private bool TryResolveEnding(int completedMonth, SceneVariables variables,
        out string endingId, out string title)
    {
        endingId = null;
        title = null;
        if (definition == null || variables == null)
        {
            return false;
        }

        // Before the final month, the money decay is subtracted first, so the debtor ending fires
        // when the next deduction would leave the balance at or below the threshold.
        var finalMonth = completedMonth >= Mathf.Max(1, definition.finalMonth);
        var balance = finalMonth ? variables.currentMoney : variables.currentMoney - variables.moneyDecay;
        // The debt check runs before any route scoring, so it overrides any habit or work lead.
        if (definition.enableDebtorEnding && balance <= definition.debtorBalanceThreshold)
        {
            title = definition.debtorTitle;
            endingId = "debt";
            return !string.IsNullOrWhiteSpace(title);
        }

        // Keeps the highest qualifying score and the next highest. Habits below max(1,
        // minimumScore) are skipped. A tie between habits keeps the earlier habit and records the
        // tied value as the runner-up.
        EndingRule best = null;
        var bestScore = 0f;
        var runnerUp = 0f;
        foreach (var habit in definition.habits)
        {
            if (habit == null)
            {
                continue;
            }

            var value = GetScore(habit.id);
            if (value < Mathf.Max(1, habit.minimumScore))
            {
                continue;
            }

            if (value > bestScore)
            {
                runnerUp = bestScore;
                bestScore = value;
                best = habit;
            }
            else
            {
                runnerUp = Mathf.Max(runnerUp, value);
            }
        }

        if (definition.work != null)
        {
            var value = GetScore(definition.work.id);
            // In the final month, any positive work score qualifies. Earlier, work also needs its
            // minimum score plus the skill and interview counts for the good job.
            if (finalMonth ? value > 0 : value >= Mathf.Max(1, definition.work.minimumScore) && HasDreamJobQualifications(variables))
            {
                // Work wins a tie against the leading habit, unlike habits among themselves.
                if (value >= bestScore || Mathf.Approximately(value, bestScore))
                {
                    runnerUp = bestScore;
                    bestScore = value;
                    best = definition.work;
                }
                else
                {
                    runnerUp = Mathf.Max(runnerUp, value);
                }
            }
        }

        // Before the final month, the leader must also pass CanEndEarly; in the final month the
        // leader wins outright.
        if (best != null && (finalMonth || CanEndEarly(best, completedMonth, bestScore, runnerUp)))
        {
            if (best == definition.work)
            {
                // For the work route, the title and id come from the job tier rather than from the
                // rule itself.
                endingId = SelectJobEnding(variables, out title);
            }
            else
            {
                title = best.title;
                endingId = best.id;
            }
            // A blank title returns false, so TrySelectEnding stores nothing for an unnamed
            // ending.
            return !string.IsNullOrWhiteSpace(title);
        }

        // Reached in the final month when no route qualifies.
        if (finalMonth)
        {
            title = definition.fallbackTitle;
            endingId = "fallback";
            return !string.IsNullOrWhiteSpace(title);
        }

        return false;
    }

    public int EstimateJobOdds(int completedMonth, SceneVariables variables, bool canReceiveEnding = true)
    {
        if (definition == null || definition.work == null || variables == null)
        {
            return InitialJobOdds;
        }

        // Returns 1 only when the current state would resolve to the good job ending right now.
        // The computed odds below are clamped to at least 2.
        if (canReceiveEnding && TryResolveEnding(completedMonth, variables, out var resolvedId, out _) &&
            resolvedId == "work_good")
        {
            return 1;
        }

        // The target is the work score needed to lead. It starts at the larger of work's minimum
        // and early score, then rises to beat each qualifying habit by the lead points and the
        // lead multiplier, as in CanEndEarly. For example, a habit at 20 with 5 points and
        // multiplier 1.5 gives max(25, 30) = 30.
        float target = Mathf.Max(1, Mathf.Max(definition.work.minimumScore, definition.work.earlyScore));
        foreach (var habit in definition.habits)
        {
            if (habit == null)
            {
                continue;
            }

            var habitScore = GetScore(habit.id);
            if (habitScore >= Mathf.Max(1, habit.minimumScore))
            {
                target = Mathf.Max(target,
                    Mathf.Max(habitScore + Mathf.Max(1, definition.earlyLeadPoints),
                        habitScore * Mathf.Max(1f, definition.earlyLeadMultiplier)));
            }
        }

        var workProgress = ProgressTowards(GetScore(definition.work.id), target);
        var skillProgress = ProgressTowards(CountSkills(variables), definition.goodJobSkills);
        var interviewProgress = ProgressTowards(variables.inverviewLevel, definition.goodJobInterviews);
        // The three ratios are averaged, and odds fall exponentially with progress. Overall 0.5
        // gives 15000^0.5 ≈ 122.5, which rounds up to 123; overall 1 gives 1, which is then
        // clamped to 2.
        var overall = (workProgress + skillProgress + interviewProgress) / 3f;
        return Mathf.Clamp(Mathf.CeilToInt(Mathf.Pow(InitialJobOdds, 1f - overall)), 2, InitialJobOdds);
    }

    private static float ProgressTowards(float value, float target)
    {
        // A target of zero or less counts as already reached.
        return target <= 0f ? 1f : Mathf.Clamp01(value / target);
    }

    private static int CountSkills(SceneVariables variables)
    {
        // Duplicate entries in knownSkills are counted once.
        return variables.knownSkills == null ? 0 : new HashSet<SkillType>(variables.knownSkills).Count;
    }

    private bool HasDreamJobQualifications(SceneVariables variables)
    {
        return CountSkills(variables) >= definition.goodJobSkills &&
            variables.inverviewLevel >= definition.goodJobInterviews;
    }

    private bool CanEndEarly(EndingRule candidate, int completedMonth, float score, float runnerUp)
    {
        // Early endings also need the month to reach earliestEarlyMonth (at least 1) and the score
        // to reach the rule's minimum and early scores.
        if (completedMonth < Mathf.Max(1, definition.earliestEarlyMonth) ||
            score < Mathf.Max(candidate.minimumScore, candidate.earlyScore))
        {
            return false;
        }

        // The leader must beat the runner-up by at least the lead points and also by the lead
        // multiplier. For example, with score 30, runner-up 20, 5 points and multiplier 1.5, the
        // lead of 10 passes and 30 equals the required 30.
        var requiredRunnerUp = runnerUp * Mathf.Max(1f, definition.earlyLeadMultiplier);
        return score - runnerUp >= Mathf.Max(1, definition.earlyLeadPoints) &&
            (score >= requiredRunnerUp || Mathf.Approximately(score, requiredRunnerUp));
    }

    private string SelectJobEnding(SceneVariables variables, out string title)
    {
        var skills = CountSkills(variables);
        var interviews = variables.inverviewLevel;
        // Tiers are checked from highest to lowest; when neither is met, the work rule's own title
        // and id are used.
        if (skills >= definition.goodJobSkills && interviews >= definition.goodJobInterviews)
        {
            title = definition.goodJobTitle;
            return "work_good";
        }

        if (skills >= definition.mediumJobSkills && interviews >= definition.mediumJobInterviews)
        {
            title = definition.mediumJobTitle;
            return "work_medium";
        }

        title = definition.work.title;
        return definition.work.id;
    }

    [Serializable]
    public class RouteScore
    {
        public string id;
        public float score;
    }

    [Serializable]
    private sealed class SavedRoutes
    {
        public List<RouteScore> scores = new List<RouteScore>();
        /// <summary>
        /// JsonUtility writes these field names as the save's keys, so renaming them changes the
        /// saved format.
        /// </summary>
        public int drinks, spins, applications, meals, workouts;
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => -500;

    public string CaptureSave()
    {
        return JsonUtility.ToJson(new SavedRoutes
        {
            scores = scores, drinks = alcoholicDrinks, spins = casinoSpins,
            applications = applicationsSent, meals = mealsPrepared, workouts = workoutsCompleted
        });
    }

    public void RestoreSave(string json)
    {
        var saved = JsonUtility.FromJson<SavedRoutes>(json);
        if (saved == null || saved.scores == null)
        {
            // Unreadable JSON, or JSON without a scores list, throws instead of restoring partial
            // state.
            throw new InvalidOperationException("Invalid ending statistics.");
        }
        scores = saved.scores;
        alcoholicDrinks = saved.drinks;
        casinoSpins = saved.spins;
        applicationsSent = saved.applications;
        mealsPrepared = saved.meals;
        workoutsCompleted = saved.workouts;
        // Any selected ending is cleared so it is resolved again from the restored scores.
        // Listeners are then told the scores changed.
        selectedEndingId = selectedEndingTitle = null;
        ScoresChanged?.Invoke();
    }
}
