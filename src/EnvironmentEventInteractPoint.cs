/*
 * Shows an InteractPoint child only while the manager reports that this socket can be used,
 * checking again every frame, and forwards interactions to the manager's TryInteract for the
 * socket.
 */
using UnityEngine;

public class EnvironmentEventInteractPoint : MonoBehaviour
{
    [SerializeField] private EnvironmentEventManager manager;
    [SerializeField] private Transform socket;
    [SerializeField] private InteractPoint interactPoint;

    private void Awake()
    {
        if (interactPoint == null)
        {
            return;
        }
        // Refresh toggles the interact point's GameObject. If that were this object, it would
        // deactivate itself and stop its own Update.
        if (interactPoint.gameObject == gameObject)
        {
            Debug.LogError("Environment event: Interact Point must be on a separate child object.", this);
            enabled = false;
            return;
        }
        // Both handlers route to the same Interact call.
        interactPoint.Setup(Interact, _ => Interact(), null);
        Refresh();
    }

    private void Update()
    {
        Refresh();
    }

    private void Refresh()
    {
        if (interactPoint == null)
        {
            return;
        }
        var active = manager != null && manager.CanInteract(socket);
        if (interactPoint.gameObject.activeSelf != active)
        {
            interactPoint.gameObject.SetActive(active);
        }
    }

    private InteractionResult Interact()
    {
        return new InteractionResult { success = manager != null && manager.TryInteract(socket) };
    }

    private void OnDisable()
    {
        // Hides the point while this component is disabled; the check skips the case where the
        // point is on this same object.
        if (interactPoint != null && interactPoint.gameObject != gameObject)
        {
            interactPoint.gameObject.SetActive(false);
        }
    }
}
