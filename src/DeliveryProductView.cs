using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

#nullable disable
/// <summary>
/// Renders one product tile with price, sale badge and basket count taken from the shop state.
/// </summary>
public class DeliveryProductView : MonoBehaviour
{
  [SerializeField]
  private TMP_Text title;
  [SerializeField]
  private TMP_Text cost;
  [SerializeField]
  private Image icon;
  [SerializeField]
  private GameObject selection;
  [SerializeField]
  private Color outOfStockColor = new(0.35f, 0.35f, 0.35f, 1f);
  [SerializeField]
  private GameObject saleBadge;
  [SerializeField]
  private TMP_Text saleText;
  [SerializeField]
  private GameObject quantityBadge;
  [SerializeField]
  private TMP_Text quantityText;
  private Color _iconColor;
  private bool _iconColorCached;

  public Transform QuantityTarget
  {
    get => !((Object) this.quantityBadge != (Object) null) ? (Transform) null : this.quantityBadge.transform;
  }

  /// <summary>
  /// Invariant culture with up to two decimals and no trailing zeros: 12.50 shows as "12.5", 3.00
  /// as "3", and a comma never appears in the price.
  /// </summary>
  public static string FormatMoney(decimal value)
  {
    return value.ToString("0.##", (IFormatProvider) CultureInfo.InvariantCulture);
  }

  private void Awake() => this.CacheIconColor();

  /// <summary>
  /// Caches the authored icon colour once so the out-of-stock tint can be undone later.
  /// </summary>
  private void CacheIconColor()
  {
    if (this._iconColorCached || this.icon == null)
      return;
    this._iconColor = this.icon.color;
    this._iconColorCached = true;
  }

  public void Show(
    DeliveryProduct product,
    DeliveryShopState state,
    bool selected,
    bool outOfStock = false)
  {
    // Show may run before Awake on an inactive tile, so the colour is cached before tinting.
    this.CacheIconColor();
    this.gameObject.SetActive((Object) product != (Object) null);
    if ((Object) product == (Object) null)
      return;
    if ((Object) this.title != (Object) null)
      this.title.text = product.LocalizedTitle;
    if ((Object) this.cost != (Object) null)
      this.cost.text = DeliveryProductView.FormatMoney(state.GetPrice(product));
    if ((Object) this.icon != (Object) null)
    {
      this.icon.sprite = product.icon;
      // The out-of-stock tint replaces the colour outright; the cached colour brings it back when
      // stock returns.
      this.icon.color = outOfStock ? this.outOfStockColor : this._iconColor;
    }
    if ((Object) this.selection != (Object) null)
      this.selection.SetActive(selected);
    int discount = state.GetDiscount(product);
    if ((Object) this.saleBadge != (Object) null)
      this.saleBadge.SetActive(discount > 0);
    // The text is always set, but the badge holding it is only visible when the discount is above
    // zero.
    if ((Object) this.saleText != (Object) null)
      this.saleText.text = $"-{discount}%";
    int quantity = state.GetQuantity(product);
    if ((Object) this.quantityBadge != (Object) null)
      this.quantityBadge.SetActive(quantity > 0);
    if (!((Object) this.quantityText != (Object) null))
      return;
    // The count text is updated even at zero, while its badge stays hidden.
    this.quantityText.text = quantity.ToString();
  }

  private void Reset()
  {
    Transform child1 = this.transform.Find("Title");
    this.title = child1?.GetComponent<TMP_Text>();
    Transform child2 = this.transform.Find("Coin_Image/Cost");
    this.cost = child2?.GetComponent<TMP_Text>();
    Transform child3 = this.transform.Find("Icon");
    this.icon = child3?.GetComponent<Image>();
    Transform child4 = this.transform.Find("Chousen_Outline");
    this.selection = child4?.gameObject;
    Transform child5 = this.transform.Find("Sale");
    this.saleBadge = child5?.gameObject;
    // Both badge texts are searched with inactive children included, because the badges are often
    // hidden when Reset runs.
    this.saleText = !((Object) this.saleBadge != (Object) null) ? (TMP_Text) null : this.saleBadge.GetComponentInChildren<TMP_Text>(true);
    Transform child6 = this.transform.Find("BasketCount");
    this.quantityBadge = child6?.gameObject;
    this.quantityText = !((Object) this.quantityBadge != (Object) null) ? (TMP_Text) null : this.quantityBadge.GetComponentInChildren<TMP_Text>(true);
  }
}
