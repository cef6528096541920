using UnityEngine;

/// <summary>
/// The alarm icon on the phone: opens the alarm page.
/// </summary>
[DisallowMultipleComponent]
public class AlarmApp : MonoBehaviour, IApp
{
    [SerializeField] private AlarmUI alarm;
    [SerializeField] private SmartPhone_Main smartphone;

    public void StartApp()
    {
        if (alarm != null)
        {
            alarm.Open();
            return;
        }
        Debug.LogWarning("AlarmApp: assign the alarm UI.", this);
        if (smartphone != null) smartphone.CloseApp();
    }
}
