/*
 * Tracks how dirty the apartment scene is and drives a dirt status effect from it. Each new day,
 * BeginDay spoils pots and boards, swaps each active food item in the scene for a rotten-food
 * object on the surface beneath it, and spawns a random number of dirt items at free sockets; both
 * kinds are remembered in _rottenFood and _spawnedDirt. Update periodically recomputes a weighted
 * DirtScore from those lists plus dirty pots and boards, and holds the status on the game's status
 * manager while the score is above the threshold. CheckBeforeReport marks the clean-room action
 * only when no Trash-tagged object and no dirty device remains, and the morning save writes and
 * reloads both lists by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;

/// <summary>
/// Spawns daily dirt and rotten food, then records cleaning when the apartment is spotless.
/// </summary>
public class CleanlinessManager : MonoBehaviour, IMorningSaveParticipant
{
	[Header("End of day")]
	[SerializeField] private string cleanRoomActionId = "CleanRoom";

	[Header("Spoiled food")]
	[SerializeField] private GameObject rottenFoodPrefab;
	[Tooltip("Static surface colliders: include both the floor and furniture layers.")]
	[SerializeField] private LayerMask rottenSurfaceLayers = ~(1 << 2);
	/// <summary>
	/// Rays start this far above the food's position, so a surface level with the food or slightly
	/// above it is still hit.
	/// </summary>
	[SerializeField, Min(0f)] private float surfaceSearchHeight = 0.15f;
	[SerializeField, Min(0.1f)] private float surfaceSearchDistance = 6f;
	/// <summary>
	/// Lifts the rotten item off the hit point so it does not sit inside the surface.
	/// </summary>
	[SerializeField, Min(0f)] private float rottenSurfaceOffset = 0.005f;

	[Header("Room dirt status")]
	[FormerlySerializedAs("rottenFoodStatus")]
	[SerializeField] private StatusEffectDefinition dirtStatus;
	/// <summary>
	/// Weight for each rotten food item and also for each dirty pot or cutting board.
	/// </summary>
	[SerializeField, Min(0)] private int rottenFoodScore = 20;
	[SerializeField, Min(0)] private int dirtSpotScore = 10;
	[Tooltip("The status applies ABOVE this score, not at equality.")]
	[SerializeField, Min(0)] private int dirtScoreThreshold = 40;
	[SerializeField, Min(0.1f)] private float statusCheckInterval = 1f;

	[Header("Daily dirt")]
	[SerializeField] private GameObject[] dirtPrefabs;
	[SerializeField] private Transform[] dirtSockets;
	/// <summary>
	/// Inclusive range of dirt items per day, further capped by the number of free sockets.
	/// </summary>
	[SerializeField, Min(0)] private int minimumDailyDirt = 1;
	[SerializeField, Min(0)] private int maximumDailyDirt = 3;

	private const string TrashTag = "Trash";

	/// <summary>
	/// Maps each socket to the dirt it last received; a socket is reused only after its dirt object
	/// has been destroyed.
	/// </summary>
	private readonly Dictionary<Transform, GameObject> _spawnedDirt =
		new Dictionary<Transform, GameObject>();
	/// <summary>
	/// Rotten items spawned or restored here; refresh prunes entries that were destroyed, lost the
	/// Trash tag or sit under SpecialTrash.
	/// </summary>
	private readonly List<GameObject> _rottenFood = new List<GameObject>();

	/// <summary>
	/// The manager and definition actually holding the status, kept so the release reaches the same
	/// pair even if GameManager or dirtStatus changes.
	/// </summary>
	private StatusEffectManager _dirtStatusOwner;
	private StatusEffectDefinition _heldDirtStatus;
	private float _statusCheckTimer;

	public int RottenFoodCount { get; private set; }
	public int DirtSpotCount { get; private set; }
	public int DirtScore { get; private set; }

	private void OnEnable()
	{
		// Re-activation must not apply a stale score before the first refresh.
		_statusCheckTimer = 0f;
	}

	private void Update()
	{
		// Do not register a status while time is paused.
		if (Time.timeScale <= 0f || Time.deltaTime <= 0f) return;

		// The timer is zero after enabling, so the first unpaused frame refreshes at once, then
		// once per interval and never more often than every 0.1 s.
		_statusCheckTimer -= Time.deltaTime;
		if (_statusCheckTimer > 0f) return;
		_statusCheckTimer = Mathf.Max(0.1f, statusCheckInterval);
		RefreshDirtStatus();
	}

	private void RefreshDirtStatus()
	{
		RottenFoodCount = 0;
		// Walks backwards so RemoveAt does not skip the following entry.
		for (int i = _rottenFood.Count - 1; i >= 0; i--)
		{
			var food = _rottenFood[i];
			// Invalid items leave the list for good, while inactive or other-scene items stay
			// listed but are not counted.
			if (food == null || !food.CompareTag(TrashTag) ||
				food.GetComponentInParent<SpecialTrash>() != null)
				_rottenFood.RemoveAt(i);
			else if (food.activeInHierarchy && food.scene == gameObject.scene)
				RottenFoodCount++;
		}

		DirtSpotCount = 0;
		// Dirt entries are never removed here; destroyed ones just fail the null check.
		foreach (var dirt in _spawnedDirt.Values)
			if (dirt != null && dirt.activeInHierarchy && dirt.scene == gameObject.scene &&
				dirt.CompareTag(TrashTag) && dirt.GetComponentInParent<SpecialTrash>() == null)
				DirtSpotCount++;

		int dirtyDeviceCount = 0;
		foreach (var pot in FindObjectsByType<CookingPot>())
			if (pot.gameObject.scene == gameObject.scene && pot.IsDirty) dirtyDeviceCount++;
		foreach (var board in FindObjectsByType<CuttingBoard>())
			if (board.gameObject.scene == gameObject.scene && board.IsDirty) dirtyDeviceCount++;

		// Negative weights count as zero. Example: one rotten item, one dirty pot and two dirt
		// spots give (1 + 1) * 20 + 2 * 10 = 60.
		DirtScore = (RottenFoodCount + dirtyDeviceCount) *
			Mathf.Max(0, rottenFoodScore) + DirtSpotCount * Mathf.Max(0, dirtSpotScore);

		var statusManager = GameManager.Instance != null ?
			GameManager.Instance.StatusEffects : null;
		// isActiveAndEnabled keeps the status off when RestoreSave runs this on a disabled
		// component.
		bool shouldApplyStatus = isActiveAndEnabled && statusManager != null &&
			dirtStatus != null && DirtScore > Mathf.Max(0, dirtScoreThreshold);

		// Releases when the status should drop or when the manager or definition differs from the
		// held pair, so no hold is left on an old manager.
		if (!shouldApplyStatus || _dirtStatusOwner != statusManager ||
			_heldDirtStatus != dirtStatus)
			ReleaseDirtStatus();
		if (!shouldApplyStatus) return;

		_dirtStatusOwner = statusManager;
		_heldDirtStatus = dirtStatus;
		// Hold is called on every refresh while the score stays above the threshold, with this
		// component as owner.
		statusManager.Hold(dirtStatus, this);
	}

	private void ReleaseDirtStatus()
	{
		// The fields are cleared before Release runs, so the held state is already empty during
		// that call.
		var manager = _dirtStatusOwner;
		var status = _heldDirtStatus;
		_dirtStatusOwner = null;
		_heldDirtStatus = null;
		if (manager != null && status != null) manager.Release(status, this);
	}

	private void OnDisable()
	{
		// OnEnable then resets the timer, so the next unpaused Update re-applies the status if
		// still earned.
		ReleaseDirtStatus();
	}

	/// <summary>
	/// Marks the clean-room action when no trash remains and every pot and board is clean.
	/// </summary>
	public void CheckBeforeReport()
	{
		var variables = SceneVariables.Instance;
		if (variables == null || string.IsNullOrWhiteSpace(cleanRoomActionId)) return;

		// FindGameObjectsWithTag returns only active objects; any of them in this scene and not
		// under SpecialTrash blocks the action.
		foreach (var trash in GameObject.FindGameObjectsWithTag(TrashTag))
			if (trash.scene == gameObject.scene &&
				trash.GetComponentInParent<SpecialTrash>() == null) return;

		foreach (var pot in FindObjectsByType<CookingPot>())
			if (pot.gameObject.scene == gameObject.scene && pot.IsDirty) return;

		foreach (var board in FindObjectsByType<CuttingBoard>())
			if (board.gameObject.scene == gameObject.scene && board.IsDirty) return;

		variables.MarkTodayAction(cleanRoomActionId);
	}

	/// <summary>
	/// Spoils pots and boards, then derives today's dirt and spoiled food.
	/// </summary>
	public void BeginDay(PlayerInteractActive playerInteraction)
	{
		// Spoiling runs before the refresh at the end, so the new dirty state is already counted.
		foreach (var pot in FindObjectsByType<CookingPot>())
			if (pot.gameObject.scene == gameObject.scene) pot.SpoilForNewDay();
		foreach (var board in FindObjectsByType<CuttingBoard>())
			if (board.gameObject.scene == gameObject.scene) board.SpoilForNewDay();

		SpoilFood(playerInteraction);
		SpawnDirt();
		RefreshDirtStatus();
	}

	private void SpoilFood(PlayerInteractActive playerInteraction)
	{
		if (rottenFoodPrefab == null)
		{
			Debug.LogWarning("Cleanliness: assign Rotten Food Prefab to enable food spoilage.", this);
			return;
		}
		// A FoodItem inside the prefab would make each rotten copy count as food for the next
		// day's spoiling.
		if (rottenFoodPrefab.GetComponentInChildren<FoodItem>(true) != null)
		{
			Debug.LogWarning("Cleanliness: rotten food must not contain FoodItem.", this);
			return;
		}

		// The list is taken before any spawning, so rotten items created in this loop are not
		// revisited.
		var foods = FindObjectsByType<FoodItem>();
		// Pushes pending transform changes to physics so the raycasts below see current collider
		// positions.
		Physics.SyncTransforms();
		foreach (var food in foods)
		{
			if (food == null || !food.gameObject.activeInHierarchy ||
				food.gameObject.scene != gameObject.scene) continue;

			if (!TryFindRottenFoodPosition(food.transform.position, out var position))
			{
				Debug.LogWarning("Cleanliness: no surface under food; check Rotten Surface Layers and surface colliders. Food retained.", food);
				continue;
			}

			if (playerInteraction != null)
				playerInteraction.ReleaseHeldItemForReplacement(food.gameObject);
			// Only a random yaw is applied, so the rotten item stays upright.
			var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
			var rottenItem = SaveAssets.Spawn(rottenFoodPrefab, position, rotation, null);
			// Spawned without a parent, then moved into this component's scene so the scene
			// filters in refresh count it.
			SceneManager.MoveGameObjectToScene(rottenItem, gameObject.scene);
			rottenItem.SetActive(true);
			_rottenFood.Add(rottenItem);

			// Deactivated first because Destroy takes effect only at the end of the frame; until
			// then activeInHierarchy checks skip it.
			food.gameObject.SetActive(false);
			Destroy(food.gameObject);
		}
	}

	/// <summary>Returns the nearest valid static floor/furniture surface beneath the food.</summary>
	private bool TryFindRottenFoodPosition(Vector3 foodPosition, out Vector3 position)
	{
		// Casts down over at least 0.1 units and ignores trigger colliders.
		var hits = Physics.RaycastAll(
			foodPosition + Vector3.up * Mathf.Max(0f, surfaceSearchHeight), Vector3.down,
			Mathf.Max(0.1f, surfaceSearchDistance), rottenSurfaceLayers,
			QueryTriggerInteraction.Ignore);
		float nearest = float.PositiveInfinity;
		position = default;
		foreach (var hit in hits)
		{
			var collider = hit.collider;
			// Accepts only collider hits in this scene with no attached rigidbody and a surface
			// facing nearly straight up (normal y of at least 0.95, at most about 18 degrees of
			// tilt) that are not food or the player; hits no nearer than the current best are
			// skipped.
			if (collider == null || collider.isTrigger || collider.gameObject.scene != gameObject.scene ||
				collider.attachedRigidbody != null || hit.normal.y < 0.95f || hit.distance >= nearest ||
				collider.GetComponentInParent<FoodItem>() != null ||
				collider.GetComponentInParent<PlayerController>() != null)
				continue;

			// Set for any Trash-tagged or SpecialTrash ancestor of the hit collider, dirt
			// included.
			bool isRottenFood = false;
			// Dirt is also tagged Trash; rotten food must land on a surface, not on existing litter.
			for (var current = collider.transform; current != null; current = current.parent)
				if (current.CompareTag(TrashTag) || current.GetComponent<SpecialTrash>() != null)
				{ isRottenFood = true; break; }
			if (isRottenFood) continue;

			nearest = hit.distance;
			position = hit.point + Vector3.up * Mathf.Max(0f, rottenSurfaceOffset);
		}

		// RaycastAll results are not ordered, so the nearest accepted hit is tracked by hand; if
		// none is accepted, nearest stays infinite and the method returns false.
		return nearest < float.PositiveInfinity;
	}

	private void SpawnDirt()
	{
		if (dirtSockets == null || dirtPrefabs == null) return;

		var prefabs = new List<GameObject>();
		foreach (var prefab in dirtPrefabs)
			if (prefab != null) prefabs.Add(prefab);
		if (prefabs.Count == 0) return;

		// Active sockets are eligible unless their earlier dirt still exists.
		var sockets = new List<Transform>();
		var seen = new HashSet<Transform>();
		foreach (var socket in dirtSockets)
		{
			// seen.Add rejects a socket listed twice, so it cannot get two dirt items on one day.
			if (socket == null || !socket.gameObject.activeInHierarchy || !seen.Add(socket)) continue;
			if (_spawnedDirt.TryGetValue(socket, out var existing))
			{
				// Unity treats destroyed objects as null, so dirt that has been cleaned up frees
				// its socket here.
				if (existing != null) continue;
				_spawnedDirt.Remove(socket);
			}
			sockets.Add(socket);
		}

		int minimum = Mathf.Max(0, minimumDailyDirt);
		// Random.Range's integer upper bound is exclusive, hence the +1. Example: minimum 1,
		// maximum 3 and two free sockets draw 1 to 3, then cap at 2.
		int maximum = Mathf.Max(minimum, maximumDailyDirt);
		int count = Mathf.Min(UnityEngine.Random.Range(minimum, maximum + 1), sockets.Count);

		for (int i = 0; i < count; i++)
		{
			int index = UnityEngine.Random.Range(0, sockets.Count);
			var socket = sockets[index];
			// Removing the picked socket keeps all picks in a day distinct.
			sockets.RemoveAt(index);

			var prefab = prefabs[UnityEngine.Random.Range(0, prefabs.Count)];
			var dirtItem = SaveAssets.Spawn(prefab,
				socket.position, socket.rotation, socket);
			dirtItem.SetActive(true);
			_spawnedDirt[socket] = dirtItem;
		}
	}

	#region Morning save

	public string SaveKey => SaveKeys.For(this);
	public int SaveOrder => 350;

	[Serializable]
	private sealed class SaveData
	{
		/// <summary>
		/// JsonUtility cannot serialize dictionaries, so socket-to-item pairs are stored as a list
		/// of entries.
		/// </summary>
		public List<DirtEntry> dirt = new List<DirtEntry>();
		public List<string> rotten = new List<string>();
	}

	[Serializable]
	private sealed class DirtEntry
	{
		public string socket;
		public string item;
	}

	public string CaptureSave()
	{
		var data = new SaveData();
		// Pairs whose socket or item has been destroyed are not saved.
		foreach (var pair in _spawnedDirt)
			if (pair.Key != null && pair.Value != null)
				data.dirt.Add(new DirtEntry { socket = WorldSaveState.TransformId(pair.Key), item = WorldSaveState.ItemId(pair.Value) });
		foreach (var food in _rottenFood)
			if (food != null) data.rotten.Add(WorldSaveState.ItemId(food));
		return JsonUtility.ToJson(data);
	}

	public void RestoreSave(string json)
	{
		// Drops any status held from before the load; the refresh at the end re-applies it from
		// the restored lists.
		ReleaseDirtStatus();
		_spawnedDirt.Clear();
		_rottenFood.Clear();
		var data = JsonUtility.FromJson<SaveData>(json);
		foreach (var entry in data.dirt)
		{
			var socket = WorldSaveState.FindTransform(entry.socket);
			var item = WorldSaveState.FindItem(entry.item);
			// A missing dirt socket or item aborts the restore with an exception, while missing
			// rotten food below is skipped.
			if (socket == null || item == null) throw new InvalidOperationException("Missing saved dirt socket or item.");
			_spawnedDirt[socket] = item;
		}
		foreach (var id in data.rotten)
		{
			var food = WorldSaveState.FindItem(id);
			if (food != null) _rottenFood.Add(food);
		}
		RefreshDirtStatus();
	}

	#endregion
}
