/*
 * Registers persistent world objects in one scene and converts them to a JSON snapshot and back.
 * InitializeScene maps every gameplay transform by path and tracks top-level pickups and trash
 * under "scene:" ids, while RegisterSpawn adds spawned ones under "spawn:" ids. CaptureSave
 * refuses to save while any such object is unregistered, then records transforms, rigidbodies and
 * component state. RestoreSave validates the snapshot, removes vanished originals, recreates
 * spawns, and only then applies parents and state. The static helpers all go through the single
 * current instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class WorldSaveState : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// Position and rotation are world-space, scale is local, and parent holds a TransformId. The
    /// fields after collisionDetection are filled by the matching components.
    /// </summary>
    [Serializable] public sealed class Item { public string id, prefab, parent, tag; public Vector3 position, scale; public Quaternion rotation; public bool active, hasBody, kinematic, gravity, collisions; public RigidbodyInterpolation interpolation; public CollisionDetectionMode collisionDetection; public bool[] contents; public string[] boxContents; public bool boxAssigned, spillArmed, drank; public int alcoholUseCount, guitarUses, mouseToyUses; public bool workBoxArmed; }
    /// <summary>
    /// An id that is in originals but not in items marks an original that was destroyed before
    /// capture, and that object is removed on restore.
    /// </summary>
    [Serializable] sealed class Snapshot { public List<Item> items = new List<Item>(); public List<string> originals = new List<string>(); public List<DeliveryItemRelease.SaveData> releases = new List<DeliveryItemRelease.SaveData>(); public List<PlantPot.SaveData> plants = new List<PlantPot.SaveData>(); public List<FurnitureSlot.SaveData> furniture = new List<FurnitureSlot.SaveData>(); }
    /// <summary>
    /// prefab is empty for scene originals, which RestoreSave requires to exist already instead of
    /// instantiating them.
    /// </summary>
    sealed class Tracked { public string id, prefab; public GameObject item; }
    static WorldSaveState _instance;
    readonly Dictionary<string, Tracked> _items = new Dictionary<string, Tracked>();
    readonly Dictionary<GameObject, string> _ids = new Dictionary<GameObject, string>();
    /// <summary>
    /// Holds every gameplay transform, tracked or not, so parents, plant pots and furniture slots
    /// can be found by path.
    /// </summary>
    readonly Dictionary<string, Transform> _sceneTransforms = new Dictionary<string, Transform>();
    readonly HashSet<string> _originals = new HashSet<string>();
    Scene _scene;
    public string SaveKey => "world";
    public int SaveOrder => 50;
    public void InitializeScene(Scene scene)
    {
        // Clearing first makes a repeated call rebuild the registry from the scene instead of
        // merging into the old one.
        _instance = this; _scene = scene; _items.Clear(); _ids.Clear(); _sceneTransforms.Clear(); _originals.Clear();
        foreach (GameObject root in scene.GetRootGameObjects()) foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (IsGameplayTransform(t))
        {
            string path = SaveKeys.For(t); _sceneTransforms[path] = t;
            // Only pickups, special trash and Trash-tagged objects are tracked; other transforms
            // stay addressable by path alone.
            if (t.GetComponent<PickupableItem>() == null && t.GetComponent<SpecialTrash>() == null && !t.CompareTag("Trash")) continue;
            // Nested object types own their world records; each top-level object has one stable record.
            bool nested = false; for (Transform p = t.parent; p != null; p = p.parent) if (p.GetComponent<PickupableItem>() || p.GetComponent<SpecialTrash>() || p.CompareTag("Trash")) { nested = true; break; }
            // For example, a Trash-tagged object inside a PickupableItem is not tracked itself,
            // and TransformId later addresses it as a child path of its owner.
            if (nested) continue;
            string id = "scene:" + path; Track(t.gameObject, id, ""); _originals.Add(id);
        }
    }
    public static bool IsGameplayTransform(Transform transform)
    {
        // Credit and cutscene clones are named by their environment events.
        for (Transform p = transform; p != null; p = p.parent)
        {
            // Every ancestor is checked, so one excluded parent, such as a root whose name
            // contains "ending", excludes its whole subtree. The other names must match exactly.
            string n = p.name.ToLowerInvariant();
            if (n.Contains("ending") || n.Contains("cutscene") || n == "forvideo" || n == "videosand" || n == "debugtest" || n == "cozyfunemploymentprops") return false;
            if (p.GetComponent<EnvironmentEvent>() != null) return false;
        }
        return true;
    }
    void Track(GameObject item, string id, string prefab)
    {
        _items[id] = new Tracked { id = id, prefab = prefab, item = item };
        _ids[item] = id;
    }
    public static void RegisterSpawn(GameObject item, string prefab)
    {
        if (_instance == null || item == null || !IsGameplayTransform(item.transform)) return;
        // A fresh GUID gives each spawn a unique id. A restored spawn instead keeps its saved id
        // through Track in RestoreSave.
        _instance.Track(item, "spawn:" + Guid.NewGuid().ToString("N"), prefab);
    }
    public static string ItemId(GameObject item)
    {
        // Ownership has a stable fallback, but a persistent item that bypassed the registry should fail immediately.
        if (item == null) return "";
        if (_instance != null && _instance._ids.TryGetValue(item, out string id)) return id;
        throw new InvalidOperationException("World item is not registered for saving: " + item.name);
    }
    public static GameObject FindItem(string id) => !string.IsNullOrEmpty(id) && _instance != null && _instance._items.TryGetValue(id, out Tracked t) ? t.item : null;

    public static string TransformId(Transform t)
    {
        if (t == null) return "";
        if (_instance != null)
        {
            // The lookup order is the object's own tracked id, then its scene path (found by
            // scanning all entries), then the nearest tracked ancestor. Example: Room/Box/Lid
            // under an item "spawn:42" at Room/Box gives "child:spawn:42|Lid", with the owner path
            // and one separator cut off.
            if (_instance._ids.TryGetValue(t.gameObject, out string id)) return id;
            foreach (var pair in _instance._sceneTransforms) if (pair.Value == t) return pair.Key;
            for (Transform parent = t.parent; parent != null; parent = parent.parent)
                if (_instance._ids.TryGetValue(parent.gameObject, out string ownerId))
                    return "child:" + ownerId + "|" + SaveKeys.Path(t).Substring(SaveKeys.Path(parent).Length + 1);
        }
        // FindTransform reads an empty id as null, so a parent that was untracked and outside the
        // scene map restores as a root.
        return "";
    }

    public static Transform FindTransform(string id)
    {
        if (string.IsNullOrEmpty(id) || _instance == null) return null;
        if (id.StartsWith("child:", StringComparison.Ordinal))
        {
            int split = id.IndexOf('|');
            if (split < 0) return null;
            // Six characters skip "child:", the first '|' ends the owner id, and the rest is
            // appended to the owner's path at lookup time.
            GameObject owner = FindItem(id.Substring(6, split - 6));
            if (owner == null) return null;
            return SaveKeys.Find(SaveKeys.Path(owner.transform) + "/" + id.Substring(split + 1), _instance._scene);
        }
        GameObject item = FindItem(id);
        return item != null ? item.transform : (_instance._sceneTransforms.TryGetValue(id, out Transform t) ? t : null);
    }
    public string CaptureSave()
    {
        // Catch decorations that bypass the registry instead of silently losing a persistent object.
        foreach (PickupableItem piece in UnityEngine.Object.FindObjectsByType<PickupableItem>(FindObjectsInactive.Include)) VerifyTracked(piece.gameObject);
        foreach (SpecialTrash trash in UnityEngine.Object.FindObjectsByType<SpecialTrash>(FindObjectsInactive.Include)) VerifyTracked(trash.gameObject);
        // FindGameObjectsWithTag returns active objects only, so inactive Trash-tagged objects
        // escape this check.
        foreach (GameObject tagged in GameObject.FindGameObjectsWithTag("Trash")) VerifyTracked(tagged);
        // Originals are copied whole, including destroyed ones, which the loop below leaves out of
        // items.
        Snapshot snap = new Snapshot { originals = new List<string>(_originals) };
        foreach (var t in _items.Values)
        {
            GameObject item = t.item; if (item == null) continue; Rigidbody body = item.GetComponent<Rigidbody>();
            // Without a rigidbody the body fields stay false or default, and hasBody tells
            // RestoreSave whether to apply them.
            Item d = new Item
            {
                id = t.id, prefab = t.prefab, parent = TransformId(item.transform.parent), tag = item.tag, position = item.transform.position, rotation = item.transform.rotation, scale = item.transform.localScale, active = item.activeSelf,
                hasBody = body != null, kinematic = body != null && body.isKinematic, gravity = body != null && body.useGravity, collisions = body != null && body.detectCollisions,
                interpolation = body != null ? body.interpolation : default, collisionDetection = body != null ? body.collisionDetectionMode : default
            };
            item.GetComponent<FoodPack>()?.CaptureWorld(d); item.GetComponent<DeliveryBox>()?.CaptureWorld(d); item.GetComponent<Alcohol>()?.CaptureWorld(d); item.GetComponent<CoffeeMug>()?.CaptureWorld(d); item.GetComponent<Guitar>()?.CaptureWorld(d); item.GetComponent<MouseToy>()?.CaptureWorld(d); item.GetComponent<WorkBox>()?.CaptureWorld(d);
            snap.items.Add(d);
        }
        // Rewards may still be waiting on a report station or deck when Sleep is chosen.
        foreach (var release in UnityEngine.Object.FindObjectsByType<DeliveryItemRelease>(FindObjectsInactive.Include))
            if (release.gameObject.scene == _scene) snap.releases.Add(release.CapturePending());
        // Pots and slots are found again through the scene path map on restore, so they must keep
        // their scene paths.
        foreach (var pot in UnityEngine.Object.FindObjectsByType<PlantPot>(FindObjectsInactive.Include)) if (pot.gameObject.scene == _scene && IsGameplayTransform(pot.transform)) snap.plants.Add(pot.CaptureWorld());
        foreach (var slot in UnityEngine.Object.FindObjectsByType<FurnitureSlot>(FindObjectsInactive.Include)) if (slot.gameObject.scene == _scene && IsGameplayTransform(slot.transform)) snap.furniture.Add(slot.CaptureWorld());
        return JsonUtility.ToJson(snap);
    }
    void VerifyTracked(GameObject item)
    {
        // Excluded event clones are not player objects and should not prevent sleep or mask real registry bugs.
        if (item == null || item.scene != _scene || !IsGameplayTransform(item.transform)) return;
        // An object counts as tracked if it or any ancestor is, which matches the nested rule in
        // InitializeScene.
        for (Transform t = item.transform; t != null; t = t.parent) if (_ids.ContainsKey(t.gameObject)) return;
        throw new InvalidOperationException("Unregistered world item: " + item.name + ". Spawn persistent items with SaveAssets.Spawn.");
    }
    public void RestoreSave(string json)
    {
        Snapshot snap = JsonUtility.FromJson<Snapshot>(json); if (snap == null) throw new InvalidOperationException("Invalid world snapshot.");
        // These checks run before any change: a missing scene original throws while the scene is
        // still untouched, and each spawn's prefab key is fetched through SaveAssets.
        foreach (Item d in snap.items) if (!string.IsNullOrEmpty(d.prefab)) SaveAssets.Get<GameObject>(d.prefab); else if (!_items.ContainsKey(d.id)) throw new InvalidOperationException("Original scene item no longer exists: " + d.id);
        HashSet<string> ids = new HashSet<string>(); foreach (Item d in snap.items) ids.Add(d.id);
        // Remove original scene objects no longer in the saved set.
        foreach (string id in snap.originals) if (!ids.Contains(id) && _items.TryGetValue(id, out Tracked tracked) && tracked.item != null) { tracked.item.SetActive(false); Destroy(tracked.item); }
        // All saved objects must exist and be tracked before any parent is resolved, because a
        // parent id may name a saved object that comes later in the list.
        foreach (Item d in snap.items)
        {
            GameObject item = FindItem(d.id);
            if (item == null)
            {
                item = Instantiate(SaveAssets.Get<GameObject>(d.prefab), d.position, d.rotation);
                SceneManager.MoveGameObjectToScene(item, _scene);
                Track(item, d.id, d.prefab);
            }
            item.SetActive(false);
        }
        foreach (Item d in snap.items)
        {
            GameObject item = FindItem(d.id);
            // SetParent keeps world space, then the world pose is set. Local scale is applied
            // after reparenting so it matches the captured localScale.
            item.transform.SetParent(FindTransform(d.parent), true);
            item.transform.SetPositionAndRotation(d.position, d.rotation);
            item.transform.localScale = d.scale;
            item.tag = d.tag;
            Rigidbody body = item.GetComponent<Rigidbody>();
            // Body state is applied only when both the save and the object have a body. Motion is
            // stopped and the body pose is set directly, so physics starts from the saved pose.
            if (d.hasBody && body != null)
            {
                body.isKinematic = d.kinematic; body.useGravity = d.gravity; body.detectCollisions = d.collisions;
                body.interpolation = d.interpolation; body.collisionDetectionMode = d.collisionDetection;
                ItemPlacementUtility.StopMotion(body);
                body.position = d.position; body.rotation = d.rotation;
            }
            item.GetComponent<FoodPack>()?.RestoreWorld(d);
            item.GetComponent<DeliveryBox>()?.RestoreWorld(d);
            item.GetComponent<Alcohol>()?.RestoreWorld(d);
            item.GetComponent<CoffeeMug>()?.RestoreWorld(d);
            item.GetComponent<Guitar>()?.RestoreWorld(d);
            item.GetComponent<MouseToy>()?.RestoreWorld(d);
            item.GetComponent<WorkBox>()?.RestoreWorld(d);
            item.SetActive(d.active);
        }
        foreach (var data in snap.releases) DeliveryItemRelease.RestorePending(data, _scene);
        // A pot or slot missing from its saved path throws, and by then the saved items have
        // already been applied.
        if (snap.plants != null) foreach (var data in snap.plants) if (!_sceneTransforms.TryGetValue(data.pot, out Transform t) || !t.TryGetComponent(out PlantPot pot)) throw new InvalidOperationException("Missing saved plant pot: " + data.pot); else pot.RestoreWorld(data);
        if (snap.furniture != null) foreach (var data in snap.furniture) if (!_sceneTransforms.TryGetValue(data.slot, out Transform t) || !t.TryGetComponent(out FurnitureSlot slot)) throw new InvalidOperationException("Missing saved furniture slot: " + data.slot); else slot.RestoreWorld(data);
        // Pushes the changed transforms to the physics engine so physics queries see the restored
        // positions at once.
        Physics.SyncTransforms();
    }
    /// <summary>
    /// Clears the static only when it still points here, leaving a newer instance in place.
    /// </summary>
    void OnDestroy() { if (_instance == this) _instance = null; }
}
