/*
 * Greys out the work app's icon once the PC_Resume action has been done today, and otherwise
 * slides the work search panel up into place when opened. Awake caches the panel's authored
 * position and the icon's own colour, which StartApp and RefreshAvailability rely on.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

public class WorkApp : MonoBehaviour, IApp
{
    [SerializeField] private GameObject workSearchPrefab;
    [Header("Availability")]
    [SerializeField] private Image appIcon;
    [SerializeField] private Color unavailableColor = new Color(0.45f, 0.45f, 0.45f, 1f);
    private Vector2 workSearchPosition;
    private Color _availableColor;
    public bool IsAvailable => SceneVariables.Instance != null && !SceneVariables.Instance.DidTodayAction("PC_Resume");
    private void Awake()
    {
        // The authored position is read once, so each opening slides to the same place.
        workSearchPosition = workSearchPrefab.GetComponent<RectTransform>().anchoredPosition;
        if (appIcon == null) appIcon = GetComponent<Image>();
        if (appIcon != null) _availableColor = appIcon.color;
    }
    private void Start() => RefreshAvailability();
    public void RefreshAvailability()
    {
        if (appIcon == null) return;
        Color color = IsAvailable ? _availableColor : unavailableColor;
        // Alpha always comes from the original colour, so only the tint changes.
        color.a = _availableColor.a;
        appIcon.color = color;
    }
    public void StartApp()
    {
        RefreshAvailability();
        if (!IsAvailable) return;
        var rt = workSearchPrefab.GetComponent<RectTransform>();
        // The panel starts 500 units below its position and slides up over 0.5 s.
        rt.anchoredPosition = workSearchPosition - new Vector2(0, 500);
        workSearchPrefab.SetActive(true);
        Tween.UIAnchoredPosition(rt, workSearchPosition,.5f,Ease.OutSine);
    }
}
