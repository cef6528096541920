using UnityEngine;

/// <summary>
/// Anything the player can fill with Use: the prompt reads its points, type and score, and a
/// full fill calls Interact with the held item (or null with an empty hand).
/// </summary>
public interface IInteractable
{
    InteractionType reqInteractType { get; }
    GameObject mainObject { get; }
    float needInteractPoints { get; }
    float baseScore { get; }
    Material instancedMaterial { get; }
    InteractionResult Interact(GameObject interactedObj = null);
    /// <summary>
    /// Called after each Use on this target; nothing happens unless an interactable adds a reaction.
    /// </summary>
    void OnPickupEffect() { }
}
