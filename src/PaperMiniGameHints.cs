/*
 * Picks a hint sprite for an input action from the controls bound to it and the active device
 * type, and returns null for any binding outside four known layouts. Loaded sprites are cached in
 * a static dictionary by layout key.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Подсказка управления мини-игр: доступные клавиши, а не маркированный список действий.
/// </summary>
public static class PaperMiniGameHints
{
    private static readonly Dictionary<string, Sprite> sprites = new();
    /// <summary>
    /// Shared buffer that GetHintControls refills on every call.
    /// </summary>
    private static readonly List<InputControl> controls = new();

    public static Sprite ForAction(InputAction action)
    {
        InputManager.GetHintControls(action, controls);
        if (controls.Count == 0) return null;
        // Vector2 actions are treated as movement and all others as a use button.
        bool axis = action.expectedControlType == "Vector2";
        string key;
        if (InputManager.IsGamepad)
        {
            string name = controls[0].name;
            if (axis && (name == "leftStick" || name == "dpad")) key = "GamepadMove";
            else if (!axis && name == "buttonSouth") key = "GamepadUse";
            else return null;
        }
        else if (axis && controls.Exists(c => c.name == "a") && controls.Exists(c => c.name == "d"))
            key = "KeyboardMove";
        else if (!axis && (controls[0].name == "e")) key = "KeyboardUse";
        else return null;

        // An entry that is missing, or that holds a destroyed or never-found sprite, is loaded
        // again from Resources.
        if (!sprites.TryGetValue(key, out Sprite sprite) || !sprite)
            sprites[key] = sprite = Resources.Load<Sprite>("PaperMiniGameHints/" + key);
        return sprite;
    }
}
