/// <summary>
/// Supply pack whose use interaction type is always BathFoam.
/// </summary>
public sealed class BathFoamBottle : SupplyPack {
    public override InteractionType usingInteractType => InteractionType.BathFoam;
}
