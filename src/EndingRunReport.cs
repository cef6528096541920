/*
 * Build gathers rows into one list through two local helpers. AddRow silently drops a row whose
 * label is already present, and any row once five exist, so the order of the stages decides which
 * statistics survive. The two-pass loop gives routes the player has not unlocked the first claim
 * on the remaining slots, and filler rows, possibly zero, top the list up to four. ChooseFact
 * walks a separate priority chain with the same undiscovered test and picks at most one token,
 * which the constructor turns into FactKey.
 */
using System;
using System.Collections.Generic;

// The ending screen's summary: the ending's own statistic rows first, then
// rows for routes the player has not yet discovered, then general habits, up
// to five rows. Also chooses one message key for a fact that stands out.
public sealed class EndingRunReport
{
    public readonly Row[] Rows;
    public readonly int Month;
    public readonly string FavoriteFoodKey;
    // The ending screen's message key when one fact stands out
    // ("ending.fact.<token>"; casino tokens depend on the balance,
    // "home_cooking" = meals were prepared), else null.
    public readonly string FactKey;

    /// <summary>
    /// Copies the rows into an array, so later changes to the list cannot reach the report.
    /// </summary>
    private EndingRunReport(EndingStatistics run, List<Row> rows, string fact)
    {
        Rows = rows.ToArray();
        Month = run.Month;
        FavoriteFoodKey = run.FavoriteFoodKey;
        FactKey = fact == null ? null : "ending.fact." + fact;
    }

    // LeafGameLevel<=1 represents never playing.
    public static EndingRunReport Build(string endingId, EndingStatistics run, IReadOnlyList<string> unlockedEndings = null)
    {
        var rows = new List<Row>(5);
        // A null list gives an empty set, so every route other than the current ending counts as
        // undiscovered.
        var unlocked = unlockedEndings == null ? new HashSet<string>() : new HashSet<string>(unlockedEndings);
        // Ids with no case here, such as "medication", "drugs" or "depression", add no rows of
        // their own and go straight to the top-up.
        switch (endingId)
        {
            case "work":
            case "work_medium":
            case "work_good":
                Add("applications", run.ApplicationsSent);
                Add("interviews", run.InterviewsCompleted);
                Add("skills", run.SkillsLearned);
                break;
            case "gambling":
                Add("spins", run.CasinoSpins);
                Add("casino_net", run.CasinoNet, signed: true);
                break;
            case "alcohol":
                Add("drinks", run.AlcoholicDrinks);
                break;
            case "overeating":
                // Meals are listed even at zero, but foods only when at least one was chosen.
                if (run.DistinctFoods > 0) Add("foods", run.DistinctFoods);
                Add("meals", run.MealsPrepared);
                break;
            case "cathub":
                if (run.LeafGameLevel > 1)
                    Add("game_level", run.LeafGameLevel);
                break;
            case "fallback":
                // Only a run with workouts and no applications gets these rows, so the
                // applications row here always shows 0.
                if (run.WorkoutsCompleted > 0 && run.ApplicationsSent == 0)
                {
                    Add("workouts", run.WorkoutsCompleted);
                    if (run.SkillsLearned > 0) Add("skills", run.SkillsLearned);
                    if (run.MealsPrepared > 0) Add("meals", run.MealsPrepared);
                    Add("applications", run.ApplicationsSent);
                }
                break;
        }
        // With fewer than two rows, workouts win ties: 3 workouts and 3 meals add workouts, while
        // 0 workouts and 2 meals add meals.
        if (rows.Count < 2)
        {
            if (run.WorkoutsCompleted > 0 && run.WorkoutsCompleted >= run.MealsPrepared)
                Add("workouts", run.WorkoutsCompleted);
            else if (run.MealsPrepared > 0)
                Add("meals", run.MealsPrepared);
        }
        // Pass true adds activity on undiscovered routes and pass false on known ones, so
        // undiscovered routes take free slots first; labels already present are skipped.
        foreach (var undiscoveredPass in new[] { true, false })
        {
            if (Undiscovered("work") == undiscoveredPass && (run.ApplicationsSent > 0 || run.InterviewsCompleted > 0))
            {
                Add("applications", run.ApplicationsSent);
                Add("interviews", run.InterviewsCompleted);
            }
            if (Undiscovered("gambling") == undiscoveredPass && run.CasinoSpins > 0)
            {
                Add("spins", run.CasinoSpins);
                Add("casino_net", run.CasinoNet, signed: true);
            }
            if (Undiscovered("alcohol") == undiscoveredPass && run.AlcoholicDrinks > 0)
                Add("drinks", run.AlcoholicDrinks);
            if (Undiscovered("cathub") == undiscoveredPass && run.LeafGameLevel > 1)
                Add("game_level", run.LeafGameLevel);
            // Skills follow the work route's discovery but are tested apart from applications, so
            // they can appear without them.
            if (Undiscovered("work") == undiscoveredPass && run.SkillsLearned > 0)
                Add("skills", run.SkillsLearned);
            if (Undiscovered("overeating") == undiscoveredPass && run.DistinctFoods > 0)
                Add("foods", run.DistinctFoods);
        }
        if (run.WorkoutsCompleted > 0) Add("workouts", run.WorkoutsCompleted);
        if (run.MealsPrepared > 0) Add("meals", run.MealsPrepared);
        // Filler stops at four rows and skips labels already present: a report holding only
        // applications and workouts gains meals and drinks, even when those are zero.
        foreach (var filler in new[]
        {
            new Row("applications", run.ApplicationsSent),
            new Row("workouts", run.WorkoutsCompleted),
            new Row("meals", run.MealsPrepared),
            new Row("drinks", run.AlcoholicDrinks),
            new Row("spins", run.CasinoSpins),
        })
        {
            if (rows.Count >= 4) break;
            AddRow(filler);
        }
        // Passing the local function hands ChooseFact the same unlocked set and ending id.
        return new EndingRunReport(run, rows, ChooseFact(endingId, run, Undiscovered));

        // True when the route is neither this ending nor already unlocked. The
        // work route counts as undiscovered until all three job endings are.
        bool Undiscovered(string route)
        {
            // A job ending never treats the work route as undiscovered, even while the other job
            // endings are locked.
            if (route == "work")
                return !IsJob(endingId)
                    && (!unlocked.Contains("work") || !unlocked.Contains("work_medium") || !unlocked.Contains("work_good"));
            return endingId != route && !unlocked.Contains(route);
        }
        void Add(string label, float value, bool signed = false)
        {
            AddRow(new Row(label, value, signed));
        }
        void AddRow(Row row)
        {
            // The first row with a label wins; the gambling ending's own casino_net row blocks the
            // later duplicates.
            if (rows.Count >= 5 || rows.Exists(existing => existing.LabelKey == row.LabelKey))
                return;
            rows.Add(row);
        }
    }
    public readonly struct Row
    {
        public readonly string LabelKey;
        /// <summary>
        /// Stored as float so integer counts and the casino balance share one type.
        /// </summary>
        public readonly float Value;
        /// <summary>
        /// Set only for casino_net rows, the one value here that may be negative.
        /// </summary>
        public readonly bool Signed;
        internal Row(string label, float value, bool signed = false)
        {
            LabelKey = "ending.stat." + label;
            Value = value;
            Signed = signed;
        }
    }

    static bool IsJob(string id)
    {
        return id == "work" || id == "work_medium" || id == "work_good";
    }

    /// <summary>
    /// Zero counts as even; -50 gives casino_loss.
    /// </summary>
    static string CasinoFact(float net) =>
        net > 0f ? "casino_profit"
        : net < 0f ? "casino_loss"
        : "casino_even";

    /// <summary>
    /// The first matching check wins: 0 applications, 2 workouts and 4 skills give
    /// training_no_applications, and 3 applications, 1 interview and 0 skills give
    /// interviews_no_skills. Returns null only when applications, interviews, workouts and skills
    /// are all zero.
    /// </summary>
    static string CareerFact(EndingStatistics run)
    {
        if (run.ApplicationsSent == 0 && run.WorkoutsCompleted > 0)
            return "training_no_applications";
        if (run.ApplicationsSent == 0 && run.SkillsLearned > 0)
            return "skills_no_applications";
        if (run.ApplicationsSent > 0 && run.InterviewsCompleted == 0)
            return "applications_no_interviews";
        if (run.InterviewsCompleted > 0 && run.SkillsLearned == 0)
            return "interviews_no_skills";
        if (run.ApplicationsSent > 0)
            return "job_search";
        return null;
    }

    /// <summary>
    /// Depression skips every route check and uses only the general habits below. Otherwise, an
    /// alcohol ending with nothing unlocked and medication used returns medicine before any drinks
    /// fact.
    /// </summary>
    static string ChooseFact(string endingId, EndingStatistics run, Func<string, bool> undiscovered)
    {
        bool isJob = IsJob(endingId);
        if (endingId != "depression")
        {
            if (endingId == "gambling" && run.CasinoSpins > 0)
                return CasinoFact(run.CasinoNet);
            // Job endings get no career fact, so theirs falls through to other routes or the
            // general habits.
            string career = isJob ? null : CareerFact(run);
            // Uses the same condition as the fallback rows in Build.
            if (endingId == "fallback" && run.WorkoutsCompleted > 0 && run.ApplicationsSent == 0 && career != null)
                return career;
            if (undiscovered("medication") && run.UsedMedication)
                return "medicine";
            if (undiscovered("drugs") && run.UsedIntoxicants)
                return "intoxicants";
            // The extra test drops a career fact that rests on workouts alone, which
            // training_no_applications can.
            if (undiscovered("work") && career != null
                && (run.ApplicationsSent > 0 || run.InterviewsCompleted > 0 || run.SkillsLearned > 0))
                return career;
            if (undiscovered("gambling") && run.CasinoSpins > 0)
                return CasinoFact(run.CasinoNet);
            if (undiscovered("cathub") && run.LeafGameLevel > 1)
                return "gaming";
            if (undiscovered("alcohol") && run.AlcoholicDrinks > 0)
                return "drinks";
            // Needs at least three different foods, while the foods row accepts any nonzero count.
            if (undiscovered("overeating") && run.DistinctFoods >= 3)
                return "varied_food";
            if (endingId == "medication" && run.UsedMedication)
                return "medicine";
            if (endingId == "drugs" && run.UsedIntoxicants)
                return "intoxicants";
            if (career != null)
                return career;
        }
        // General habits in fixed order; job endings skip job_search here as well.
        if (run.DistinctFoods >= 3)
            return "varied_food";
        if (run.MealsPrepared > 0)
            return "home_cooking";
        if (run.WorkoutsCompleted > 0)
            return "training";
        if (run.SkillsLearned > 0)
            return "studying";
        if (run.LeafGameLevel > 1)
            return "gaming";
        if (!isJob && run.ApplicationsSent > 0)
            return "job_search";
        if (run.AlcoholicDrinks > 0)
            return "drinks";
        if (run.CasinoSpins > 0)
            return CasinoFact(run.CasinoNet);
        // Null here leaves FactKey null.
        return null;
    }
}
