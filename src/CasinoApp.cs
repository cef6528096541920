using UnityEngine;

/// <summary>
/// The casino icon on the phone: hidden until the gambler unlocks the casino, then opens it.
/// </summary>
[DisallowMultipleComponent]
public class CasinoApp : MonoBehaviour, IApp
{
    [SerializeField] private CasinoUI casino;
    [SerializeField] private SmartPhone_Main smartphone;

    public bool IsAvailable => MessengerManager.Instance != null && MessengerManager.Instance.CasinoUnlocked;

    public void RefreshAvailability()
    {
        gameObject.SetActive(IsAvailable);
    }

    public void StartApp()
    {
        // Opening an unavailable app plays an error sound and closes it straight away.
        if (!IsAvailable)
        {
            smartphone?.PlaySound("Error");
            smartphone?.CloseApp();
        }
        else if (casino != null)
        {
            casino.Open();
        }
        else
        {
            Debug.LogWarning("CasinoApp: assign the casino UI.", this);
            if (smartphone != null) smartphone.CloseApp();
        }
    }
}
