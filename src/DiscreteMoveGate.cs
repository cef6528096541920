using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Turns a Move value into single steps: one step per push past the threshold, on the stronger
/// axis, as -1, 0 or 1. The stick or key must come back under the threshold before the next step.
/// </summary>
public sealed class DiscreteMoveGate
{
    private readonly float _threshold;
    private bool _held;

    public DiscreteMoveGate(float threshold)
    {
        _threshold = threshold;
    }

    /// <summary>
    /// Starts over when a page opens; a direction still held then does not count as a push.
    /// </summary>
    public void Reset(InputAction action)
    {
        _held = action != null && action.enabled && action.ReadValue<Vector2>().magnitude > _threshold;
    }

    public bool TryRead(InputAction.CallbackContext context, out Vector2 step)
    {
        step = Vector2.zero;
        Vector2 value = context.canceled ? Vector2.zero : context.ReadValue<Vector2>();
        bool horizontal = Mathf.Abs(value.x) >= Mathf.Abs(value.y);
        float strongest = horizontal ? value.x : value.y;
        if (Mathf.Abs(strongest) <= _threshold)
        {
            _held = false;
            return false;
        }
        if (_held) return false;
        _held = true;
        step = horizontal ? new Vector2(Mathf.Sign(strongest), 0f) : new Vector2(0f, Mathf.Sign(strongest));
        return true;
    }
}
