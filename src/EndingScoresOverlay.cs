/*
 * Keeps the panel hidden: Awake hides it and disables the component, and every later disable hides
 * it again.
 */
using UnityEngine;
using TMPro;

[DisallowMultipleComponent]
public sealed class EndingScoresOverlay : MonoBehaviour
{
    [SerializeField] private EndingsManager endings;
    [SerializeField] private RectTransform panel;
    [SerializeField] private TMP_Text label;
    
    private void Awake()
    {
        Hide();
        // Setting enabled to false here also runs OnDisable, which hides the panel a second time.
        enabled = false;
    }

    private void Hide()
    {
        if (panel != null) panel.gameObject.SetActive(false);
    }

    private void OnDisable()
    {
        Hide();
    }
}
