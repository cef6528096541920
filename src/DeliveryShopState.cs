using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The delivery shop's state: stock left per product, this month's discounts and the basket.
/// Prices are decimal so that totals and change do not drift with float rounding.
/// </summary>
public sealed class DeliveryShopState
{
    public sealed class BasketLine
    {
        public DeliveryProduct Product;
        public int Quantity;
    }

    private readonly Dictionary<DeliveryProduct, int> _stock = new Dictionary<DeliveryProduct, int>();
    private readonly Dictionary<DeliveryProduct, int> _discounts = new Dictionary<DeliveryProduct, int>();
    private readonly List<BasketLine> _basket = new List<BasketLine>();

    public IReadOnlyList<BasketLine> Basket => _basket;

    public decimal Total
    {
        get
        {
            decimal total = 0m;
            foreach (var line in _basket) total += GetPrice(line.Product) * line.Quantity;
            return total;
        }
    }

    /// <summary>
    /// Every line fits the stock left; an empty basket cannot be ordered.
    /// </summary>
    public bool CanFulfillBasket
    {
        get
        {
            if (_basket.Count == 0) return false;
            foreach (var line in _basket)
                if (line.Product == null || line.Quantity <= 0 || line.Quantity > GetStock(line.Product)) return false;
            return true;
        }
    }

    /// <summary>
    /// Products never stocked yet count their authored stock.
    /// </summary>
    public int GetStock(DeliveryProduct product)
    {
        if (product == null) return 0;
        return _stock.TryGetValue(product, out int stock) ? stock : product.stock;
    }

    public int GetAvailableStock(DeliveryProduct product) => GetStock(product) - GetQuantity(product);

    public int GetDiscount(DeliveryProduct product) =>
        product != null && _discounts.TryGetValue(product, out int discount) ? discount : 0;

    /// <summary>
    /// The price after this month's discount, rounded to cents. 30 percent off 10 gives 7.
    /// </summary>
    public decimal GetPrice(DeliveryProduct product)
    {
        if (product == null) return 0m;
        decimal price = (decimal)product.price;
        return Math.Round(price * (100 - GetDiscount(product)) / 100m, 2, MidpointRounding.AwayFromZero);
    }

    public int GetQuantity(DeliveryProduct product)
    {
        var line = Find(product);
        return line != null ? line.Quantity : 0;
    }

    private BasketLine Find(DeliveryProduct product) => _basket.Find(l => l.Product == product);

    /// <summary>
    /// Adds one of the product. A new line needs a free basket slot; stock must be left.
    /// </summary>
    public bool Add(DeliveryProduct product, int capacity)
    {
        if (product == null || GetAvailableStock(product) <= 0) return false;
        var line = Find(product);
        if (line == null)
        {
            if (_basket.Count >= Mathf.Max(1, capacity)) return false;
            _basket.Add(new BasketLine { Product = product, Quantity = 1 });
        }
        else line.Quantity++;
        return true;
    }

    /// <summary>
    /// Takes one of the product out of the basket; the line goes at zero.
    /// </summary>
    public bool Remove(DeliveryProduct product)
    {
        var line = Find(product);
        if (line == null) return false;
        if (--line.Quantity <= 0) _basket.Remove(line);
        return true;
    }

    public bool RemoveProduct(DeliveryProduct product) => _basket.RemoveAll(l => l.Product == product) > 0;

    /// <summary>
    /// One prefab per item ordered, in basket order.
    /// </summary>
    public List<GameObject> CreateContents()
    {
        var contents = new List<GameObject>();
        foreach (var line in _basket)
            for (int i = 0; i < line.Quantity; i++)
                if (line.Product != null && line.Product.itemPrefab != null) contents.Add(line.Product.itemPrefab);
        return contents;
    }

    /// <summary>
    /// Takes the bought items off the stock and empties the basket.
    /// </summary>
    public void CommitPurchase()
    {
        foreach (var line in _basket)
            if (line.Product != null) _stock[line.Product] = Mathf.Max(0, GetStock(line.Product) - line.Quantity);
        _basket.Clear();
    }

    /// <summary>
    /// Fills the stock at the start of a month. Without carry-over every product starts full; with
    /// it, products that restock are filled again and the others keep what is left.
    /// </summary>
    public void RefreshStock(DeliveryCatalog catalog, bool carryOver)
    {
        foreach (var product in Products(catalog))
            if (!carryOver || product.restockDaily || !_stock.ContainsKey(product))
                _stock[product] = product.stock;
    }

    /// <summary>
    /// Picks this month's discounts per category: between the category's minimum and maximum count
    /// of discountable products, each 1 to maximumDiscountPercent off. range(min, max) returns an
    /// int from min up to but not including max.
    /// </summary>
    public void RollDiscounts(DeliveryCatalog catalog, Func<int, int, int> range)
    {
        _discounts.Clear();
        if (catalog == null || catalog.categories == null) return;
        foreach (var category in catalog.categories)
        {
            if (category == null || category.products == null || category.maximumDiscountPercent <= 0) continue;
            var candidates = new List<DeliveryProduct>();
            foreach (var product in category.products)
                if (product != null && product.canBeDiscounted && !candidates.Contains(product)) candidates.Add(product);
            int max = Mathf.Min(category.maximumDiscountedProducts, candidates.Count);
            int min = Mathf.Min(category.minimumDiscountedProducts, max);
            int count = range(min, max + 1);
            for (int i = 0; i < count && candidates.Count > 0; i++)
            {
                int pick = range(0, candidates.Count);
                _discounts[candidates[pick]] = range(1, Mathf.Min(100, category.maximumDiscountPercent) + 1);
                candidates.RemoveAt(pick);
            }
        }
    }

    private static IEnumerable<DeliveryProduct> Products(DeliveryCatalog catalog)
    {
        if (catalog == null || catalog.categories == null) yield break;
        foreach (var category in catalog.categories)
            if (category != null && category.products != null)
                foreach (var product in category.products)
                    if (product != null) yield return product;
    }

    [Serializable]
    public sealed class SavedEntry
    {
        public string product;
        public int value;
    }

    [Serializable]
    public sealed class SavedState
    {
        public List<SavedEntry> stock = new List<SavedEntry>();
        public List<SavedEntry> discounts = new List<SavedEntry>();
        public List<SavedEntry> basket = new List<SavedEntry>();
    }

    public SavedState CaptureSavedState()
    {
        var saved = new SavedState();
        foreach (var pair in _stock) saved.stock.Add(new SavedEntry { product = SaveAssets.Id(pair.Key), value = pair.Value });
        foreach (var pair in _discounts) saved.discounts.Add(new SavedEntry { product = SaveAssets.Id(pair.Key), value = pair.Value });
        foreach (var line in _basket) saved.basket.Add(new SavedEntry { product = SaveAssets.Id(line.Product), value = line.Quantity });
        return saved;
    }

    public void RestoreSavedState(SavedState saved)
    {
        if (saved == null) throw new InvalidOperationException("Invalid shop state.");
        _stock.Clear();
        _discounts.Clear();
        _basket.Clear();
        foreach (var entry in saved.stock) _stock[SaveAssets.Get<DeliveryProduct>(entry.product)] = Mathf.Max(0, entry.value);
        foreach (var entry in saved.discounts) _discounts[SaveAssets.Get<DeliveryProduct>(entry.product)] = Mathf.Clamp(entry.value, 0, 100);
        foreach (var entry in saved.basket)
            if (entry.value > 0) _basket.Add(new BasketLine { Product = SaveAssets.Get<DeliveryProduct>(entry.product), Quantity = entry.value });
    }
}
