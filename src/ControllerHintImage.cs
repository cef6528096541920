/*
 * Replaces keyboard key art on UI images with controller glyphs for the matching input action.
 * Attach scans a hierarchy, inactive objects included, for images showing the Keyboard_Use or
 * Keyboard_Move sprite. It adds one component to each and stores that image's original sprite,
 * color, aspect setting and action. Refresh picks the sprite, and runs again on enable, on active
 * device changes and on binding changes.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public sealed class ControllerHintImage : MonoBehaviour
{
    private Image image;
    private Sprite keyboard;
    private Color originalColor;
    private bool originalAspect;
    private InputAction action;

    public static void Attach(GameObject root)
    {
        if (root == null) return;
        foreach (Image hint in root.GetComponentsInChildren<Image>(true))
        {
            // Images that already carry the component are skipped, so calling Attach again on the
            // same root adds no duplicates.
            if (hint.sprite == null || hint.GetComponent<ControllerHintImage>() != null) continue;

            string n = hint.sprite.name;
            if (n != "Keyboard_Use" && n != "Keyboard_Move") continue;

            ControllerHintImage swap = hint.gameObject.AddComponent<ControllerHintImage>();
            swap.image = hint;
            swap.keyboard = hint.sprite;
            swap.originalColor = hint.color;
            swap.originalAspect = hint.preserveAspect;
            swap.action = n == "Keyboard_Move" ? InputManager.Controls.MiniGames.Move : InputManager.Controls.MiniGames.Use1;
            swap.Refresh();
        }
    }

    private void OnEnable()
    {
        InputManager.ActiveDeviceChanged += Refresh;
        InputSystem.onActionChange += BindingChanged;
        Refresh();
    }

    private void OnDisable()
    {
        InputManager.ActiveDeviceChanged -= Refresh;
        InputSystem.onActionChange -= BindingChanged;
    }

    private void BindingChanged(object target, InputActionChange change)
    {
        // A rebind lands here, so the cached sprite follows it without polling.
        if (change == InputActionChange.BoundControlsChanged) Refresh();
    }

    private void Refresh()
    {
        // AddComponent on an active object runs OnEnable before Attach assigns these fields, so
        // this guard turns that first call into a no-op.
        if (image == null || action == null) return;

        Sprite fancy = PaperMiniGameHints.ForAction(action);
        Sprite glyph = fancy ?? ControllerGlyphs.ImageFor(action);
        image.sprite = glyph != null ? glyph : keyboard;
        image.preserveAspect = glyph != null || originalAspect;

        // Glyphs keep their own shading while the original key art stays tinted.
        image.color = glyph != null ? new Color(1f, 1f, 1f, originalColor.a) : originalColor;
    }
}
