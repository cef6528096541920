using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The prompt over an interactable: grows while it is the focused target, fills as Use is
/// pressed, flashes when full and fades away when the player walks off.
/// </summary>
public class InteractUI : MonoBehaviour
{
    [SerializeField] private Image fillImage;
    [SerializeField] private CanvasGroup group;
    [SerializeField] private float focusedScale = 1.2f;
    [SerializeField] private float fadeDuration = 0.2f;

    public bool IsFocused { get; private set; }
    private Tween _scale;
    private Tween _fade;
    private bool _closing;

    private void Awake()
    {
        if (fillImage != null) fillImage.fillAmount = 0f;
        if (group != null) group.alpha = 1f;
    }

    public void SetFocuset(bool focused)
    {
        // Once the fade-out has started, focus changes are ignored so they cannot restart the
        // scale tween on a prompt that is being removed.
        if (_closing) return;
        IsFocused = focused;
        if (_scale.isAlive) _scale.Stop();
        _scale = Tween.Scale(transform, Vector3.one * (focused ? focusedScale : 1f), 0.15f, Ease.OutSine);
    }

    public void SetFillButton(float fill)
    {
        if (fillImage != null) fillImage.fillAmount = Mathf.Clamp01(fill);
    }

    public void PlayFullEffect()
    {
        if (_closing) return;
        if (_scale.isAlive) _scale.Stop();
        // Snap back to the resting scale before punching, so repeated punches always start from
        // the same size.
        transform.localScale = Vector3.one * (IsFocused ? focusedScale : 1f);
        _scale = Tween.PunchScale(transform, Vector3.one * 0.2f, 0.25f, 2f);
    }

    public void FadeOutAndDestroy()
    {
        if (_closing) return;
        _closing = true;
        IsFocused = false;
        if (_scale.isAlive) _scale.Stop();
        // Without a CanvasGroup there is nothing to fade, so the prompt is destroyed at once.
        if (group == null) { Destroy(gameObject); return; }
        _fade = Tween.Alpha(group, 0f, fadeDuration, Ease.OutSine).OnComplete(this, ui => Destroy(ui.gameObject));
    }

    /// <summary>
    /// Stop any tween still running so it does not outlive the prompt.
    /// </summary>
    private void OnDestroy()
    {
        if (_scale.isAlive) _scale.Stop();
        if (_fade.isAlive) _fade.Stop();
    }
}
