/*
 * Tests whether a set of box areas, defined in local space and placed at a given position,
 * rotation and scale, overlaps any collider on the blocking layers, ignoring colliders under the
 * player or the held item. Each area is scaled and passed to ItemPlacementUtility.IsFree in turn,
 * and the first blocked area fails the whole check.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class MiniGameSpace
{
    [Tooltip("Required starting area for the actor and prop. Keep this compact enough for furnished rooms; oversized animation envelopes can reject otherwise usable space.")]
    [SerializeField] private Bounds[] occupiedAreas;
    [Tooltip("Walls and furniture. Floor, triggers and the player's held item are not obstacles.")]
    [SerializeField] private LayerMask blockingLayers = 1 | 1 << 6;
    [SerializeField, Min(0f)] private float clearance = 0.04f;

    public MiniGameSpace(Bounds initialArea) { occupiedAreas = new[] { initialArea }; }

    public bool IsFree(Vector3 position, Quaternion rotation, Vector3 scale, Transform player, Transform heldItem)
    {
        // With no areas configured, no space can be confirmed, so the check fails instead of
        // passing.
        if (occupiedAreas == null || occupiedAreas.Length == 0)
            return false;
        Vector3 absolute = new Vector3(
            Mathf.Abs(scale.x),
            Mathf.Abs(scale.y),
            Mathf.Abs(scale.z));
        foreach (var area in occupiedAreas) {
            // The center takes the signed scale and the size takes the absolute scale, so
            // mirroring still gives a positive extent: center (0, 0.99, 0.2) with scale (-1, 1, 1)
            // becomes (0, 0.99, -0.2), and the size is unchanged.
            var scaledArea = new Bounds(
                Vector3.Scale(area.center, scale),
                Vector3.Scale(area.size, absolute));
            if (!ItemPlacementUtility.IsFree(
                scaledArea, position, rotation, blockingLayers,
                Mathf.Max(0f, clearance),
                hit => player != null && hit.transform.IsChildOf(player) ||
                       heldItem != null && hit.transform.IsChildOf(heldItem)))
                return false;
        }
        return true;
    }

    public void DrawGizmos(Transform root)
    {
    }
}
