using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;

public class CameraManager : MonoBehaviour
{
    public static CameraManager Instance;
    public GameObject currentCamera;
    [SerializeField]
    private CinemachineImpulseSource ImpulseSource;
    private List<GameObject> camerasList = new();
    [SerializeField, Min(0f)] private float zoneConfirmDelay = 0.1f;
    private readonly List<CameraSwitch> _zones = new();
    private GameObject _pendingCamera;
    private float _pendingSince;
    private Object _overrideOwner;
    private GameObject _overrideCamera;
    private GameObject _cameraBeforeOverride;

    // Used by authored cutscenes. The override is exclusive and returns to the zone camera
    // selected when it began; the normal zone poll resumes after EndOverride.
    public bool TryBeginOverride(Object owner, GameObject camera)
    {
        // Only one owner at a time; a second cutscene is refused rather than stealing control.
        if (owner == null || camera == null || _overrideOwner != null) return false;
        _cameraBeforeOverride = currentCamera;
        _overrideOwner = owner;
        _overrideCamera = camera;
        // Dropping a pending zone camera stops LateUpdate from applying a switch queued before the
        // override.
        _pendingCamera = null;
        SetCamera(camera);
        return true;
    }

    public void EndOverride(Object owner)
    {
        if (_overrideOwner != owner) return;
        _overrideOwner = null;
        _overrideCamera = null;
        _pendingCamera = null;
        // The previous camera is restored only after the owner is cleared, otherwise SetCamera
        // would reject it.
        if (_cameraBeforeOverride != null) SetCamera(_cameraBeforeOverride);
        _cameraBeforeOverride = null;
    }

    private void Awake()
    {
        // Keeps a single instance; a duplicate destroys its whole GameObject.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        int childCount = transform.childCount;
        for (int i = 0; i < childCount; i++) camerasList.Add(transform.GetChild(i).gameObject);
    }

    public void SetCamera(GameObject newCamera)
    {
        if (newCamera == null) return;
        // While an override is active, every camera except the override camera is ignored.
        if (_overrideOwner != null && newCamera != _overrideCamera) return;
        if (!camerasList.Contains(newCamera)) camerasList.Add(newCamera);
        if (currentCamera != null && currentCamera != newCamera) currentCamera.SetActive(false);

        currentCamera = newCamera;
        foreach (var cam in camerasList)
        {
            if (cam == null) continue;
            bool shouldBeActive = cam == newCamera;
            if (cam.activeSelf != shouldBeActive) cam.SetActive(shouldBeActive);
        }
    }

    // Zones are overlap-aware. The highest priority wins while a player is inside several zones;
    // ties prefer the current camera first, then the most recently entered zone.
    public void EnterZone(CameraSwitch zone)
    {
        if (!_zones.Contains(zone)) _zones.Add(zone);
    }

    public void ExitZone(CameraSwitch zone) => _zones.Remove(zone);

    // Teleports move the player during a fixed step. The normal trigger callbacks then
    // still show the old zone, so clear stale occupancy and select the zone under the new pose now.
    public void RefreshAfterTeleport()
    {
        GameObject player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        if (player == null) return;
        // Pushes the teleported transforms into physics so the ClosestPoint queries see the new
        // pose.
        Physics.SyncTransforms();
        _pendingCamera = null;
        _zones.Clear();

        Collider[] playerColliders = player.GetComponentsInChildren<Collider>();
        var switches = FindObjectsByType<CameraSwitch>();
        for (int i = 0; i < switches.Length; i++)
        {
            CameraSwitch zone = switches[i];
            if (zone.gameObject.scene != player.scene) continue;
            zone.RefreshPlayerPresence(playerColliders);
        }

        CameraSwitch selected = SelectZone(preferCurrent: true);
        if (selected == null) return;
        // During an override the new zone camera becomes the camera to restore when the override
        // ends.
        if (_overrideOwner != null) _cameraBeforeOverride = selected.triggerCamera;
        else SetCamera(selected.triggerCamera);
    }

    private CameraSwitch SelectZone(bool preferCurrent = false)
    {
        _zones.RemoveAll(zone => zone == null || !zone.HasPlayer || zone.triggerCamera == null);
        CameraSwitch selected = null;
        for (int i = 0; i < _zones.Count; i++)
        {
            CameraSwitch zone = _zones[i];
            // Later zones in the list win ties unless preferCurrent is set and the current
            // selection already holds the current camera.
            if (selected == null || zone.Priority > selected.Priority ||
                (zone.Priority == selected.Priority && (!preferCurrent ||
                 selected.triggerCamera != currentCamera)))
                selected = zone;
        }
        return selected;
    }

    // The delayed confirmation only rejects a momentary zero-zone border state;
    // a newly confirmed zone applies in the same late pass.
    private void LateUpdate()
    {
        if (_overrideOwner != null) return;
        CameraSwitch zone = SelectZone();
        GameObject desired = zone != null ? zone.triggerCamera : null;

        // A missing zone keeps the current camera instead of switching to nothing.
        if (desired == null || desired == currentCamera)
        {
            _pendingCamera = null;
            return;
        }
        if (desired != _pendingCamera)
        {
            _pendingCamera = desired;
            _pendingSince = Time.time;
        }
        // A delay of zero applies the switch in the same frame it is first seen.
        if (Time.time - _pendingSince >= zoneConfirmDelay)
        {
            SetCamera(desired);
            _pendingCamera = null;
        }
    }

    public void ShakeCamera(float strength = 0.01f, float duration = 0.3f)
    {
        if (currentCamera == null) return;
        // duration is not used; the impulse source's own settings decide how long the shake lasts.
        ImpulseSource.GenerateImpulse(strength);
    }
}
