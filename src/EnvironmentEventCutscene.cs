/*
 * Interaction contracts: a basic interactable, and a progress variant that reports when it is
 * active, can be completed or cancelled, and raises InteractionEnded; plus four run states.
 */
using UnityEngine;

public interface IEnvironmentEventInteraction { bool CanInteract { get; } bool Interact(); }
public interface IEnvironmentEventProgressInteraction : IEnvironmentEventInteraction {
    bool IsInteractionActive { get; } event System.Action InteractionEnded; bool CompleteInteraction(); void CancelInteraction();
}
public enum EnvironmentEventRunState { Pending, Running, Completed, Skipped }
