/*
 * Fills one category tile from a DeliveryCategory with its title, description, icon sprite and
 * selection outline. The icon's authored color is captured once and reused, so a locked tile can
 * be greyed and later restored to its normal tint.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#nullable disable
public class DeliveryCategoryView : MonoBehaviour
{
  [SerializeField]
  private TMP_Text title;
  [SerializeField]
  private TMP_Text description;
  [SerializeField]
  private Image icon;
  [SerializeField]
  private GameObject selection;
  [SerializeField]
  private Color lockedIconColor = new(0.4f, 0.4f, 0.4f, 1f);
  private Color _iconColor;
  private bool _iconColorCached;

  private void Awake() => CacheIconColor();

  /// <summary>
  /// Caches only on the first call that has an icon, so a later call after Show has tinted it
  /// cannot capture the locked grey as the normal color.
  /// </summary>
  private void CacheIconColor()
  {
    if (_iconColorCached || this.icon == null)
      return;
    this._iconColor = this.icon.color;
    this._iconColorCached = true;
  }

  public void Show(DeliveryCategory category, bool selected, bool locked)
  {
    this.CacheIconColor();
    this.gameObject.SetActive(category != null);
    if (category == null)
      return;
    if (this.title != null)
      this.title.text = category.LocalizedTitle;
    if (this.description != null)
      this.description.text = category.LocalizedDescription;
    if (this.icon != null)
    {
      this.icon.sprite = category.icon;
      this.icon.color = locked ? this.lockedIconColor : this._iconColor;
    }
    if (this.selection == null)
      return;
    // A locked tile never shows the outline, even when it is the selected one.
    this.selection.SetActive(selected && !locked);
  }

  private void Reset()
  {
    this.title = this.transform.Find("Title")?.GetComponent<TMP_Text>();
    this.description = this.transform.Find("Descr")?.GetComponent<TMP_Text>();
    this.icon = this.transform.Find("Icon")?.GetComponent<Image>();
    this.selection = this.transform.Find("Outliner")?.gameObject;
  }
}
