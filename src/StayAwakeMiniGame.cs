/*
 * Runs a timed tap mini-game: the eyes close steadily, and each press of the Use1 action opens
 * them a little. Play checks IsReady, derives the closing speed from extra awake hours and
 * subscribes to input, device and language events. Update then advances time and closure until the
 * eyes shut fully, which is a loss, or the duration runs out, which is a win. Finish and Cancel
 * both unsubscribe and reset the prompt, then invoke onFinished with the result or onCancelled
 * respectively. _busy stays true from Play until one of them runs, so a second Play in that window
 * is cancelled at once.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class StayAwakeMiniGame : MonoBehaviour
{
    [SerializeField] private SleepEyes sleepEyes;
    [SerializeField] private CanvasGroup tapGroup;
    [SerializeField] private TMP_Text tapText;
    [SerializeField] private TMP_SpriteAsset inputSprites;
    [Header("Difficulty"), SerializeField, Min(0.1f)] private float duration = 7f;
    [SerializeField, Min(0f)] private float baseClosingPower = 0.35f;
    [SerializeField, Min(0f)] private float powerPerExtraHour = 0.12f;
    [SerializeField, Range(0.01f, 1f)] private float openingPerPress = 0.15f;
    [SerializeField, Min(0.01f)] private float reopenDuration = 0.4f;
    [Header("Tap Feedback"), SerializeField, Min(0f)] private float promptPunch = 0.15f;
    [SerializeField, Min(0f)] private float promptShake = 6f;
    [SerializeField, Min(0f)] private float promptRotation = 10f;
    private readonly List<InputControl> _hintControls = new List<InputControl>();
    private Action<bool> _onFinished;
    private Action _onCancelled;
    private float _elapsed, _closed, _closingPower;
    private bool _running, _busy;
    private Sequence _punchSequence;
    private Vector3 _promptPosition, _promptScale;
    private Quaternion _promptRotation;
    public bool IsReady => isActiveAndEnabled && !_busy && sleepEyes != null && sleepEyes.isActiveAndEnabled && tapGroup != null && tapText != null;

    private void Awake()
    {
        if (tapGroup != null) tapGroup.alpha = 0f;
    }

    public void Play(float extraAwakeHours, Action<bool> onFinished, Action onCancelled)
    {
        // When not ready, the caller gets onCancelled immediately and nothing starts.
        if (!IsReady) { onCancelled?.Invoke(); return; }
        _busy = _running = true;
        _onFinished = onFinished;
        _onCancelled = onCancelled;
        _elapsed = _closed = 0f;
        // Example: 0.35 + 2 extra hours × 0.12 = 0.59 closure per second, so without presses the
        // eyes shut in about 1.7 seconds, well before the 7-second duration.
        _closingPower = Mathf.Max(0f, baseClosingPower) + Mathf.Max(0f, extraAwakeHours) * Mathf.Max(0f, powerPerExtraHour);
        // Saved so ResetPunch can put the prompt back after shakes and punches move it.
        _promptPosition = tapGroup.transform.localPosition; _promptScale = tapGroup.transform.localScale; _promptRotation = tapGroup.transform.localRotation;
        tapGroup.gameObject.SetActive(true);
        tapGroup.alpha = 1f;
        // The prompt is display-only; presses arrive through the input action, not the UI.
        tapGroup.interactable = tapGroup.blocksRaycasts = false;
        sleepEyes.ResetEyes();
        sleepEyes.EyesVisible(true);
        RefreshHint();
        InputManager.ActiveDeviceChanged += RefreshHint;
        GameLocalization.Changed += RefreshHint;
        InputManager.Controls.MiniGames.Use1.performed += OnUse;
    }

    private void Update()
    {
        // A zero deltaTime, as when paused, freezes both the timer and the closing.
        if (!_running || Time.deltaTime <= 0f) return;
        var remaining = Mathf.Max(0f, Mathf.Max(0.1f, duration) - _elapsed);
        // The last tick is clamped to the time left, so elapsed lands exactly on the duration.
        var tickDeltaTime = Mathf.Min(Time.deltaTime, remaining);
        _elapsed += tickDeltaTime;
        _closed = Mathf.Clamp01(_closed + _closingPower * tickDeltaTime);
        sleepEyes.SetEyesPosition(1f - _closed);
        // Closure is checked first, so eyes that shut on the final tick count as a loss.
        if (_closed >= 1f) Finish(false);
        else if (tickDeltaTime >= remaining) Finish(true);
    }

    private void OnUse(InputAction.CallbackContext context)
    {
        // Presses are ignored while time is stopped, so the player cannot bank openings during a
        // pause.
        if (!_running || !context.performed || Time.timeScale <= 0f) return;
        _closed = Mathf.Max(0f, _closed - openingPerPress);
        sleepEyes.SetEyesPosition(1f - _closed);
        // Resetting before the new sequence keeps rapid taps from stacking offsets on the prompt.
        ResetPunch();
        var tr = tapGroup.transform;
        _punchSequence = Sequence.Create().Group(Tween.PunchScale(tr, Vector3.one * promptPunch, 0.2f, 3f))
            .Group(Tween.ShakeLocalPosition(tr, new Vector3(promptShake, promptShake, 0f), 0.3f, 25f))
            .Group(Tween.PunchLocalRotation(tr, new Vector3(0f, 0f, promptRotation), 0.3f, 2f));
    }

    private void Finish(bool stayedAwake)
    {
        _running = false; UnsubscribeInput(); ResetPunch(); tapGroup.alpha = 0f;
        // Only a win reopens the eyes, starting from their current openness; on a loss they stay
        // closed.
        if (stayedAwake) sleepEyes.ReopenAndHide(1f - _closed, reopenDuration);
        Complete(stayedAwake);
    }

    /// <summary>
    /// Callbacks are cleared before the invoke, so a callback that calls Play again keeps its new
    /// callbacks.
    /// </summary>
    private void Complete(bool result) { _busy = false; var callback = _onFinished; _onFinished = null; _onCancelled = null; callback?.Invoke(result); }

    private void RefreshHint()
    {
        tapText.richText = true;
        tapText.spriteAsset = ControllerGlyphs.TextAsset(inputSprites);
        var action = InputManager.Controls.MiniGames.Use1;
        InputManager.GetHintControls(action, _hintControls);
        var label = InputManager.GetButtonLabel(action);
        // The text label is swapped for a sprite tag only when a sprite named for the device
        // prefix plus control name exists; otherwise the text label stays.
        if (_hintControls.Count > 0 && tapText.spriteAsset != null)
        {
            var control = _hintControls[0];
            var prefix = control.device is Keyboard ? "keyboard_" : "gamepad_";
            var index = tapText.spriteAsset.GetSpriteIndexFromName(prefix + control.name);
            if (index >= 0) label = $"<sprite index={index}>";
        }
        tapText.text = GameLocalization.Text("hint.tap_button", label);
    }

    private void UnsubscribeInput()
    {
        InputManager.Controls.MiniGames.Use1.performed -= OnUse;
        InputManager.ActiveDeviceChanged -= RefreshHint;
        GameLocalization.Changed -= RefreshHint;
    }

    private void ResetPunch()
    {
        if (_punchSequence.isAlive) _punchSequence.Stop();
        tapGroup.transform.localPosition = _promptPosition;
        tapGroup.transform.localScale = _promptScale;
        tapGroup.transform.localRotation = _promptRotation;
    }

    public void ResetVisuals()
    {
        if (sleepEyes != null) sleepEyes.ResetEyes();
        if (tapGroup != null) tapGroup.alpha = 0f;
    }

    public void Cancel()
    {
        // Does nothing when idle, so the OnDisable after a finished game invokes no callback.
        if (!_busy) return;
        _busy = _running = false;
        UnsubscribeInput();
        ResetPunch();
        ResetVisuals();
        var cancelled = _onCancelled;
        _onCancelled = null;
        _onFinished = null;
        cancelled?.Invoke();
    }

    private void OnDisable() => Cancel();
}
