/*
 * Keeps delivery orders, one per source, where a null source counts as one source, and hands each
 * finished order to the player as a spawned delivery box. TrySubmitOrder adds an order to _orders.
 * Each TimeManager minute tick lowers the minutes of orders still in transit, and TryDeliver marks
 * due orders ready and appends them to the _readyOrders queue. TryCollectOrder takes the order at
 * the front of that queue and, once the player accepts the box, removes it from both collections.
 * The save code stores both collections, writing the queue as indices into the saved order list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OrderManager : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// RemainingMinutes can fall below zero when a tick overshoots; TryDeliver sets Ready and
    /// resets the minutes to 0 together.
    /// </summary>
    private sealed class PendingOrder
    {
        public UnityEngine.Object Source;
        public List<GameObject> Contents;
        public int RemainingMinutes;
        public bool Ready;
    }

    public bool HasPendingOrder => _orders.Count > 0;
    public bool IsReadyForPickup => _readyOrders.Count > 0;
    /// <summary>
    /// An order enters _readyOrders exactly when it becomes Ready and leaves both collections
    /// together, so this count difference is the number of orders still in transit.
    /// </summary>
    public bool HasOrderInTransit => _orders.Count > _readyOrders.Count;
    /// <summary>
    /// This reads the oldest order still held, which need not be the one arriving soonest; it is 0
    /// when there are no orders.
    /// </summary>
    public int RemainingMinutes => _orders.Count == 0 ? 0 : _orders[0].RemainingMinutes;

    [SerializeField] private DeliveryBox deliveryBoxPrefab;
    [SerializeField] private Transform deliveryPoint;
    [SerializeField] private InteractPoint takeOrderPoint;

    [Header("Arrival presentation")]
    [SerializeField] private GameObject waitingBoxVisual;
    [SerializeField] private CharacterAudio deliveryAudio;
    [SerializeField] private string arrivalSoundId = "OrderArrived";
    /// <summary>
    /// Set for the duration of TryCollectOrder; CaptureSave refuses to run while it is set.
    /// </summary>
    private bool _collectingOrder;
    private readonly List<PendingOrder> _orders = new List<PendingOrder>();
    private readonly Queue<PendingOrder> _readyOrders = new Queue<PendingOrder>();
    public event Action Changed;
    public event Action OrderArrived;

    private PendingOrder FindOrder(UnityEngine.Object source)
    {
        // Sources are matched by reference, so a null source finds the order that was submitted
        // without a source.
        foreach (var order in _orders) if (ReferenceEquals(order.Source, source)) return order;
        return null;
    }

    public bool HasPendingOrderFor(UnityEngine.Object source) => FindOrder(source) != null;
    public bool HasOrderedItem(UnityEngine.Object source, Predicate<GameObject> matches)
        => FindOrder(source)?.Contents.Exists(matches) ?? false;
    public bool HasOrderedItem(Predicate<GameObject> matches)
        => matches != null && _orders.Exists(order => order.Contents.Exists(matches));
    public bool IsReadyForPickupFor(UnityEngine.Object source) => FindOrder(source)?.Ready ?? false;
    public bool HasOrderInTransitFor(UnityEngine.Object source)
    {
        PendingOrder order = FindOrder(source);
        return order != null && !order.Ready;
    }
    public int GetRemainingMinutes(UnityEngine.Object source) => FindOrder(source)?.RemainingMinutes ?? 0;
    /// <summary>
    /// This checks only the sourceless slot, so it turns false once a sourceless order is pending,
    /// even if no shop has ordered.
    /// </summary>
    public bool CanAcceptOrder => CanAcceptOrderFrom(null);
    public bool CanAcceptOrderFrom(UnityEngine.Object source)
    {
        // A source cannot order again until its previous order has been collected.
        return isActiveAndEnabled && deliveryBoxPrefab != null && deliveryPoint != null &&
            takeOrderPoint != null && !HasPendingOrderFor(source);
    }

    private void Awake()
    {
        // Both interaction callbacks lead to TakeOrder.
        if (takeOrderPoint != null)
            takeOrderPoint.Setup(TakeOrder, _ => TakeOrder(), null);
    }

    private void OnEnable()
    {
        TimeManager.MinutesAdvanced += OnMinutesAdvanced;
        RefreshPickupPoint();
    }

    private void OnDisable()
    {
        TimeManager.MinutesAdvanced -= OnMinutesAdvanced;
        RefreshPickupPoint();
    }

    private void RefreshPickupPoint()
    {
        // The pickup point and waiting box are shown only while at least one ready order is
        // queued.
        bool visible = isActiveAndEnabled && IsReadyForPickup;
        if (takeOrderPoint != null) takeOrderPoint.gameObject.SetActive(visible);
        if (waitingBoxVisual != null) waitingBoxVisual.SetActive(visible);
    }

    private InteractionResult TakeOrder()
    {
        SceneVariables scene = SceneVariables.Instance;
        // If the scene or its player is missing, player stays null and TryCollectOrder returns
        // false.
        PlayerInteractActive player = scene != null && scene.player != null
            ? scene.player.GetComponent<PlayerInteractActive>()
            : null;
        return new InteractionResult { success = TryCollectOrder(player) };
    }

    public bool TryCollectOrder(PlayerInteractActive player)
    {
        if (!isActiveAndEnabled || _collectingOrder || !IsReadyForPickup || player == null || player.IsHoldingItem ||
            deliveryBoxPrefab == null || deliveryPoint == null) return false;

        _collectingOrder = true;
        try
        {
            // The order is only peeked, so if the handoff fails it stays at the front of the queue
            // for the next try.
            PendingOrder order = _readyOrders.Peek();
            GameObject instance = SaveAssets.Spawn(deliveryBoxPrefab.gameObject,
                deliveryPoint.position, deliveryPoint.rotation, null);
            DeliveryBox box = instance.GetComponent<DeliveryBox>();
            box.AssignContents(order.Contents);
            // The box is activated only after its contents are assigned.
            instance.SetActive(true);
            if (!player.TryReceiveItem(instance))
            {
                // A box the player could not take is removed right away, so no unclaimed copy
                // remains at the delivery point.
                instance.SetActive(false);
                Destroy(instance);
                return false;
            }

            // The order leaves both collections together so the ready and in-transit counts stay
            // consistent.
            _readyOrders.Dequeue();
            _orders.Remove(order);
            RefreshPickupPoint();
            Changed?.Invoke();
            return true;
        }
        finally { _collectingOrder = false; }
    }

    public bool TrySubmitOrder(IEnumerable<GameObject> contents, int deliveryMinutes, UnityEngine.Object source = null)
    {
        if (!CanAcceptOrderFrom(source) || contents == null)
        {
            return false;
        }

        // The contents are copied, and the whole order is rejected if the list is empty or holds
        // any null item.
        var list = new List<GameObject>(contents);
        if (list.Count == 0 || list.Exists(item => item == null))
        {
            return false;
        }

        _orders.Add(new PendingOrder
        {
            Source = source,
            Contents = list,
            RemainingMinutes = Mathf.Max(0, deliveryMinutes)
        });
        Changed?.Invoke();
        return true;
    }

    private void OnMinutesAdvanced(int minutes)
    {
        if (MorningSave.IsLoading) return;
        if (!HasOrderInTransit)
        {
            return;
        }

        foreach (var order in _orders)
        {
            if (!order.Ready)
            {
                // A negative tick is treated as zero so time cannot be added back. For example, 3
                // minutes remaining and a 5-minute tick leave -2.
                order.RemainingMinutes -= Mathf.Max(0, minutes);
            }
        }

        // TryDeliver raises Changed itself when something arrives, so it is raised here only when
        // nothing did.
        if (!TryDeliver()) Changed?.Invoke();
    }

    private void LateUpdate() => TryDeliver();

    private bool TryDeliver()
    {
        if (MorningSave.IsLoading) return false;
        int arrivals = 0;
        while (true)
        {
            PendingOrder next = null;
            // The most overdue order is picked first, and a tie keeps the earlier order. With A at
            // -2 and B at 0, A is queued before B, and the loop repeats until no due order is
            // left.
            foreach (var order in _orders)
                if (!order.Ready && order.RemainingMinutes <= 0 &&
                    (next == null || order.RemainingMinutes < next.RemainingMinutes))
                    next = order;
            if (next == null) break;
            next.Ready = true;
            next.RemainingMinutes = 0;
            _readyOrders.Enqueue(next);
            arrivals++;
        }

        if (arrivals == 0)
        {
            return false;
        }

        RefreshPickupPoint();
        // One sound plays per batch, but OrderArrived fires once for each arrival.
        if (deliveryAudio != null) deliveryAudio.PlayCharacterSound(arrivalSoundId);
        Changed?.Invoke();
        for (int i = 0; i < arrivals; i++) OrderArrived?.Invoke();
        return true;
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 220;

    public string CaptureSave()
    {
        // Saving in the middle of a pickup could record an order whose box already exists.
        if (_collectingOrder) throw new InvalidOperationException("Cannot save during order pickup.");
        var save = new OrdersSave();
        foreach (var pending in _orders)
        {
            // Only shop sources and the sourceless slot can be saved; any other source type
            // throws.
            if (pending.Source != null && !(pending.Source is DeliveryShopManager))
                throw new InvalidOperationException("Unsupported order source: " + pending.Source.name);
            var record = new OrderSave {
                shop = pending.Source is DeliveryShopManager shop ? SaveKeys.For(shop) : null,
                remainingMinutes = pending.RemainingMinutes, ready = pending.Ready };
            foreach (GameObject item in pending.Contents) record.contents.Add(SaveAssets.Id(item));
            save.orders.Add(record);
        }
        // The queue is stored as positions in the saved order list. Orders [A, B, C] with C queued
        // before A save as [2, 0].
        foreach (PendingOrder pending in _readyOrders) save.readyQueue.Add(_orders.IndexOf(pending));
        return JsonUtility.ToJson(save);
    }

    public void RestoreSave(string json)
    {
        var save = JsonUtility.FromJson<OrdersSave>(json);
        // All checks below throw before live state is touched, and the live lists are replaced
        // only after every check passes.
        if (save == null || save.version != 1 || save.orders == null || save.readyQueue == null)
            throw new InvalidOperationException("Invalid delivery orders save.");
        var sources = new Dictionary<string, DeliveryShopManager>();
        foreach (var shop in FindObjectsByType<DeliveryShopManager>(FindObjectsInactive.Include))
            if (shop.gameObject.scene == gameObject.scene) sources.Add(SaveKeys.For(shop), shop);
        var orders = new List<PendingOrder>();
        var shopIds = new HashSet<string>();
        foreach (var record in save.orders)
        {
            if (record == null || record.contents == null || record.contents.Count == 0 ||
                (record.ready && record.remainingMinutes != 0))
                throw new InvalidOperationException("Invalid pending order.");
            DeliveryShopManager source = null;
            if (!string.IsNullOrEmpty(record.shop) &&
                !sources.TryGetValue(record.shop, out source))
                throw new InvalidOperationException("Missing order shop: " + record.shop);
            // A null shop maps to an empty key, so the saved data may hold at most one sourceless
            // order, matching the one-per-source rule.
            if (!shopIds.Add(record.shop ?? string.Empty))
                throw new InvalidOperationException("Duplicate order for a shop.");
            var order = new PendingOrder { Source = source, Contents = new List<GameObject>(),
                RemainingMinutes = record.remainingMinutes, Ready = record.ready };
            foreach (string id in record.contents)
            {
                var item = SaveAssets.Get<GameObject>(id);
                if (item == null) throw new InvalidOperationException("Missing delivery item: " + id);
                order.Contents.Add(item);
            }
            orders.Add(order);
        }
        var queued = new HashSet<int>();
        foreach (int index in save.readyQueue)
            if (index < 0 || index >= orders.Count || !orders[index].Ready || !queued.Add(index))
                throw new InvalidOperationException("Invalid saved delivery queue.");
        // Together with the check above, this makes the ready orders and the queue entries match
        // one for one.
        for (int i = 0; i < orders.Count; i++) if (orders[i].Ready != queued.Contains(i))
            throw new InvalidOperationException("Saved delivery queue is incomplete.");
        _orders.Clear(); _orders.AddRange(orders);
        _readyOrders.Clear();
        foreach (int index in save.readyQueue) _readyOrders.Enqueue(orders[index]);
        // The pickup guard is reset because a restore replaces any order being collected.
        _collectingOrder = false;
        RefreshPickupPoint();
        Changed?.Invoke();
    }

    [Serializable]
    private sealed class OrdersSave
    {
        public int version = 1;
        public List<OrderSave> orders = new List<OrderSave>();
        public List<int> readyQueue = new List<int>();
    }

    [Serializable]
    private sealed class OrderSave
    {
        public string shop;
        public int remainingMinutes;
        public bool ready;
        public List<string> contents = new List<string>();
    }
}
