using UnityEngine;

/// <summary>
/// Tracks one interactable object with its UI, score and interaction progress.
/// </summary>
[System.Serializable]
public class TrackedInteractable
{
    public GameObject interactableObj;

    public GameObject linkedUI;           // your ItemUIPrefab instance
    public InteractUI uiComp;             // cached reference to prefab's InteractUI

    /// <summary>
    /// This and progressHeldItem are non-serialized, so they reset to null after deserialization.
    /// </summary>
    [System.NonSerialized] public InteractionUIAnchor uiAnchor;  // cached UI placement for this run

    public float baseScore;
    public float score;
    public float maxInteractPoints;
    public float currentInteractPoints;
    [System.NonSerialized] public GameObject progressHeldItem;

    /// <summary>
    /// None by default, so no particular interaction is needed unless one is set.
    /// </summary>
    public InteractionType requireInteract = InteractionType.None;
    public float cooldown = 0;
}
