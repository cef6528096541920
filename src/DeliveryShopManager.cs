/*
 * Runs a delivery shop: a catalog-backed basket in DeliveryShopState, opening hours read from
 * TimeManager, monthly stock and discount rolls, and order submission through OrderManager.
 * Replacement products for the guitar, dumbbells and broom are hidden, and dropped from the
 * basket, while an item of that kind already exists in the scene, whether picked up, ordered,
 * boxed or being released. TryAdd, TryRemove and TryPlaceOrder re-check these rules before
 * touching State, and raise Changed so views can redraw. The discount month and basket state are
 * saved and restored as JSON through the morning-save participant methods.
 */
using UnityEngine;

public class DeliveryShopManager : MonoBehaviour, IMorningSaveParticipant
{
    [SerializeField] private DeliveryCatalog catalog;
    [SerializeField] private OrderManager orderManager;
    [Header("Opening hours")]
    [SerializeField, Range(0, 23)]
    private int openingHour = 8;
    [Tooltip("The closing hour is excluded. Equal opening/closing hours mean open all day.")]
    [SerializeField, Range(0, 23)]
    private int closingHour = 22;
    /// <summary>
    /// Replacement kinds already present in the scene; products for these kinds are invisible and
    /// cannot stay in the basket.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<ReplacementItemKind> _ownedTools =
        new System.Collections.Generic.HashSet<ReplacementItemKind>();
    /// <summary>
    /// Time.frameCount of the last rescan, so non-forced refreshes run at most once per frame; -1
    /// means no scan has run yet.
    /// </summary>
    private int _availabilityFrame = -1;
    public DeliveryShopState State { get; } = new DeliveryShopState();
    /// <summary>
    /// Month the stock and discounts were last rolled for; -1 until the first roll.
    /// </summary>
    private int _discountMonth = -1;
    /// <summary>
    /// Set while TryPlaceOrder runs; blocks adding, ordering, saving and basket pruning while an
    /// order is being committed.
    /// </summary>
    private bool _placingOrder;
    /// <summary>
    /// Last seen IsOpen value, so time ticks raise Changed only when the shop opens or closes.
    /// </summary>
    private bool _wasOpen;

    public void RefreshProductAvailability(bool force = true)
    {
        // Forced calls always rescan; non-forced calls return early if a scan already ran this
        // frame.
        if (!force && _availabilityFrame == Time.frameCount) return;
        _availabilityFrame = Time.frameCount;
        _ownedTools.Clear();
        // With no replacement products in the catalog the set stays empty and the scene scans are
        // skipped.
        if (!HasReplacementProducts()) return;

        // Count only objects the player physically owns.
        foreach (PickupableItem owned in FindObjectsByType<PickupableItem>(FindObjectsInactive.Include))
        {
            if (!IsOwnedGameplayObject(owned)) continue;
            var ownedKind = ToolKind(owned.gameObject);
            if (ownedKind != ReplacementItemKind.None) _ownedTools.Add(ownedKind);
        }

        var orderManagers = FindObjectsByType<OrderManager>(FindObjectsInactive.Include);
        var deliveryBoxes = FindObjectsByType<DeliveryBox>(FindObjectsInactive.Include);
        var miniGameboxes = FindObjectsByType<DeliveryBoxMiniGame>(FindObjectsInactive.Include);
        var itemReleases = FindObjectsByType<DeliveryItemRelease>(FindObjectsInactive.Include);
        // Walks every kind from Guitar to Broom. This only works while the enum values for
        // replacement kinds sit in one unbroken run between those two.
        for (var kind = ReplacementItemKind.Guitar; kind <= ReplacementItemKind.Broom; kind++)
        {
            if (_ownedTools.Contains(kind)) continue;
            // Gives the predicate its own copy of the value instead of capturing the for-loop
            // variable.
            var requiredKind = kind;
            System.Predicate<GameObject> matches = item => ToolKind(item) == requiredKind;
            foreach (var manager in orderManagers)
                if (IsOwnedGameplayObject(manager) && manager.HasOrderedItem(matches)) _ownedTools.Add(kind);
            foreach (var box in deliveryBoxes)
                if (IsOwnedGameplayObject(box) && box.ContainsItem(matches)) _ownedTools.Add(kind);
            foreach (var box in miniGameboxes)
                if (IsOwnedGameplayObject(box) && box.ContainsItem(matches)) _ownedTools.Add(kind);
            foreach (var release in itemReleases)
                if (IsOwnedGameplayObject(release) && release.ContainsItem(matches)) _ownedTools.Add(kind);
        }

        // Keeps a refresh triggered during TryPlaceOrder, for example by a Changed listener, from
        // altering the basket being bought.
        if (_placingOrder) return;

        var basketKinds = new System.Collections.Generic.HashSet<ReplacementItemKind>();
        // Walks from the end, so removals only affect lines already visited. Because basketKinds
        // records the first kind met from the end, with two lines of one kind the higher-indexed
        // line stays and the other is removed.
        for (var i = State.Basket.Count - 1; i >= 0; i--)
        {
            var line = State.Basket[i];
            var product = line.Product;
            if (product == null || product.replacementFor == ReplacementItemKind.None) continue;
            if (!ContainsProduct(product) || _ownedTools.Contains(product.replacementFor) ||
                !basketKinds.Add(product.replacementFor))
            {
                State.RemoveProduct(product);
                continue;
            }
            // A replacement product stands for a single tool, so its quantity is capped at one.
            if (line.Quantity > 1) line.Quantity = 1;
        }
    }

    public bool IsProductVisible(DeliveryProduct product)
    {
        if (product == null) return false;
        if (product.replacementFor == ReplacementItemKind.None) return true;
        // Lazy refresh: the forced rescan is only called when the stored frame differs, so this
        // costs at most one scan per frame.
        if (_availabilityFrame != Time.frameCount) RefreshProductAvailability();
        return !_ownedTools.Contains(product.replacementFor);
    }

    public bool CanAddProduct(DeliveryProduct product)
    {
        // Rejects while ordering, when closed, with a pending order, for products outside the
        // catalog, without a prefab, hidden, or out of stock.
        if (_placingOrder || !IsOpen || HasPendingOrder || !ContainsProduct(product) ||
            product.itemPrefab == null || !IsProductVisible(product) || State.GetAvailableStock(product) <= 0)
            return false;
        // A replacement kind may appear only once in the basket, even through a different product.
        if (product.replacementFor != ReplacementItemKind.None)
            foreach (var line in State.Basket)
                if (line.Product != null && line.Product.replacementFor == product.replacementFor)
                    return false;
        return true;
    }

    private bool HasReplacementProducts()
    {
        if (catalog == null || catalog.categories == null) return false;
        foreach (var category in catalog.categories)
        {
            if (category == null || category.products == null) continue;
            foreach (var product in category.products)
                if (product != null && product.replacementFor != ReplacementItemKind.None) return true;
        }
        return false;
    }

    /// <summary>
    /// Counts only objects in this shop's scene whose transform WorldSaveState treats as gameplay.
    /// </summary>
    private bool IsOwnedGameplayObject(Component item) =>
        item != null && item.gameObject.scene == gameObject.scene &&
        WorldSaveState.IsGameplayTransform(item.transform);

    /// <summary>
    /// The first matching component wins, checked in the order Guitar, Gantel, Broom; Gantel maps
    /// to Dumbbells.
    /// </summary>
    private static ReplacementItemKind ToolKind(GameObject item)
    {
        if (item == null) return ReplacementItemKind.None;
        if (item.TryGetComponent<Guitar>(out _)) return ReplacementItemKind.Guitar;
        if (item.TryGetComponent<Gantel>(out _)) return ReplacementItemKind.Dumbbells;
        if (item.TryGetComponent<Broom>(out _)) return ReplacementItemKind.Broom;
        return ReplacementItemKind.None;
    }

    /// <summary>
    /// Clamped so out-of-range serialized values still give an hour in 0 to 23.
    /// </summary>
    public int OpeningHour => Mathf.Clamp(openingHour, 0, 23);
    public int ClosingHour => Mathf.Clamp(closingHour, 0, 23);

    public bool IsOpen
    {
        get
        {
            // Without a TimeManager, or with equal hours, the shop counts as open.
            if (TimeManager.Instance == null || OpeningHour == ClosingHour) return true;
            var hour = TimeManager.Instance.currentHour;
            // With 8 and 22, hour 21 is open and 22 closed; with 22 and 6 the range wraps
            // midnight, so 23 and 3 are open and 6 is closed.
            return OpeningHour < ClosingHour
                ? hour >= OpeningHour && hour < ClosingHour
                : hour >= OpeningHour || hour < ClosingHour;
        }
    }

    public DeliveryCatalog Catalog => catalog;
    public bool HasOrderInTransit => orderManager != null && orderManager.HasOrderInTransitFor(this);
    public bool HasPendingOrder => orderManager != null && orderManager.HasPendingOrderFor(this);
    public bool HasOrderedItem(System.Predicate<GameObject> matches) =>
        orderManager != null && orderManager.HasOrderedItem(this, matches);
    public bool IsReadyForPickup => orderManager != null && orderManager.IsReadyForPickupFor(this);
    public int RemainingMinutes => orderManager == null ? 0 : orderManager.GetRemainingMinutes(this);
    public event System.Action Changed;

    private void OnEnable()
    {
        // Seeds the open/closed edge detector before subscribing to time ticks.
        _wasOpen = IsOpen;
        TimeManager.MinutesAdvanced += OnTimeAdvanced;
        if (orderManager != null) orderManager.Changed += OnOrderChanged;
        GameManager.OnNewDayStarted += OnNewDay;
        EnsureDiscounts();
        Changed?.Invoke();
    }

    /// <summary>
    /// Repeats the monthly roll in case the OnEnable call returned early, for example with no
    /// TimeManager instance yet.
    /// </summary>
    private void Start() => EnsureDiscounts();

    private void OnDisable()
    {
        TimeManager.MinutesAdvanced -= OnTimeAdvanced;
        if (orderManager != null) orderManager.Changed -= OnOrderChanged;
        GameManager.OnNewDayStarted -= OnNewDay;
    }

    private void OnOrderChanged() => Changed?.Invoke();

    private void OnTimeAdvanced(int minutes)
    {
        var open = IsOpen;
        if (open == _wasOpen) return;
        _wasOpen = open;
        Changed?.Invoke();
    }

    public void EnsureDiscounts()
    {
        // While a morning save is loading, the restored month must not be overwritten by a fresh
        // roll.
        if (MorningSave.IsLoading) return;
        if (TimeManager.Instance == null) return;
        var month = TimeManager.Instance.currentMonth;
        if (_discountMonth == month) return;
        // Restock runs before the month is stored; its flag is false only for the very first roll,
        // while _discountMonth is still -1.
        State.RefreshStock(catalog, _discountMonth != -1);
        _discountMonth = month;
        // UnityEngine.Random.Range is passed in as the random source for the discount roll.
        State.RollDiscounts(catalog, UnityEngine.Random.Range);
    }

    private void OnNewDay()
    {
        EnsureDiscounts();
        _wasOpen = IsOpen;
        Changed?.Invoke();
    }

    public bool TryAdd(DeliveryProduct product)
    {
        // Brings discounts and availability up to date so CanAddProduct judges the current month
        // and scene.
        EnsureDiscounts();
        RefreshProductAvailability();
        if (!CanAddProduct(product)) return false;
        // The catalog's basketSlots is passed as the basket's slot limit.
        var added = State.Add(product, catalog.basketSlots);
        if (added) Changed?.Invoke();
        return added;
    }

    private bool ContainsProduct(DeliveryProduct product)
    {
        if (product == null || catalog == null || catalog.categories == null) return false;
        foreach (var category in catalog.categories)
            if (category != null && category.products != null && System.Array.IndexOf(category.products, product) >= 0)
                return true;
        return false;
    }

    public bool TryRemove(DeliveryProduct product)
    {
        // The basket is locked while an order placed from it is still pending.
        if (HasPendingOrder) return false;
        var removed = State.Remove(product);
        if (removed) Changed?.Invoke();
        return removed;
    }

    public bool CanPlaceOrder
    {
        get
        {
            if (_placingOrder) return false;
            EnsureDiscounts();
            // Non-forced, so repeated reads of this property in one frame scan the scene once.
            RefreshProductAvailability(false);
            var sceneVariables = SceneVariables.Instance;
            // Money is tested for NaN and infinity before the decimal cast, because converting
            // those values to decimal throws OverflowException.
            return IsOpen && !_placingOrder && !HasPendingOrder && State.CanFulfillBasket && sceneVariables != null &&
                   !float.IsNaN(sceneVariables.currentMoney) && !float.IsInfinity(sceneVariables.currentMoney) &&
                   (decimal)sceneVariables.currentMoney >= State.Total && orderManager != null &&
                   orderManager.CanAcceptOrderFrom(this) && GameManager.Instance != null &&
                   !GameManager.Instance.IsDayTransitionActive;
        }
    }

    public bool TryPlaceOrder()
    {
        if (_placingOrder) return false;
        // Forced rescan just before ordering; the non-forced call inside CanPlaceOrder then
        // returns early as already done this frame.
        RefreshProductAvailability();
        if (!CanPlaceOrder) return false;
        var products = State.CreateContents();
        if (products == null || products.Count == 0) return false;
        _placingOrder = true;
        try
        {
            var sceneVariables = SceneVariables.Instance;
            var total = State.Total;
            // If the order manager refuses the order, nothing is charged or committed, and the
            // finally block still clears the flag.
            if (!orderManager.TrySubmitOrder(products, sceneVariables.deliveryMinutes, this)) return false;
            // Charged only after submission succeeds, using the total read before it. Money 100
            // and total 35.50 leave 64.50, computed in decimal and stored back as float.
            sceneVariables.currentMoney = (float)((decimal)sceneVariables.currentMoney - total);
            var fastFood = false;
            // The fast-food flag is read from the basket before CommitPurchase runs.
            foreach (var line in State.Basket)
                if (line.Product.isFastFood) { fastFood = true; break; }
            State.CommitPurchase();
            if (fastFood) sceneVariables.MarkTodayAction("OrderFastFood");
            Changed?.Invoke();
            GameManager.Instance.TryGetHappyById("OrderDelivery", 1f);
            GameManager.Instance.SpendTime("OrderDelivery", 0f);
            return true;
        }
        finally
        {
            // Runs on every exit, including the refusal return and exceptions, so the shop cannot
            // stay locked; on success Changed is raised a second time here.
            _placingOrder = false;
            Changed?.Invoke();
        }
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 210;

    public string CaptureSave()
    {
        // Refuses to save mid-order, since money and basket may be only partly updated.
        if (_placingOrder) throw new System.InvalidOperationException("Cannot save while placing an order.");
        // Rolls the month first, so the saved discountMonth matches the saved stock and discounts.
        EnsureDiscounts();
        return JsonUtility.ToJson(new ShopSave { discountMonth = _discountMonth, state = State.CaptureSavedState() });
    }

    public void RestoreSave(string json)
    {
        var save = JsonUtility.FromJson<ShopSave>(json);
        // Rejects unparsable JSON, any version other than 1, and months below -1; -1 is allowed
        // and means no roll yet.
        if (save == null || save.version != 1 || save.discountMonth < -1)
            throw new System.InvalidOperationException("Invalid shop save.");
        State.RestoreSavedState(save.state);
        _discountMonth = save.discountMonth;
        // A restored shop is never mid-order, and the open flag is resynced so the next tick
        // raises no spurious open/close change.
        _placingOrder = false;
        _wasOpen = IsOpen;
        Changed?.Invoke();
    }

    [System.Serializable]
    private sealed class ShopSave
    {
        /// <summary>
        /// Written into every new save; RestoreSave accepts only 1.
        /// </summary>
        public int version = 1;
        public int discountMonth;
        public DeliveryShopState.SavedState state;
    }
}
