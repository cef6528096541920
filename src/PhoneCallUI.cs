/*
 * Turns the SmartPhone Move, Use and Exit actions into one answer-or-decline decision for the call
 * that the manager reports as ringing, then plays a press animation on the chosen button. Enabling
 * restores the rest pose, records the opening frame, clears the decision flag and attaches the
 * input handlers. Disabling detaches them and restores the pose again. All three handlers funnel
 * into Submit, which marks the decision as taken before it calls the manager. Dismiss waits out
 * the press, slides the prompt down and deactivates it. The button tips are rebuilt from the
 * current bindings whenever the active device or the bound controls change.
 */
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Phone-call prompt with an answer and a decline button. Use answers, Exit declines,
/// and a horizontal Move picks one of the two by its direction.
/// </summary>
public sealed class PhoneCallUI : MonoBehaviour
{
    [Header("Decision feedback")]
    [SerializeField, Min(0.01f)] private float pressDuration = 0.18f;
    [SerializeField, Min(0.01f)] private float closeDuration = 0.22f;
    /// <summary>
    /// Distance in anchored units that the prompt moves down from its home position while it is
    /// dismissed.
    /// </summary>
    [SerializeField, Min(0f)] private float slideDistance = 500f;

    [SerializeField] private PhoneCallManager manager;           // owns the call
    [SerializeField] private SmartPhone_Main smartphone;         // plays the feedback sounds
    [SerializeField] private Transform answer, deny;
    [SerializeField] private TMP_Text answerTip, denyTip;
    [SerializeField] private TMP_SpriteAsset inputSprites;
    private readonly DiscreteMoveGate _moveGate = new DiscreteMoveGate(0.1f);              // device-independent Move ←/→

    private int _openedFrame;       // frame this prompt was raised
    private bool _submitted;        // one decision per call
    private readonly List<InputControl> _hintControls = new();  // reusable: no per-decision alloc
    private RectTransform _rect;
    /// <summary>
    /// Anchored position captured once in Awake. RestoreVisuals snaps back to it, and Dismiss
    /// slides relative to it.
    /// </summary>
    private Vector2 _homePosition;
    /// <summary>
    /// Rest pose of both buttons, captured once. Press tweens scale relative to it, and
    /// RestoreVisuals uses it to undo an interrupted press.
    /// </summary>
    private Vector3 _answerScale, _denyScale;
    private Quaternion _answerRotation, _denyRotation;
    private Sequence _press;
    private Sequence _dismissal;

    /// <summary>
    /// True only from a decision (or a Dismiss call) until the component is disabled, so while
    /// decision feedback is playing.
    /// </summary>
    public bool IsPresentingDecision => isActiveAndEnabled && _submitted;
    private float PressDuration => Mathf.Clamp(pressDuration, 0.01f, 0.3f);

    private void Awake()
    {
        // The explicit cast throws if the object has a plain Transform, so this component must sit
        // on a UI element.
        _rect = (RectTransform)transform;
        _homePosition = _rect.anchoredPosition;
        if (answer != null)
        {
            _answerScale = answer.localScale;
            _answerRotation = answer.localRotation;
        }
        if (deny != null)
        {
            _denyScale = deny.localScale;
            _denyRotation = deny.localRotation;
        }
    }

    private void OnEnable()
    {
        // Restoring first matters because an object that was disabled mid-press or mid-slide would
        // otherwise reopen shrunken, tilted or off-screen.
        RestoreVisuals();
        _openedFrame = Time.frameCount;
        _submitted = false;
        _moveGate.Reset(InputManager.Controls.SmartPhone.Move);
        InputManager.Controls.SmartPhone.Move.performed += OnMove;
        // Canceled is routed to OnMove as well, so the gate also sees the return to rest. A zero x
        // never submits.
        InputManager.Controls.SmartPhone.Move.canceled += OnMove;
        InputManager.Controls.SmartPhone.Use.performed += OnUse;
        InputManager.Controls.SmartPhone.Exit.performed += OnBack;
        InputManager.ActiveDeviceChanged += RefreshTips;
        InputSystem.onActionChange += OnActionChange;
        // Filled at once so the tips match the current device before any change event fires.
        RefreshTips();
    }

    private void OnDisable()
    {
        InputManager.Controls.SmartPhone.Move.performed -= OnMove;
        InputManager.Controls.SmartPhone.Move.canceled -= OnMove;
        InputManager.Controls.SmartPhone.Use.performed -= OnUse;
        InputManager.Controls.SmartPhone.Exit.performed -= OnBack;
        InputManager.ActiveDeviceChanged -= RefreshTips;
        InputSystem.onActionChange -= OnActionChange;
        RestoreVisuals();
        // If the prompt is disabled after a decision while its object is still active (for
        // example, because a parent went inactive), it deactivates itself, so re-enabling the
        // parent does not show it again.
        if (_submitted && gameObject.activeSelf) gameObject.SetActive(false);
        _submitted = false;
    }

    // Ignores the input pressed the very frame the prompt was raised (often the pause/E
    // key that ended the paused state, which would otherwise fire a decision instantly).
    private bool AcceptInput => manager != null && manager.IsRinging && !_submitted
        && Time.timeScale > 0f && Time.frameCount != _openedFrame && !InputManager.IsUseBlocked
        && (smartphone == null || !smartphone.IsPuttingAway);

    private void OnMove(InputAction.CallbackContext ctx)
    {
        // A continuous stick/D-pad reports on every change: answer/decline only on the deflection.
        if (!_moveGate.TryRead(ctx, out var v) || !AcceptInput || v.x == 0f) return;
        // Left answers and right declines. For example, v = (-0.7, 0.1) calls Submit(true) and v =
        // (0.4, 0) calls Submit(false).
        Submit(v.x < 0f);
    }

    private void OnUse(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !AcceptInput) return;
        Submit(true);
    }

    private void OnBack(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || !AcceptInput) return;
        Submit(false);
    }

    private void Submit(bool accept)
    {
        // Rechecked here because Submit is the single entry point for every decision. It needs a
        // ringing call, no earlier decision, a running timescale, a frame after the opening one,
        // no Use block and no put-away in progress.
        if (!AcceptInput) return;
        // Set before calling the manager, so AcceptInput already refuses further input while the
        // decision is being handled.
        _submitted = true;
        if (accept)
        {
            // If Answer returns false, the flag is rolled back and no feedback or sound plays, so
            // the player can try again.
            if (!manager.Answer(PressDuration))
            {
                _submitted = false;
                return;
            }
        }
        else
            manager.Decline(true);
        PlayPress(accept);
        smartphone?.PlaySound(accept ? "Confirm" : "Back");
        // Blocks Use for 0.2 s so the same press is not read as Use by anything that checks
        // IsUseBlocked, including this prompt.
        InputManager.BlockUseFor(0.2f);
    }

    private void PlayPress(bool accept)
    {
        var button = accept ? answer : deny;
        if (button == null) return;
        var restScale = accept ? _answerScale : _denyScale;
        var answerRotation = accept ? _answerRotation : _denyRotation;
        // Three chained scale steps take 30%, 40% and 30% of the press time: a dip to 87%, an
        // overshoot to 106%, then a settle at rest. With the default 0.18 s, these steps last
        // 0.054, 0.072 and 0.054 s.
        _press = Sequence.Create()
            .Chain(Tween.Scale(button, restScale * 0.87f, PressDuration * 0.3f, Ease.OutSine))
            .Chain(Tween.Scale(button, restScale * 1.06f, PressDuration * 0.4f, Ease.OutSine))
            .Chain(Tween.Scale(button, restScale, PressDuration * 0.3f, Ease.InOutSine));
        if (accept)
        {
            // Answer only. The button tilts to -12° over the first half and back to rest over the
            // second half. Both steps are inserted at fixed times, so they run alongside the scale
            // chain instead of after it.
            _press.Insert(0f, Tween.LocalRotation(button,
                    answerRotation * Quaternion.Euler(0f, 0f, -12f), PressDuration * 0.5f, Ease.OutSine))
                .Insert(PressDuration * 0.5f, Tween.LocalRotation(button,
                    answerRotation * Quaternion.Euler(0f, 0f, -12f),
                    answerRotation, PressDuration * 0.5f, Ease.InOutSine));
        }
    }

    /// <summary>Slides the prompt away after the press feedback, then hides it.</summary>
    public void Dismiss()
    {
        // No tween can run while the component is inactive or disabled, so the object is simply
        // hidden.
        if (!isActiveAndEnabled)
        {
            gameObject.SetActive(false);
            return;
        }

        // Refuses input during the slide, even when Dismiss is reached without a button press.
        _submitted = true;
        if (_dismissal.isAlive) _dismissal.Stop();
        // Waits the press duration so the button animation can finish, then slides down by
        // slideDistance over at least 0.01 s. Completion deactivates the object, which runs
        // OnDisable.
        _dismissal = Sequence.Create()
            .ChainDelay(PressDuration)
            .Chain(Tween.UIAnchoredPosition(_rect,
                _homePosition - Vector2.up * slideDistance,
                Mathf.Max(0.01f, closeDuration), Ease.InSine))
            .OnComplete(this, target => target.gameObject.SetActive(false));
    }

    private void RestoreVisuals()
    {
        // A stopped tween leaves its target mid-way, so each transform is written back afterwards
        // to the pose captured in Awake.
        if (_press.isAlive) _press.Stop();
        if (_dismissal.isAlive) _dismissal.Stop();
        if (_rect != null) _rect.anchoredPosition = _homePosition;
        if (answer != null)
        {
            answer.localScale = _answerScale;
            answer.localRotation = _answerRotation;
        }
        if (deny != null)
        {
            deny.localScale = _denyScale;
            deny.localRotation = _denyRotation;
        }
    }

    private void OnActionChange(object sender, InputActionChange change)
    {
        // Rebinding changes which controls an action reports, so the glyphs must be rebuilt.
        if (change == InputActionChange.BoundControlsChanged) RefreshTips();
    }

    private void RefreshTips()
    {
        if (answerTip != null) answerTip.text = ButtonGlyph(answerTip, InputManager.Controls.SmartPhone.Use);
        if (denyTip != null) denyTip.text = ButtonGlyph(denyTip, InputManager.Controls.SmartPhone.Exit);
    }

    private string ButtonGlyph(TMP_Text label, InputAction action)
    {
        label.richText = true;
        label.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);
        InputManager.GetHintControls(action, _hintControls);
        // Only the first hint control is used. Its device picks a keyboard_ or gamepad_ prefix and
        // its control name completes the sprite name, so a keyboard control named e looks up
        // keyboard_e. If there is no control, no sprite asset or no matching sprite (index -1),
        // the text label is used instead.
        if (_hintControls.Count > 0 && label.spriteAsset != null)
        {
            var control = _hintControls[0];
            string kind = control.device is Keyboard ? "keyboard_" : "gamepad_";
            int index = label.spriteAsset.GetSpriteIndexFromName(kind + control.name);
            if (index >= 0) return $"<sprite index={index}>";
        }
        return InputManager.GetButtonLabel(action);
    }
}
