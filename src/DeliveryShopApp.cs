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
      // With the friend unlock required, the app counts as unavailable while no MessengerManager
      // exists.
      return !this.requiresFriendUnlock || (Object) MessengerManager.Instance != (Object) null && MessengerManager.Instance.DarkShopUnlocked;
    }
  }

  public void RefreshAvailability()
  {
    if (!this.requiresFriendUnlock)
      return;
    // Apps without the unlock requirement are never hidden here.
    this.gameObject.SetActive(this.IsAvailable);
  }

  public void StartApp()
  {
    // Opening an unavailable app plays an error sound and closes it straight away.
    if (!this.IsAvailable)
    {
      this.smartphone?.PlaySound("Error");
      this.smartphone?.CloseApp();
    }
    else if ((Object) this.shop != (Object) null)
    {
      this.shop.Open();
    }
    else
    {
      Debug.LogWarning((object) "DeliveryShopApp: assign the shop UI.", (Object) this);
      if (!((Object) this.smartphone != (Object) null))
        return;
      this.smartphone.CloseApp();
    }
  }
}
