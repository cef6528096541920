using TMPro;
using UnityEngine;
using UnityEngine.UI;

#nullable disable
/// <summary>
/// Renders one shop category tile; a null category hides the tile, and a locked one gets a dimmed
/// icon and no selection outline.
/// </summary>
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
  /// Records the icon's authored colour once, so unlocking can restore it after the locked tint has
  /// overwritten it.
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
    // Show can run before Awake on an inactive object, so the colour is cached here too.
    this.CacheIconColor();
    this.gameObject.SetActive((Object) category != (Object) null);
    if ((Object) category == (Object) null)
      return;
    if ((Object) this.title != (Object) null)
      this.title.text = category.LocalizedTitle;
    if ((Object) this.description != (Object) null)
      this.description.text = category.LocalizedDescription;
    if ((Object) this.icon != (Object) null)
    {
      this.icon.sprite = category.icon;
      this.icon.color = locked ? this.lockedIconColor : this._iconColor;
    }
    if (!((Object) this.selection != (Object) null))
      return;
    // A locked category never shows the selection outline, even while it is the selected one.
    this.selection.SetActive(selected && !locked);
  }

  private void Reset()
  {
    // Editor Reset fills the references from child objects with these exact names; renaming the
    // children breaks it.
    Transform child1 = this.transform.Find("Title");
    this.title = child1?.GetComponent<TMP_Text>();
    Transform child2 = this.transform.Find("Descr");
    this.description = child2?.GetComponent<TMP_Text>();
    Transform child3 = this.transform.Find("Icon");
    this.icon = child3?.GetComponent<Image>();
    Transform child4 = this.transform.Find("Outliner");
    this.selection = child4?.gameObject;
  }
}
