/*
 * Runs a modal confirm or cancel dialog on a CanvasGroup. Show stores the callbacks, fills the
 * texts, links the buttons to each other and fades the panel in. Input is refused until the fade
 * ends and focus lands on Cancel. Confirm and Cancel play the selected-button press and then
 * Finish, which clears all state through HideImmediately. It then invokes the closed callback and,
 * when confirmed, the confirm callback. A static helper chains the button columns of other menus.
 */
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static GameLocalization;

[DisallowMultipleComponent]
public sealed class SaveMenuDialog : MonoBehaviour
{
    [SerializeField] private CanvasGroup panel;
    [SerializeField] private TMP_Text title, message, confirmLabel, cancelLabel;
    [SerializeField] private Button confirmButton, cancelButton;
    public bool IsOpen { get; private set; }
    private System.Action _confirm, _closed;
    private Tween _fade;
    private Tween _press;
    /// <summary>
    /// Blocks Confirm and Cancel while the panel fades in and while a press plays, so one click
    /// cannot close the dialog twice.
    /// </summary>
    private bool _busy;

    private void Awake()
    {
        confirmButton.onClick.AddListener(Confirm);
        cancelButton.onClick.AddListener(Cancel);
    }

    public void Show(string heading, string text, string actionLabel, 
        System.Action confirm, System.Action closed)
    {
        // Stopped first so that a fade completion or a delayed Finish from an earlier dialog
        // cannot act on this one.
        if (_fade.isAlive) _fade.Stop();
        if (_press.isAlive) _press.Stop();
        _confirm = confirm; _closed = closed;
        IsOpen = true; _busy = true;
        panel.gameObject.SetActive(true);
        panel.transform.SetAsLastSibling();
        title.text = heading;
        message.text = text;
        // A null confirm turns this into a notice with only the Back button.
        confirmButton.gameObject.SetActive(confirm != null);
        confirmLabel.text = actionLabel;
        cancelLabel.text = Text(confirm != null ? "menu.cancel" : "menu.back");
        // When confirm is hidden, Cancel navigates to itself in every direction, so focus cannot
        // leave the dialog.
        var secondary = confirm != null ? (Selectable)confirmButton : cancelButton;
        cancelButton.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit, selectOnUp = secondary, selectOnDown = secondary,
            selectOnLeft = secondary, selectOnRight = secondary,
        };
        confirmButton.navigation = new Navigation
        {
            mode = Navigation.Mode.Explicit, selectOnUp = cancelButton, selectOnDown = cancelButton,
            selectOnLeft = cancelButton, selectOnRight = cancelButton,
        };
        panel.alpha = 0f; panel.interactable = false; panel.blocksRaycasts = true;
        // Selection is cleared during the fade, so no button can be submitted before the panel
        // becomes interactable.
        Select(null);
        // Unscaled time lets the fade run while timeScale is 0.
        _fade = Tween.Alpha(panel, 1f, .16f, Ease.OutSine, useUnscaledTime: true)
            .OnComplete(() => { _busy = false; panel.interactable = true; Select(cancelButton.gameObject); });
    }

    public void Confirm() => CloseWithFeedback(true);
    public void Cancel() => CloseWithFeedback(false);

    private void CloseWithFeedback(bool accepted)
    {
        if (!IsOpen || _busy) return;
        _busy = true;
        // The returned press length picks the path: zero or less finishes at once, and anything
        // longer delays Finish on unscaled time.
        float duration = MenuButtonDecoration.PlaySelectedPress();
        panel.interactable = false;
        if (duration > 0f) _press = Tween.Delay(this, duration, () => Finish(accepted), useUnscaledTime: true);
        else Finish(accepted);
    }

    private void Finish(bool accepted)
    {
        // The callbacks are copied before HideImmediately nulls them. Both run only after the
        // dialog is already closed.
        System.Action action = accepted ? _confirm : null;
        System.Action closed = _closed;
        HideImmediately();
        closed?.Invoke();
        action?.Invoke();
    }

    public void HideImmediately()
    {
        if (_fade.isAlive) _fade.Stop();
        if (_press.isAlive) _press.Stop();
        IsOpen = _busy = false;
        _confirm = _closed = null;
        if (panel == null) return;
        panel.alpha = 0f; panel.interactable = panel.blocksRaycasts = false;
        panel.gameObject.SetActive(false);
    }
    private static void Select(GameObject target)
    {
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
    }

    /// <summary>
    /// Links the active, interactable buttons under the parent in one vertical chain
    /// that stops at the first and last row, and dims buttons that are not interactable.
    /// </summary>
    public static void RefreshVerticalNavigation(Transform parent)
    {
        if (parent == null) return;

        var buttons = new List<Button>();
        // Inactive children are searched too, but only buttons whose own object is active are
        // kept. activeSelf ignores the parents' state.
        foreach (var candidate in parent.GetComponentsInChildren<Button>(true))
            if (candidate.gameObject.activeSelf)
            {
                if (candidate.TryGetComponent(out CanvasGroup group))
                    group.alpha = candidate.interactable ? 1f : .35f;
                if (candidate.interactable) buttons.Add(candidate);
            }

        // The ends clamp to themselves: the first button's Up and the last button's Down point
        // back to the same button, so navigation stops there. Left and right stay null.
        for (int i = 0; i < buttons.Count; i++)
            buttons[i].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = buttons[Mathf.Max(0, i - 1)],
                selectOnDown = buttons[Mathf.Min(buttons.Count - 1, i + 1)],
            };
    }

    private void OnDestroy()
    {
        // Stops pending tweens so that a delayed Finish or fade completion does not run against
        // the destroyed dialog.
        if (_fade.isAlive) _fade.Stop();
        if (_press.isAlive) _press.Stop();
    }
}
