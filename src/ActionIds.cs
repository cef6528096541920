/// <summary>
/// String identifiers for actions and events, held as public constants so code can refer to them by
/// name instead of repeating literals. Each value is the same text as its constant name, except
/// NewFood and RepeatFood.
/// </summary>
public static class ActionIds {
    /// <summary>
    /// Being const, each value is copied into referencing code when it is compiled, so a changed
    /// value reaches already-built callers only after they are rebuilt.
    /// </summary>
    public const string Workout = "Workout"; public const string CleanRoom = "CleanRoom"; public const string PlantCare = "PlantCare";
    public const string PlantSeed = "PlantSeed"; public const string WaterPlant = "WaterPlant"; public const string CareMushrooms = "CareMushrooms";
    public const string OrderFastFood = "OrderFastFood"; public const string OrderDelivery = "OrderDelivery"; public const string CasinoSpin = "CasinoSpin";
    public const string DailyPlansCompleted = "DailyPlansCompleted"; public const string Interact = "Interact"; public const string EatSandwich = "EatSandwich";
    /// <summary>
    /// NewFood and RepeatFood are the exceptions: their values are idNewFood and idRepeatFood, so
    /// any string stored or matched for them must carry the id prefix rather than the bare constant
    /// name.
    /// </summary>
    public const string Overeat = "Overeat"; public const string NewFood = "idNewFood"; public const string RepeatFood = "idRepeatFood";
    public const string DrinkCoffee = "DrinkCoffee"; public const string DrinkBeer = "DrinkBeer"; public const string DrinkWine = "DrinkWine";
    public const string DrinkVodka = "DrinkVodka"; public const string EatAntidepressants = "EatAntidepressants"; public const string EatSleepingPill = "EatSleepingPill";
    public const string SleepDeprived = "SleepDeprived"; public const string EatDrugs = "EatDrugs"; public const string CookCuttingBoard = "CookCuttingBoard";
    public const string CookPot = "CookPot"; public const string JobSearch = "JobSearch"; public const string InterviewPassed = "InterviewPassed";
    public const string GuitarPlay = "GuitarPlay"; public const string MouseToyPlay = "MouseToyPlay"; public const string TryingSleep = "TryingSleep";
    public const string GuitarEnd_Low = "GuitarEnd_Low"; public const string GuitarEnd_Hight = "GuitarEnd_Hight"; public const string PC_CatHub = "PC_CatHub";
    /// <summary>
    /// Plain string equality is exact and case-sensitive, so casing and underscores, as in
    /// PC_WikiRelax or PC_GameFieldCleared, must match these values character for character.
    /// </summary>
    public const string PC_Eat = "PC_Eat"; public const string PC_Wiki = "PC_Wiki"; public const string PC_WikiRelax = "PC_WikiRelax";
    public const string PC_Game = "PC_Game"; public const string PC_GameFieldCleared = "PC_GameFieldCleared"; public const string PC_Resume = "PC_Resume";
    public const string PC_Review = "PC_Review"; public const string BroomCleaning = "BroomCleaning"; public const string WallPainting = "WallPainting";
    public const string Chatting = "Chatting"; public const string PhoneCall = "PhoneCall"; public const string OpenDelivery = "OpenDelivery";
    public const string WashInBath = "WashInBath"; public const string BubbleBath = "BubbleBath"; public const string EatHomemadeFood = "EatHomemadeFood";
    public const string EatSimpleFood = "EatSimpleFood"; public const string EatPizza = "EatPizza"; public const string EatNuggets = "EatNuggets";
    public const string EatBurger = "EatBurger"; public const string EatFries = "EatFries"; public const string EatCupNoodles = "EatCupNoodles";
    public const string EatNoodles = "EatNoodles"; public const string EatRichNoodles = "EatRichNoodles"; public const string EatSalad = "EatSalad";
    public const string DrinkSoda = "DrinkSoda"; public const string DrinkEnergy = "DrinkEnergy";
}
