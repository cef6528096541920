/*
 * Tracks the "Player"-tagged colliders inside this object's trigger colliders and reports
 * occupancy to CameraManager's zone list. A collider registers, and calls EnterZone, only while
 * its bounds overlap an enabled trigger. ExitZone is called when the last tracked collider exits
 * or the component is disabled. HasPlayer drops entries that have gone inactive or no longer
 * overlap each time it is read. RefreshPlayerPresence rebuilds occupancy from a given collider
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

public class CameraSwitch : MonoBehaviour
{
    [SerializeField]
    private int priority; // 挂一个优先级值，决定其优先级的高低
    public GameObject triggerCamera; // 玩家进入后激活的虚拟摄像机

    /// <summary>
    /// A set, so repeated Enter and Stay callbacks do not duplicate a collider.
    /// </summary>
    private readonly HashSet<Collider> _players = new();
    /// <summary>
    /// The trigger list is cached on first use, so colliders added to this object later are not
    /// seen.
    /// </summary>
    private Collider[] _triggers;
    public int Priority => priority;

    // Occupancy is removed lazily if the player collider is disabled or separates.
    public bool HasPlayer
    {
        get
        {
            // This is an axis-aligned bounds test, so it can report overlap slightly outside the
            // trigger's real shape.
            _players.RemoveWhere(player =>
                player == null || !player.enabled || !player.gameObject.activeInHierarchy ||
                !OverlapsZoneBounds(player));
            return isActiveAndEnabled && _players.Count > 0;
        }
    }

    private void OnTriggerEnter(Collider other) => RegisterPlayer(other);
    /// <summary>
    /// Stay re-registers every physics step, which picks up a player who entered while the zone was
    /// inactive. EnterZone ignores duplicate zones.
    /// </summary>
    private void OnTriggerStay(Collider other) => RegisterPlayer(other);
    private void RegisterPlayer(Collider other)
    {
        if (!isActiveAndEnabled || !other.CompareTag("Player") || !OverlapsZoneBounds(other)) return;
        _players.Add(other);
        if (CameraManager.Instance != null) CameraManager.Instance.EnterZone(this);
    }

    // Rejects a player collider whose bounds no longer overlap any enabled trigger of this zone.
    private bool OverlapsZoneBounds(Collider player)
    {
        if (_triggers == null) _triggers = GetComponents<Collider>();

        for (int i = 0; i < _triggers.Length; i++)
        {
            Collider trigger = _triggers[i];
            if (trigger != null && trigger.enabled && trigger.isTrigger &&
                trigger.bounds.Intersects(player.bounds))
            {
                return true;
            }
        }
        return false;
    }

    internal void RefreshPlayerPresence(Collider[] players)
    {
        _players.Clear();
        if (!isActiveAndEnabled) return;
        if (_triggers == null) _triggers = GetComponents<Collider>();
        for (int i = 0; i < players.Length; i++)
        {
            Collider player = players[i];
            if (player == null || !player.enabled || !player.gameObject.activeInHierarchy ||
                !player.CompareTag("Player")) continue;
            for (int j = 0; j < _triggers.Length; j++)
            {
                Collider trigger = _triggers[j];
                if (trigger == null || !trigger.enabled || !trigger.isTrigger) continue;
                // ClosestPoint returns the point itself when it lies inside the trigger, so this
                // checks that the collider's bounds centre is inside. That is stricter than a
                // trigger callback.
                Vector3 closest = trigger.ClosestPoint(player.bounds.center);
                if ((closest - player.bounds.center).sqrMagnitude <= 0.000001f)
                {
                    RegisterPlayer(player);
                    // One matching trigger is enough for each collider.
                    break;
                }
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Removing an untracked collider does nothing, and ExitZone is sent only when the last
        // tracked collider leaves.
        if (!_players.Remove(other) || _players.Count > 0) return;
        if (CameraManager.Instance != null) CameraManager.Instance.ExitZone(this);
    }

    private void OnDisable()
    {
        // Occupancy is cleared and the zone is withdrawn so a disabled zone cannot keep selecting
        // its camera.
        _players.Clear();
        if (CameraManager.Instance != null) CameraManager.Instance.ExitZone(this);
    }
}
