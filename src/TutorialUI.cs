/*
 * Shows the current tutorial hints as one multi-line label with input glyphs and fades it in.
 * SetHints stores the list and rebuilds the text; RefreshText also runs on enable and whenever the
 * active device or the language changes. For each hint it picks gamepad or keyboard text, turns
 * fixed phrases into {Map/Action} tokens, and lets FormatBinding replace each token with sprite
 * tags or control names. Update hides the panel while paused or empty and otherwise raises its
 * alpha in unscaled time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class TutorialUI : MonoBehaviour
{
	[SerializeField] private CanvasGroup group;
	[SerializeField] private TMP_Text label;
	[SerializeField] private TMP_SpriteAsset inputSprites;
	[SerializeField, Min(0.01f)] private float fadeInDuration = 0.2f;
	private IReadOnlyList<TutorialHint> _hints;
	private readonly StringBuilder _textBuilder = new StringBuilder();
	private readonly List<InputControl> _hintControls = new List<InputControl>();

	private void Awake()
	{
		group.alpha = 0f; group.interactable = false; group.blocksRaycasts = false;
		label.alignment = TextAlignmentOptions.TopLeft;
		label.richText = true;
		label.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);
		label.text = string.Empty;
	}

	private void OnEnable()
	{
		InputManager.ActiveDeviceChanged += RefreshText;
		GameLocalization.Changed += RefreshText;
		RefreshText();
	}

	private void OnDisable()
	{
		InputManager.ActiveDeviceChanged -= RefreshText;
		GameLocalization.Changed -= RefreshText;
		group.alpha = 0f;
	}

	public void SetHints(IReadOnlyList<TutorialHint> hints) { _hints = hints; RefreshText(); if (string.IsNullOrEmpty(label.text)) group.alpha = 0f; }

	private void RefreshText()
	{
		label.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);
		_textBuilder.Clear();
		if (_hints != null)
		{
			foreach (var hint in _hints)
			{
				if (hint == null) continue;
				var text = InputManager.IsGamepad ? hint.gamepadText : hint.keyboardText;
				// Gamepad hints without their own text fall back to the keyboard text.
				if (string.IsNullOrWhiteSpace(text)) text = hint.keyboardText;
				if (string.IsNullOrWhiteSpace(text)) continue;
				// Hard-coded control phrases become action tokens, so they show the current
				// bindings instead of fixed keys.
				if (hint.completedBy == TutorialSignal.Moved)
					text = text.Replace("WASD to move", "{Player/Move} to move")
					           .Replace("Left stick to move", "{Player/Move} to move");
				else if (hint.completedBy == TutorialSignal.PhoneNavigated || hint.completedBy == TutorialSignal.ComputerNavigated)
					text = text.Replace("WASD to navigate", "{SmartPhone/Move} to navigate")
					           .Replace("Left stick to navigate", "{SmartPhone/Move} to navigate");
				// A localization key replaces the whole text; tokens inside the localized string
				// are still resolved below.
				if (!string.IsNullOrEmpty(hint.localizationKey)) text = GameLocalization.Text(hint.localizationKey);
				if (_textBuilder.Length > 0) _textBuilder.Append('\n');
				// Matches brace pairs without nested braces; a token naming no known action is
				// left in the text as written.
				_textBuilder.Append(Regex.Replace(text, @"\{([^{}]+)\}", match =>
				{
					var action = InputManager.Controls.asset.FindAction(match.Groups[1].Value);
					return action != null ? FormatBinding(action) : match.Value;
				}));
			}
		}
		label.text = _textBuilder.ToString();
	}

	private string FormatBinding(InputAction action)
	{
		InputManager.GetHintControls(action, _hintControls);
		if (_hintControls.Count == 0) return InputManager.GetButtonLabel(action);
		var keyboard = _hintControls[0].device is Keyboard;
		var vector = action.expectedControlType == "Vector2";
			// The combined form applies only to a keyboard Vector2 action bound to exactly the
			// four keys w, a, s and d.
			if (keyboard && vector && _hintControls.Count == 4 && _hintControls.Exists(c => c.name == "w")
				&& _hintControls.Exists(c => c.name == "a") && _hintControls.Exists(c => c.name == "s")
				&& _hintControls.Exists(c => c.name == "d"))
			{
				// Use a combined WASD icon when the project sprite asset
				// provides one. Otherwise fall back to the four key icons.
				var spriteAsset = label.spriteAsset;
				if (spriteAsset != null && spriteAsset.GetSpriteIndexFromName("keyboard_wasd") >= 0)
					return SpriteOrText("keyboard_wasd", "WASD");
				return string.Join(" ",
					SpriteOrText("keyboard_w", "W"),
					SpriteOrText("keyboard_a", "A"),
					SpriteOrText("keyboard_s", "S"),
					SpriteOrText("keyboard_d", "D"));
			}
		var parts = new List<string>();
		foreach (var control in _hintControls)
		{
			// The short display name is preferred, with the full name as fallback when no sprite
			// exists.
			var fallback = string.IsNullOrEmpty(control.shortDisplayName) ? control.displayName : control.shortDisplayName;
			var prefix = keyboard ? "keyboard_" : "gamepad_";
			parts.Add(SpriteOrText(prefix + control.name, fallback));
			// Only keyboard vector bindings list every control, joined by " / "; all other cases
			// show just the first control.
			if (!keyboard || !vector) break;
		}
		return string.Join(" / ", parts);
	}

	private string SpriteOrText(string spriteName, string fallback)
	{
		var asset = label.spriteAsset;
		var index = asset != null ? asset.GetSpriteIndexFromName(spriteName) : -1;
		// Returns a TextMeshPro sprite tag when the label's sprite asset has the named sprite,
		// otherwise the plain text.
		return index >= 0 ? $"<sprite index={index}>" : fallback;
	}

	private void Update()
	{
		// Time scale alone does not cover every pause, so the pause controller's flag is checked
		// as well.
		var paused = Time.timeScale <= 0f || PauseController.Instance != null && PauseController.Instance.IsPaused;
		if (string.IsNullOrEmpty(label.text) || paused) { group.alpha = 0f; return; }
		// Uses unscaled time so the fade runs regardless of time scale; with 0.2 seconds, alpha
		// goes from 0 to 1 in 0.2 real seconds.
		group.alpha = Mathf.MoveTowards(group.alpha, 1f, Time.unscaledDeltaTime / fadeInDuration);
	}
}
