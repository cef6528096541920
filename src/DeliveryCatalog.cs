/*
 * Delivery shop data in three asset types: a catalog of categories and basket size, categories
 * with products and discount limits, and products with price, stock and an optional replacement
 * role. Titles and descriptions use a localization key when one is set, and the plain text
 * otherwise.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Delivery Shop/Catalog")]
public class DeliveryCatalog : ScriptableObject
{
    public DeliveryCategory[] categories;
    [Min(1)] public int basketSlots = 4;
}

[CreateAssetMenu(menuName = "Delivery Shop/Category")]
public class DeliveryCategory : ScriptableObject
{
    public string title;
    [TextArea] public string description;
    [Tooltip("Optional UI table key. Leave empty to use Title.")]
    public string localizationKey;
    [Tooltip("Optional UI table key. Leave empty to use Description.")]
    public string descriptionLocalizationKey;
    /// <summary>
    /// A null or empty key falls back to title. Any non-empty key is passed to
    /// GameLocalization.Text unchanged.
    /// </summary>
    public string LocalizedTitle => string.IsNullOrEmpty(localizationKey)
        ? title : GameLocalization.Text(localizationKey);
    public string LocalizedDescription => string.IsNullOrEmpty(descriptionLocalizationKey)
        ? description : GameLocalization.Text(descriptionLocalizationKey);
    public Sprite icon;
    public DeliveryProduct[] products;
    /// <summary>
    /// Min and Range only constrain inspector edits; values set from code are not clamped here.
    /// </summary>
    [Range(0, 100)] public int maximumDiscountPercent = 30;
    [Min(0)] public int maximumDiscountedProducts = 2;
    [Min(0)] public int minimumDiscountedProducts = 0;
}

[CreateAssetMenu(menuName = "Delivery Shop/Product")]
public class DeliveryProduct : ScriptableObject
{
    public string title;
    [Tooltip("Optional UI table key. Leave empty to use Title.")]
    public string localizationKey;
    public string LocalizedTitle => string.IsNullOrEmpty(localizationKey)
        ? title : GameLocalization.Text(localizationKey);
    public Sprite icon;
    [Min(0)] public float price = 10f;
    public bool canBeDiscounted = true;
    public GameObject itemPrefab;
    public bool isFastFood;
    [Tooltip("Show this replacement only when the player no longer owns this tool, including deliveries and recoverable trash.")]
    public ReplacementItemKind replacementFor;
    [Header("Stock")] [Min(0)] public int stock = 5; public bool restockDaily = true;
}
