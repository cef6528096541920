/*
 * Supply pack that carries a plant seed kind and uses the Seed interaction.
 */
using UnityEngine;

public class SeedPack : SupplyPack
{
    [SerializeField] private PlantSeedKind seedKind;

    public PlantSeedKind SeedKind => seedKind;

    public override InteractionType usingInteractType => InteractionType.Seed;
}
