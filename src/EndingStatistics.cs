// Gameplay counters captured at the moment an ending starts.
//
// FavoriteFoodKey is the food the player chose most often during the run;
// null when no food was ever chosen. DistinctFoods is the number of different
// foods chosen at least once.
//
// LeafGameLevel is the level reached in the leaf minigame (1 when never played).
public readonly struct EndingStatistics
{
    public readonly int AlcoholicDrinks;
    public readonly int CasinoSpins;
    public readonly int ApplicationsSent;
    public readonly int MealsPrepared;
    public readonly int WorkoutsCompleted;
    public readonly int Month;
    public readonly int SkillsLearned;
    public readonly int InterviewsCompleted;
    /// <summary>
    /// Signed balance: positive is profit, negative is loss, zero is even.
    /// </summary>
    public readonly float CasinoNet;
    /// <summary>
    /// Values of 1 or less count as never played throughout the report.
    /// </summary>
    public readonly int LeafGameLevel;
    public readonly int DistinctFoods;
    public readonly string FavoriteFoodKey;
    public readonly bool UsedMedication;
    public readonly bool UsedIntoxicants;

    public EndingStatistics(int alcoholicDrinks, int casinoSpins, int applicationsSent,
        int mealsPrepared, int workoutsCompleted, int month = 0,
        int skillsLearned = 0, int interviewsCompleted = 0, float casinoNet = 0f, int leafGameLevel = 1,
        int distinctFoods = 0, string favoriteFoodKey = null,
        bool usedMedication = false, bool usedIntoxicants = false)
    {
        AlcoholicDrinks = alcoholicDrinks;
        CasinoSpins = casinoSpins;
        ApplicationsSent = applicationsSent;
        MealsPrepared = mealsPrepared;
        WorkoutsCompleted = workoutsCompleted;
        Month = month;
        SkillsLearned = skillsLearned;
        InterviewsCompleted = interviewsCompleted;
        CasinoNet = casinoNet;
        LeafGameLevel = leafGameLevel;
        DistinctFoods = distinctFoods;
        FavoriteFoodKey = favoriteFoodKey;
        UsedMedication = usedMedication;
        UsedIntoxicants = usedIntoxicants;
    }
}
