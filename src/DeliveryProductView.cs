/*
 * Renders one product card with its title, formatted price, icon, selection outline, sale badge
 * and basket quantity badge. Price, discount and quantity are read from the DeliveryShopState
 * passed to Show, so the card holds no shop data itself and must be shown again whenever that
 * state changes. As in the category tile, the original icon color is cached once so the
 * out-of-stock grey can be undone on a later Show.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#nullable disable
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
    get => this.quantityBadge == null ? null : this.quantityBadge.transform;
  }

  /// <summary>
  /// Rounds to at most two decimals with invariant culture and drops trailing zeros: 12.50 becomes
  /// "12.5", 12.00 becomes "12", and 3.456 becomes "3.46".
  /// </summary>
  public static string FormatMoney(decimal value)
  {
    return value.ToString("0.##", CultureInfo.InvariantCulture);
  }

  private void Awake() => this.CacheIconColor();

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
    this.CacheIconColor();
    this.gameObject.SetActive(product != null);
    if (product == null)
      return;
    if (this.title != null)
      this.title.text = product.LocalizedTitle;
    if (this.cost != null)
      this.cost.text = DeliveryProductView.FormatMoney(state.GetPrice(product));
    if (this.icon != null)
    {
      this.icon.sprite = product.icon;
      this.icon.color = outOfStock ? this.outOfStockColor : this._iconColor;
    }
    if (this.selection != null)
      this.selection.SetActive(selected);
    // The badge is visible only for a positive discount, but the text is still written, so a
    // discount of 0 leaves "-0%" inside a hidden badge.
    int discount = state.GetDiscount(product);
    if (this.saleBadge != null)
      this.saleBadge.SetActive(discount > 0);
    if (this.saleText != null)
      this.saleText.text = $"-{discount}%";
    // The badge appears only for a positive quantity, while the count text is updated either way.
    int quantity = state.GetQuantity(product);
    if (this.quantityBadge != null)
      this.quantityBadge.SetActive(quantity > 0);
    if (this.quantityText == null)
      return;
    this.quantityText.text = quantity.ToString();
  }

  private void Reset()
  {
    this.title = this.transform.Find("Title")?.GetComponent<TMP_Text>();
    this.cost = this.transform.Find("Coin_Image/Cost")?.GetComponent<TMP_Text>();
    this.icon = this.transform.Find("Icon")?.GetComponent<Image>();
    this.selection = this.transform.Find("Chousen_Outline")?.gameObject;
    this.saleBadge = this.transform.Find("Sale")?.gameObject;
    // Texts are searched under their badges including inactive children, so they are found even
    // when a badge starts hidden.
    this.saleText = this.saleBadge == null ? null : this.saleBadge.GetComponentInChildren<TMP_Text>(true);
    this.quantityBadge = this.transform.Find("BasketCount")?.gameObject;
    this.quantityText = this.quantityBadge == null ? null : this.quantityBadge.GetComponentInChildren<TMP_Text>(true);
  }
}
