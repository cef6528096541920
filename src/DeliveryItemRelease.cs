/*
 * Drops delivered items into the scene one at a time around an origin point. Spawn creates a host
 * object in the target scene, keeps the non-null prefabs and clamped settings, and destroys the
 * host at once if nothing is pending. At most once per interval, and never while time is stopped,
 * Update places the first pending prefab that has bounds and a free spot. It spawns the item,
 * pushes its rigidbody up and outward, and removes it from the list. The host destroys itself when
 * the list is empty. CapturePending and RestorePending save the rest and rebuild it through Spawn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class DeliveryItemRelease : MonoBehaviour
{
    public bool ContainsItem(System.Predicate<GameObject> matches)
    {
        // A null predicate matches nothing.
        return matches != null && _pending.Exists(matches);
    }

    [System.Serializable]
    public sealed class SaveData
    {
        public List<string> prefabs = new();
        public Vector3 origin;
        public int groundLayers, blockingLayers;
        public float radius, interval, upSpeed, sideSpeed;
    }

    /// <summary>
    /// Gap kept between a placed item and the surfaces around it, passed to every placement helper.
    /// </summary>
    private const float Clearance = 0.04f;

    private readonly List<GameObject> _pending = new();
    private Vector3 _origin;
    private LayerMask _groundLayers;
    private LayerMask _blockingLayers;
    private float _radius;
    private float _interval;
    private float _upSpeed;
    private float _sideSpeed;
    private float _nextAttempt;
    private bool _warned;

    public static void Spawn(
        IEnumerable<GameObject> contents,
        Vector3 origin,
        LayerMask groundLayers,
        LayerMask blockingLayers,
        float radius,
        float interval,
        float upSpeed,
        float sideSpeed,
        Scene scene)
    {
        var owner = new GameObject("Delivery Item Release");
        SceneManager.MoveGameObjectToScene(owner, scene);
        var release = owner.AddComponent<DeliveryItemRelease>();
        foreach (GameObject content in contents)
            if (content != null)
                release._pending.Add(content);

        release._origin = origin;
        release._groundLayers = groundLayers;
        release._blockingLayers = blockingLayers;
        // Radius is at least 0.1, interval at least 0.05 s and speeds at least zero. An interval
        // of 0 becomes 0.05, or at most 20 attempts per second.
        release._radius = Mathf.Max(0.1f, radius);
        release._interval = Mathf.Max(0.05f, interval);
        release._upSpeed = Mathf.Max(0f, upSpeed);
        release._sideSpeed = Mathf.Max(0f, sideSpeed);
        if (release._pending.Count == 0) Destroy(owner);
    }

    private void Update()
    {
        // The next attempt time is set before trying, so failed attempts also wait a full
        // interval.
        if (Time.timeScale <= 0f || Time.time < _nextAttempt) return;
        _nextAttempt = Time.time + _interval;
        // Respawned items need their new transform collider represented
        // before overlap and spacing checks run immediately.
        Physics.SyncTransforms();

        for (int i = 0; i < _pending.Count; i++)
        {
            GameObject content = _pending[i];
            if (content == null)
            {
                // Steps the index back so the element that moves into this slot is not skipped.
                _pending.RemoveAt(i--);
                continue;
            }
            if (!ItemPlacementUtility.TryMeasure(content, Quaternion.identity, out Bounds bounds))
            {
                // Warns once per release; items without a usable collider stay pending and are
                // tried again on every attempt.
                if (!_warned)
                    Debug.LogWarning("Delivery: products need an enabled solid collider for safe placement.", this);
                _warned = true;
                continue;
            }
            // An item with no free spot stays pending, and the loop moves on to the next item.
            if (!TryFindPosition(bounds, out Vector3 position))
                continue;

            GameObject item = SaveAssets.Spawn(content, position, Quaternion.identity);
            SceneManager.MoveGameObjectToScene(item, gameObject.scene);
            item.SetActive(true);
            if (item.TryGetComponent(out Rigidbody body))
            {
                body.isKinematic = false;
                body.useGravity = true;
                body.detectCollisions = true;
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                // Push is horizontal away from the origin. A spot straight above the origin
                // normalizes to zero, so the item only goes up.
                Vector3 outward = position - _origin;
                outward.y = 0f;
                body.linearVelocity = Vector3.up * _upSpeed + outward.normalized * _sideSpeed;
                body.angularVelocity = Random.insideUnitSphere;
            }
            _pending.RemoveAt(i);
            // Do not let the next item immediately overlap this one.
            Physics.SyncTransforms();
            // At most one item is released per attempt.
            break;
        }
        if (_pending.Count == 0) Destroy(gameObject);
    }

    private bool TryFindPosition(Bounds bounds, out Vector3 position)
    {
        // Up to 32 random points in a disc of the radius are tried. Each ray starts 2 units above
        // the origin height and reaches 4 below it.
        for (int attempt = 0; attempt < 32; attempt++)
        {
            Vector2 offset = Random.insideUnitCircle * _radius;
            if (!Physics.Raycast(_origin + new Vector3(offset.x, 2f, offset.y), Vector3.down,
                out RaycastHit hit, 6f, _groundLayers, QueryTriggerInteraction.Ignore))
                continue;
            // Reject wall and railing surfaces, not just missing ground.
            if (hit.normal.y < 0.8f)
                continue;
            Vector3 candidate = ItemPlacementUtility.PositionOnSurface(bounds, hit.point, Clearance);
            // The spot needs a clear line from the origin to the item's centre, so items do not
            // appear behind walls.
            if (Physics.Linecast(_origin, candidate + bounds.center, _blockingLayers, QueryTriggerInteraction.Ignore))
                continue;
            if (ItemPlacementUtility.IsFree(bounds, candidate, _blockingLayers, Clearance))
            {
                position = candidate;
                return true;
            }
        }

        // When every sample fails, the return zone of the same scene is the last option.
        ItemReturnZone zone = ItemReturnZone.Instance;
        if (zone != null
            && zone.gameObject.scene == gameObject.scene
            && zone.TryFindReturnPosition(bounds, out position))
            return true;
        position = default;
        return false;
    }

    public SaveData CapturePending()
    {
        return new SaveData
        {
            prefabs = _pending.ConvertAll(SaveAssets.Id),
            origin = _origin,
            groundLayers = _groundLayers.value,
            blockingLayers = _blockingLayers.value,
            radius = _radius,
            interval = _interval,
            upSpeed = _upSpeed,
            sideSpeed = _sideSpeed
        };
    }

    public static void RestorePending(SaveData data, Scene scene)
    {
        // Goes through Spawn, so restored values are clamped again and an empty list destroys the
        // new host at once.
        Spawn(data.prefabs.ConvertAll(id => SaveAssets.Get<GameObject>(id)),
            data.origin, data.groundLayers, data.blockingLayers,
            data.radius, data.interval, data.upSpeed, data.sideSpeed, scene);
    }
}
