using UnityEngine;

public class CoffeePack : SupplyPack {
    [SerializeField, Min(1)] private int portions = 5;

    public override InteractionType usingInteractType => InteractionType.Coffee;

    /// <summary>
    /// Clamped so a serialized value below one still yields at least one portion.
    /// </summary>
    public int Portions => Mathf.Max(1, portions);
}
