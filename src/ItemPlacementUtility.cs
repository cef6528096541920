/*
 * Static helpers for putting an item down on a surface without overlap. TryMeasure builds an
 * axis-aligned box around the item's enabled, non-trigger colliders as they would sit under a
 * given rotation, measured from the item's pivot. PositionOnSurface turns such bounds and a
 * surface point into a pivot position, and IsFree tests that spot with an overlap box. StopMotion
 * clears a non-kinematic body's linear and angular velocity.
 */
using System;
using UnityEngine;

public static class ItemPlacementUtility
{
    public static bool TryMeasure(GameObject item, Quaternion rotation, out Bounds bounds)
    {
        bounds = new Bounds();
        bool found = false;
        // A frame at the origin with the requested rotation and the item's current world scale, so
        // the bounds come out as offsets from the pivot.
        var worldToRotation = Matrix4x4.TRS(Vector3.zero, rotation, item.transform.lossyScale);
        foreach (Collider collider in item.GetComponentsInChildren<Collider>(true))
        {
            if (!collider.enabled || collider.isTrigger) continue;
            // Collider space to item local space, then into the rotated and scaled frame.
            Matrix4x4 transform = worldToRotation
                * item.transform.worldToLocalMatrix
                * collider.transform.localToWorldMatrix;
            Bounds local;
            switch (collider)
            {
                case BoxCollider box:
                    local = new Bounds(box.center, box.size);
                    break;
                case SphereCollider sphere:
                    // The largest axis scale is used, so under uneven scale the box can be larger
                    // than the scaled sphere.
                    float scale = Mathf.Max(transform.MultiplyVector(Vector3.right).magnitude,
                        Mathf.Max(transform.MultiplyVector(Vector3.up).magnitude,
                        transform.MultiplyVector(Vector3.forward).magnitude));
                    Bounds sphereBounds = new Bounds(transform.MultiplyPoint3x4(sphere.center),
                        Vector3.one * sphere.radius * scale * 2f);
                    if (!found) { bounds = sphereBounds; found = true; }
                    else bounds.Encapsulate(sphereBounds);
                    continue;
                case CapsuleCollider capsule:
                    Vector3 axis = Vector3.zero;
                    axis[capsule.direction] = 1f;
                    Vector3 first = Vector3.zero;
                    Vector3 second = Vector3.zero;
                    // first and second are the two axes across the capsule; the larger of their
                    // scales sizes the radius.
                    first[(capsule.direction + 1) % 3] = 1f;
                    second[(capsule.direction + 2) % 3] = 1f;
                    Vector3 worldAxis = transform.MultiplyVector(axis);
                    float radiusScale = capsule.radius
                        * Mathf.Max(transform.MultiplyVector(first).magnitude,
                        transform.MultiplyVector(second).magnitude);
                    // Half the scaled height minus the radius gives the offset from center to each
                    // cap center, clamped at zero. Example: height 2, radius 0.5 along y at unit
                    // scale gives offset 0.5 and extents (0.5, 1, 0.5).
                    Vector3 linear = worldAxis.normalized
                        * Mathf.Max(0f, capsule.height * worldAxis.magnitude * 0.5f - radiusScale);
                    Vector3 extents = new Vector3(Mathf.Abs(linear.x), Mathf.Abs(linear.y),
                        Mathf.Abs(linear.z)) + Vector3.one * radiusScale;
                    Bounds capsuleBounds = new Bounds(transform.MultiplyPoint3x4(capsule.center), extents * 2f);
                    if (!found) { bounds = capsuleBounds; found = true; }
                    else bounds.Encapsulate(capsuleBounds);
                    continue;
                // A MeshCollider with no mesh fails this pattern and is skipped by default.
                case MeshCollider { sharedMesh: Mesh mesh }:
                    local = mesh.bounds;
                    break;
                default:
                    continue;
            }
            // All eight corners are transformed because a rotated box's extent is known only from
            // its corners; the three bits of i pick the sign on each axis.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 point = transform.MultiplyPoint3x4(corner);
                if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                else bounds.Encapsulate(point);
            }
        }
        return found;
    }

    public static Vector3 PositionOnSurface(Bounds bounds, Vector3 surface, float clearance)
    {
        // Centers the bounds over the surface point and lifts the bottom by twice the clearance.
        // Example: bounds min y -0.1 and clearance 0.01 put the pivot 0.12 above the surface.
        return surface + new Vector3(-bounds.center.x, -bounds.min.y + clearance * 2f,
            -bounds.center.z);
    }

    public static bool IsFree(Bounds bounds, Vector3 position, LayerMask blockers,
        float clearance, Rigidbody ignoredBody = null)
    {
        // Tests unrotated; only colliders on ignoredBody are excused, and with no body every hit
        // blocks.
        return IsFree(bounds, position, Quaternion.identity, blockers, clearance,
            hit => ignoredBody != null && hit.attachedRigidbody == ignoredBody);
    }

    public static bool IsFree(Bounds bounds, Vector3 position, Quaternion rotation,
        LayerMask blockers, float clearance, Predicate<Collider> ignore)
    {
        // Half extents are at least 0.005 on each axis, then grow by clearance.
        var required = Vector3.Max(bounds.extents, Vector3.one * 0.005f)
            + Vector3.one * clearance;
        // bounds.center is rotated along with the box, so an offset from the pivot stays aligned.
        var hits = Physics.OverlapBox(position + rotation * bounds.center, required,
            rotation, blockers, QueryTriggerInteraction.Ignore);
        foreach (Collider hit in hits)
            if (ignore == null || !ignore(hit)) return false;
        return true;
    }

    public static void StopMotion(Rigidbody body)
    {
        if (body.isKinematic) return;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
    }
}
