/*
 * Holds the player's pose and interaction state; Awake resets them to standing and the default
 * interaction.
 */
using UnityEngine;

public class PlayerData : MonoBehaviour
{
    public PlayerPose currentPose;
    public InteractionType currentInteractionType;
    public GameObject interactTarget;
    public bool isInteracting;

    private void Awake()
    {
        currentPose = PlayerPose.Standing;
        currentInteractionType = InteractionType.Default;
    }
}
