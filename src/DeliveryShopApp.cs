/*
 * Smartphone app entry that opens the delivery shop UI, optionally gated behind MessengerManager's
 * DarkShopUnlocked flag. When gated, RefreshAvailability shows or hides the app's object, and
 * StartApp rejects a locked launch with an error sound and closes the app.
 */
using UnityEngine;

#nullable disable
[DisallowMultipleComponent]
public class DeliveryShopApp : MonoBehaviour, IApp
{
  [SerializeField]
  private DeliveryShopUI shop;
  [SerializeField]
  private SmartPhone_Main smartphone;
  [SerializeField]
  private bool requiresFriendUnlock;

  public bool IsAvailable
  {
    get
    {
      return !this.requiresFriendUnlock || MessengerManager.Instance != null && MessengerManager.Instance.DarkShopUnlocked;
    }
  }

  public void RefreshAvailability()
  {
    if (!this.requiresFriendUnlock)
      return;
    this.gameObject.SetActive(this.IsAvailable);
  }

  public void StartApp()
  {
    if (!this.IsAvailable)
    {
      this.smartphone?.PlaySound("Error");
      this.smartphone?.CloseApp();
    }
    else if (this.shop != null)
    {
      this.shop.Open();
    }
    else
    {
      Debug.LogWarning("DeliveryShopApp: assign the shop UI.", this);
      // Without a phone reference only the warning is logged.
      if (this.smartphone == null)
        return;
      this.smartphone.CloseApp();
    }
  }
}
