using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;

// Picks the on-screen button glyphs for the active device. The TMP asset is
// keyboard, so keyboard play passes straight through. With a gamepad, the
// matching glyph comes out of the controller sprite sheet.
public static class ControllerGlyphs
{
    private static TMP_SpriteAsset xbox;
    private static TMP_SpriteAsset playStation;
    private static readonly Dictionary<string, Sprite> images = new();
    private static readonly List<InputControl> controls = new();

    public static bool IsPlayStation =>
        InputManager.ActiveDevice is DualShockGamepad;

    // Sprite asset holding the active controller's button art, falling back
    // to the keyboard asset if the art cannot be loaded.
    public static TMP_SpriteAsset TextAsset(TMP_SpriteAsset keyboard)
    {
        // Keyboard play never loads the controller assets.
        if (!InputManager.IsGamepad) return keyboard;
        if (IsPlayStation)
            return playStation != null
                ? playStation
                : (playStation = Resources.Load<TMP_SpriteAsset>("ControllerGlyphs/GamepadPlayStation")) ?? keyboard;
        return xbox != null
            ? xbox
            : (xbox = Resources.Load<TMP_SpriteAsset>("ControllerGlyphs/GamepadXbox")) ?? keyboard;
    }

    // Image the active controller draws for the action's first binding, so an
    // image button can swap with the device. Null means keep the keyboard art.
    public static Sprite ImageFor(InputAction action)
    {
        if (!InputManager.IsGamepad) return null;
        InputManager.GetHintControls(action, controls);
        if (controls.Count == 0) return null;

        TMP_SpriteAsset asset = TextAsset(null);
        if (asset == null) return null;
        // Glyph names in the controller sprite assets are expected as "gamepad_" plus the control
        // name.
        string name = "gamepad_" + controls[0].name;
        int index = asset.GetSpriteIndexFromName(name);
        if (index < 0) return null;

        string key = asset.name + "/" + name;
        // Cached per asset and glyph so Sprite.Create runs once; a destroyed cached sprite is
        // rebuilt.
        if (images.TryGetValue(key, out Sprite image) && image != null) return image;

        UnityEngine.TextCore.GlyphRect glyph = asset.spriteCharacterTable[index].glyph.glyphRect;
        // Cuts the glyph's rectangle out of the shared sheet texture at 32 pixels per unit, pivot
        // centred.
        image = Sprite.Create(
            (Texture2D)asset.spriteSheet,
            new Rect(glyph.x, glyph.y, glyph.width, glyph.height),
            new Vector2(0.5f, 0.5f),
            32f);
        image.name = key;
        images[key] = image;
        return image;
    }
}
