/*
 * Runs a kettle as a three-state machine, Idle, Brewing and Ready, driven by three interaction
 * points: one starts a brew, one hands over the drink and one accepts coffee packs. A brew spends
 * one portion and counts down in the game minutes reported by TimeManager.MinutesAdvanced,
 * becoming Ready at zero. RefreshPresentation is the one place that matches visuals, point
 * activation, portion meshes and boiling effects to the state. Update only animates the shake
 * while boiling. A new day or a save restore returns the kettle to Idle and drops any brew in
 * progress. Only the portion count is saved.
 */
using System;
using UnityEngine;

/// <summary>
/// A self-contained one-cup kettle: load coffee, press one button, wait 30
/// in-game minutes, then collect the hot coffee. Its boiling time is deliberately
/// in-game time, so pausing or sleeping does not require a separate pause path.
/// </summary>
public class Kettle : MonoBehaviour, IMorningSaveParticipant
{
    private enum State { Idle, Brewing, Ready }

    [Header("Interaction")]
    [SerializeField] private InteractPoint cookPoint;
    [SerializeField] private InteractPoint givePoint;
    [SerializeField] private GameObject coffeePrefab;
    /// <summary>
    /// Shown only in Ready. SetMugPresentation may replace it.
    /// </summary>
    [SerializeField] private GameObject readyCoffeeVisual;

    [Header("Coffee stock")]
    [SerializeField] private InteractPoint addCoffeePoint;
    [Tooltip("Direct children represent available portions, in hierarchy order. At most five are shown.")]
    [SerializeField] private Transform coffeeMeshes;
    /// <summary>
    /// Raised to at least 1 when a brew starts, so a brew always lasts at least one game minute.
    /// </summary>
    [SerializeField, Min(1)] private int brewingMinutes = 30;
    /// <summary>
    /// Portions left. Each brew spends one and each pack adds its Portions. This is the only saved
    /// value.
    /// </summary>
    [SerializeField, Min(0)] private int coffeeUses = 5;
    [Tooltip("Small dust burst when a visible portion is used. A prefab, not a child of the portion mesh.")]
    [SerializeField] private ParticleSystem coffeeUsePuffPrefab;
    private ParticleSystem _coffeeUsePuff;

    [Header("Boiling")]
    [SerializeField] private ParticleSystem steam;
    [SerializeField] private AudioSource boilingAudio;
    [SerializeField] private Transform shakeTarget;
    [SerializeField, Min(0f)] private float shakeDegrees = 0.6f;
    [SerializeField, Min(0f)] private float shakeSpeed = 23f;

    private State _state;
    /// <summary>
    /// Tracks whether the effects are running, so RefreshPresentation starts them only once and
    /// StopBoiling restores the rotation only after a shake began.
    /// </summary>
    private bool _boiling;
    /// <summary>
    /// Captured when boiling starts and written back when it stops.
    /// </summary>
    private Quaternion _restRotation;
    private float _shakeTime;

    public bool IsBrewing => _state == State.Brewing;
    public bool IsReady => _state == State.Ready;
    public int RemainingMinutes { get; private set; }
    public int CoffeeUses => coffeeUses;

    /// <summary>
    /// Uses the same prefab checks as StartBrewing. On invalid input it returns false and changes
    /// nothing. The previous ready visual is hidden when replaced. While disabled, the new one is
    /// just hidden, because OnEnable refreshes it later.
    /// </summary>
    public bool SetMugPresentation(GameObject prefab, GameObject readyVisual)
    {
        if (prefab == null || prefab.GetComponent<IPickupable>() == null ||
            prefab.GetComponent<Rigidbody>() == null || readyVisual == null)
        {
            return false;
        }
        // Existing Inspector references belong to Kettle only until a
        // Kettle-mug set replaces its single presentation slot.
        if (readyCoffeeVisual != null && readyCoffeeVisual != readyVisual)
        {
            readyCoffeeVisual.SetActive(false);
        }
        coffeePrefab = prefab;
        readyCoffeeVisual = readyVisual;
        if (isActiveAndEnabled) { RefreshPresentation(); }
        else { readyVisual.SetActive(false); }
        return true;
    }

    private void Awake()
    {
        if (shakeTarget == null) { shakeTarget = transform; }
        if (cookPoint != null) { cookPoint.Setup(StartBrewing, null); }
        if (givePoint != null) { givePoint.Setup(GiveCoffee, null); }
        if (addCoffeePoint != null) { addCoffeePoint.Setup(null, AddCoffee); }
        // Guards against a negative value set in the Inspector.
        coffeeUses = Mathf.Max(0, coffeeUses);
        // Looping audio covers a brew of any length. Only RefreshPresentation starts it.
        if (boilingAudio != null) { boilingAudio.playOnAwake = false; boilingAudio.loop = true; }
    }

    private void OnEnable()
    {
        // These are static events, so the matching removal in OnDisable is required. Without it, a
        // disabled or destroyed kettle would still receive callbacks.
        TimeManager.MinutesAdvanced += OnMinutesAdvanced;
        GameManager.OnNewDayStarted += ResetForNewDay;
        RefreshPresentation();
    }

    private void OnDisable()
    {
        TimeManager.MinutesAdvanced -= OnMinutesAdvanced;
        GameManager.OnNewDayStarted -= ResetForNewDay;
        // Disabling stops effects and hides the ready mug but keeps the state, so a Ready kettle
        // shows its mug again when re-enabled.
        StopBoiling();
        if (readyCoffeeVisual != null) { readyCoffeeVisual.SetActive(false); }
        if (_coffeeUsePuff != null) { _coffeeUsePuff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
    }

    /// <summary>
    /// Drops a brew in progress without refunding its portion: brewing at day end loses that
    /// portion.
    /// </summary>
    private void ResetForNewDay()
    {
        _state = State.Idle;
        RemainingMinutes = 0;
        _shakeTime = 0f;
        RefreshPresentation();
        if (steam != null) { steam.Clear(true); }
    }

    private InteractionResult StartBrewing()
    {
        // A brew needs Idle state, at least one portion and no game over.
        if (!isActiveAndEnabled || _state != State.Idle || coffeeUses <= 0 || IsGameOver()) { return default; }
        if (coffeePrefab == null || coffeePrefab.GetComponent<IPickupable>() == null ||
            coffeePrefab.GetComponent<Rigidbody>() == null)
        {
            Debug.LogWarning("Kettle: assign a coffee prefab with IPickupable and a root Rigidbody.", this);
            return default;
        }
        // The portion is spent when brewing starts, not when the drink is collected. With one
        // portion left, the count becomes 0 and the cook point hides.
        coffeeUses--;
        _state = State.Brewing;
        RemainingMinutes = Mathf.Max(1, brewingMinutes);
        // Requests a puff on the portion mesh that this brew hides.
        RefreshPresentation(true);
        return new InteractionResult { success = true };
    }

    private InteractionResult AddCoffee(GameObject item)
    {
        // The overflow check runs before TryConsume, so a pack that would overflow is refused and
        // kept. For example, int.MaxValue - 2 plus 3 portions is refused.
        if (!isActiveAndEnabled || IsGameOver() || item == null ||
            !item.TryGetComponent(out CoffeePack pack) ||
            coffeeUses > int.MaxValue - pack.Portions || !pack.TryConsume())
        {
            return default;
        }
        coffeeUses += pack.Portions;
        RefreshPresentation();
        return new InteractionResult { success = true, consumeHeldItem = true };
    }

    private void OnMinutesAdvanced(int minutes)
    {
        if (_state != State.Brewing || IsGameOver()) { return; }
        // Negative steps count as zero and the counter never drops below zero. With 30 left, a
        // 45-minute jump gives 0 and Ready.
        RemainingMinutes = Mathf.Max(0, RemainingMinutes - Mathf.Max(0, minutes));
        if (RemainingMinutes > 0) { return; }
        _state = State.Ready;
        RefreshPresentation();
    }

    /// <summary>
    /// Needs a player with free hands. The drink is spawned at the kettle and handed over directly.
    /// </summary>
    private InteractionResult GiveCoffee()
    {
        if (!isActiveAndEnabled || _state != State.Ready || coffeePrefab == null || IsGameOver()) { return default; }
        var player = SceneVariables.Instance != null ? SceneVariables.Instance.player : null;
        var interactor = player != null ? player.GetComponent<PlayerInteractActive>() : null;
        if (interactor == null || interactor.IsHoldingItem) { return default; }

        var spawned = SaveAssets.Spawn(coffeePrefab, transform.position, transform.rotation);
        spawned.SetActive(true);
        if (!interactor.TryReceiveItem(spawned))
        {
            // If the hand-off fails, the clone is removed and the kettle stays Ready so the drink
            // can be collected again.
            spawned.SetActive(false);
            Destroy(spawned);
            return default;
        }
        _state = State.Idle;
        RefreshPresentation();
        return new InteractionResult { success = true };
    }

    private void RefreshPresentation(bool showConsumedPortion = false)
    {
        // During game over, every visual and point is hidden and boiling stops.
        bool visible = !IsGameOver();
        if (readyCoffeeVisual != null) { readyCoffeeVisual.SetActive(visible && IsReady); }
        if (cookPoint != null) { cookPoint.gameObject.SetActive(visible && _state == State.Idle && coffeeUses > 0); }
        if (givePoint != null) { givePoint.gameObject.SetActive(visible && _state == State.Ready); }
        if (addCoffeePoint != null) { addCoffeePoint.gameObject.SetActive(visible); }
        if (coffeeMeshes != null)
        {
            // At most five meshes are shown. With 7 portions, children 0 to 4 show; with 3,
            // children 0 to 2.
            int visibleCount = Mathf.Clamp(coffeeUses, 0, 5);
            for (int i = 0; i < coffeeMeshes.childCount; i++)
            {
                var child = coffeeMeshes.GetChild(i).gameObject;
                // Puffs only on a mesh that was visible and is now beyond the count. Going from 3
                // portions to 2 after a brew puffs child 2.
                if (showConsumedPortion && child.activeInHierarchy && i >= visibleCount)
                {
                    PlayCoffeeUsePuff(child);
                }
                child.SetActive(i < visibleCount);
            }
        }

        if (visible && _state == State.Brewing)
        {
            // Already boiling: keeps the rest rotation and shake phase instead of restarting them.
            if (_boiling) { return; }
            _boiling = true;
            _shakeTime = 0f;
            if (shakeTarget != null) { _restRotation = shakeTarget.localRotation; }
            if (steam != null) { steam.Play(true); }
            if (boilingAudio != null && boilingAudio.clip != null) { boilingAudio.Play(); }
        }
        else
        {
            StopBoiling();
        }
    }

    private void PlayCoffeeUsePuff(GameObject portion)
    {
        if (coffeeUsePuffPrefab == null) { return; }
        var portionRenderer = portion.GetComponentInChildren<Renderer>();
        // The renderer bounds centre places the puff on the mesh even when its pivot sits
        // elsewhere.
        var position = portionRenderer != null ? portionRenderer.bounds.center : portion.transform.position;
        if (_coffeeUsePuff == null)
        {
            // Keep the particle asset as an unchanged copy of the wardrobe
            // effect. Do not repurpose a child of the disappearing portion.
            _coffeeUsePuff = Instantiate(coffeeUsePuffPrefab, position, Quaternion.identity, transform);
        }
        // One puff is reused. It is cleared and moved before each play.
        _coffeeUsePuff.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _coffeeUsePuff.transform.position = position;
        _coffeeUsePuff.Play(true);
    }

    private void Update()
    {
        // A game over during boiling reaches RefreshPresentation, which stops the effects. A zero
        // time scale freezes the shake.
        if (!_boiling) { return; }
        if (IsGameOver()) { RefreshPresentation(); return; }
        if (Time.timeScale <= 0f || shakeTarget == null) { return; }
        _shakeTime += Time.deltaTime * shakeSpeed;
        // The X and Z tilts use different frequencies so they drift out of step, each within
        // shakeDegrees.
        shakeTarget.localRotation = _restRotation * Quaternion.Euler(
            Mathf.Sin(_shakeTime) * shakeDegrees, 0f, Mathf.Sin(_shakeTime * 1.37f) * shakeDegrees);
    }

    private void StopBoiling()
    {
        // Restores the rotation only if a shake began, because only then was _restRotation
        // captured.
        if (_boiling && shakeTarget != null) { shakeTarget.localRotation = _restRotation; }
        _boiling = false;
        // StopEmitting lets existing steam fade out rather than vanish.
        if (steam != null) { steam.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        if (boilingAudio != null) { boilingAudio.Stop(); }
    }

    private static bool IsGameOver()
    {
        // False when there is no GameManager.
        return GameManager.Instance != null && GameManager.Instance.IsGameOverActive;
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 110;
    public string CaptureSave()
    {
        // Brew state is not saved. Only the portion count persists.
        return JsonUtility.ToJson(new SaveData { coffee = coffeeUses });
    }

    public void RestoreSave(string json)
    {
        // Clamps negative saved counts to zero, then returns the kettle to Idle.
        coffeeUses = Mathf.Max(0, JsonUtility.FromJson<SaveData>(json).coffee);
        ResetForNewDay();
    }

    [Serializable]
    private sealed class SaveData
    {
        public int coffee;
    }
}
