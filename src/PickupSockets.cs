/*
 * Types for held items: the IPickupable contract, the result returned by using an item, and enums
 * for interaction kinds, cooking stations, ingredients, food, hold types, sockets and seed kinds.
 */
using UnityEngine;

public interface IPickupable
{
    bool ReturnOnCleanup { get; }
    Transform HomeSocket { get; }
    bool ReturnToHome();
    HoldType HoldType { get; }
    HoldSocket HoldSoc { get; }
    bool HasSoloUse { get; }
    string AnimationTrigger { get; }
    InteractionType usingInteractType { get; }
    InteractionResult Using(string eventName);
}

/// <summary>
/// Outcome of using an item; default(InteractionResult) has success and consumeHeldItem false and
/// givePlayerItem null.
/// </summary>
public struct InteractionResult
{
    public bool success;
    public bool consumeHeldItem;
    public GameObject givePlayerItem;
}

public enum InteractionType
{
    Default,
    WaterContainer,
    Eatable,
    Ingridients,
    Cleaning,
    None,
    Paining,
    Coffee,
    Seed,
    ReplaceChair,
    ReplaceBed,
    ReplacePillow,
    AnyHeldItem,
    Drink,
    EatableIngredient,
    BathFoam,
    AlcoholDrink,
    ReplaceMug,
    ReplaceGarland
}

/// <summary>
/// Each value is a distinct bit so stations can be combined: CuttingBoard | Pot is 3, and None is
/// 0, sharing no bit with either.
/// </summary>
[System.Flags]
public enum StationType
{
    None = 0,
    CuttingBoard = 1 << 0,
    Pot = 1 << 1
}

/// <summary>
/// None is the zero value, so an unassigned IngredientType field reads as None.
/// </summary>
public enum IngredientType
{
    None,
    Products,
    ChoppedProducts,
    Noodles,
    HomemadeFood,
    SimpleFood,
    TastyNoodles,
    Sandwich,
    RedNoodles,
    BlueNoodles,
    CookedNoodles,
    CerealBox,
    MashedPotato,
    Rice,
    MashedPumpkin,
    Cucumber
}
public enum FoodType { None, Spice, Golden }
public enum HoldType { None, Small, Big, Guitar, Broom, Paint, Gantel }
public enum HoldSocket { Small, Big }
public enum PlantSeedKind { Ordinary, Mushroom }
