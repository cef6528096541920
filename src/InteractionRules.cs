/// <summary>
/// Rules comparing interaction types: which types show held-item feedback on a target, and whether
/// a current type satisfies a required one.
/// </summary>
public static class InteractionRules {
    public static bool UsesHeldItemFeedbackOnTarget(InteractionType current) {
        return current is not (InteractionType.Eatable or InteractionType.EatableIngredient or InteractionType.Drink or InteractionType.AlcoholDrink);
    }

    /// <summary>Whether the player's live interaction context satisfies an anchor event's requirement.</summary>
    public static bool Matches(InteractionType required, InteractionType current, bool hasHeldItem) {
        // AnyHeldItem ignores the type. An eatable ingredient also satisfies Eatable or
        // Ingridients, and an alcohol drink satisfies Drink.
        if (required == InteractionType.AnyHeldItem) return hasHeldItem;
        return current == required || current == InteractionType.EatableIngredient && (required is InteractionType.Eatable or InteractionType.Ingridients)
            || current == InteractionType.AlcoholDrink && required == InteractionType.Drink;
    }
}
