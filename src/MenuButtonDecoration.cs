using PrimeTween;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The hand motif and underline of a menu button: shown while the button is selected; a press
/// punches the text before the button's action runs.
/// </summary>
public sealed class MenuButtonDecoration : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    private const float PressDuration = 0.18f;
    private RectTransform _decoration;
    private RectTransform _text;
    private Vector3 _textScale = Vector3.one;
    private Tween _press;

    public void Initialize(RectTransform decoration, RectTransform text)
    {
        _decoration = decoration;
        _text = text;
        if (_text != null) _textScale = _text.localScale;
        Show(IsSelected);
    }

    private bool IsSelected => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

    private void OnEnable() => Show(IsSelected);
    public void OnSelect(BaseEventData eventData) => Show(true);
    public void OnDeselect(BaseEventData eventData) => Show(false);

    private void Show(bool visible)
    {
        if (_decoration != null) _decoration.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Plays the press on the selected button's decoration and returns how long it takes, or 0
    /// when the selected object has none. Runs on unscaled time, so it also plays while paused.
    /// </summary>
    public static float PlaySelectedPress()
    {
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (selected == null || !selected.TryGetComponent(out MenuButtonDecoration decoration)
            || !decoration.isActiveAndEnabled || decoration._text == null)
            return 0f;
        if (decoration._press.isAlive) decoration._press.Stop();
        decoration._text.localScale = decoration._textScale;
        decoration._press = Tween.PunchScale(decoration._text, decoration._textScale * 0.12f, PressDuration, 2f, useUnscaledTime: true);
        return PressDuration;
    }

    private void OnDisable()
    {
        if (_press.isAlive) _press.Stop();
        if (_text != null) _text.localScale = _textScale;
    }
}
