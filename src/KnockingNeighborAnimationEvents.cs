/*
 * Forwards animation knock events to the knocking event, looking it up in the parents on Awake
 * when none is assigned.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class KnockingNeighborAnimationEvents : MonoBehaviour
{
    [SerializeField] KnockingNeighborEvent eventController;

    void Awake()
    {
        if (eventController == null)
            eventController = GetComponentInParent<KnockingNeighborEvent>();
    }

    /// <summary>Called by the knocking animation at each knock contact.</summary>
    public void Knock()
    {
        if (eventController != null)
            eventController.PlayKnock();
    }
}
