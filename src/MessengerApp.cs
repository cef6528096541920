/*
 * Opens the messenger panel by activating it 500 units below its authored position and sliding it
 * back up over 0.5 s.
 */
using UnityEngine;
using PrimeTween;

public class MessengerApp : MonoBehaviour, IApp
{
    [SerializeField] private GameObject messengerPrefab;

    private Vector2 _messangerPosition;

    private void Awake()
    {
        // Captured once so repeated opens always settle at the same spot.
        _messangerPosition = messengerPrefab.GetComponent<RectTransform>().anchoredPosition;
    }

    public void StartApp()
    {
        OpenApp();
    }

    private void OpenApp()
    {
        var rectTransform = messengerPrefab.GetComponent<RectTransform>();
        rectTransform.anchoredPosition = _messangerPosition - new Vector2(0, 500);
        messengerPrefab.SetActive(true);
        Sequence.Create()
            .Group(Tween.UIAnchoredPosition(rectTransform, _messangerPosition, 0.5f, Ease.OutSine));
    }
}
