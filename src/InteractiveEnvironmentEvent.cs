/*
 * An event the player can use once while it runs and the component is enabled. Interact clears the
 * availability flag before raising the UnityEvent, so a nested call returns false, then finishes
 * the event if configured. SetInteractionAvailable makes it usable again.
 */
using UnityEngine;
using UnityEngine.Events;

public class InteractiveEnvironmentEvent : EnvironmentEvent, IEnvironmentEventInteraction
{
    [SerializeField] bool interactionAvailable = true;
    [SerializeField] bool finishOnInteract = true;
    [SerializeField] UnityEvent onInteracted = new UnityEvent();

    public bool CanInteract => IsRunning && isActiveAndEnabled && interactionAvailable;

    public bool Interact()
    {
        if (!CanInteract)
            return false;
        interactionAvailable = false;
        onInteracted.Invoke();
        if (finishOnInteract)
            Finish();
        return true;
    }

    public void SetInteractionAvailable(bool available)
    {
        interactionAvailable = available;
    }
}
