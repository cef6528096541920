/*
 * Wraps one Transform with PrimeTween scale and rotation tweens. The pose at construction is kept
 * as the base, and a focus factor multiplies the base scale to give the resting scale that Appear
 * and Pulse return to. Each animation stops the running tween on its own channel before starting
 * another, and an inactive target is snapped or skipped instead of tweened.
 */
using PrimeTween;
using UnityEngine;

#nullable disable
/// <summary>Small transform animations for the delivery shop interface.</summary>
public sealed class DeliveryShopMotion
{
  private readonly Transform _target;
  private readonly Vector3 _baseScale;
  private readonly Quaternion _baseRotation;
  private Tween _scale;
  private Tween _rotation;
  /// <summary>
  /// Multiplier on the base scale for the resting pose; 1 means unfocused.
  /// </summary>
  private float _focus = 1f;

  public DeliveryShopMotion(Transform target)
  {
    this._target = target;
    this._baseScale = target.localScale;
    this._baseRotation = target.localRotation;
  }

  private bool CanAnimate
  {
    get => this._target != null && this._target.gameObject.activeInHierarchy;
  }

  /// <summary>Changes the resting scale, for example to mark a focused product.</summary>
  public void Focus(float factor)
  {
    // Skips repeated calls with the same factor; for an inactive target the new scale is set
    // directly, since no tween is started there.
    if (Mathf.Approximately(factor, this._focus))
      return;
    this._focus = factor;
    if (this._scale.isAlive)
      this._scale.Stop();
    if (!this.CanAnimate)
    {
      if (this._target == null)
        return;
      this._target.localScale = this._baseScale * this._focus;
    }
    else
    {
      Vector3 focusedScale = this._baseScale * this._focus;
      // No tween is started when already within 0.001 units of the target scale, which is a
      // squared distance of 1E-06.
      if ((this._target.localScale - focusedScale).sqrMagnitude <= 1E-06f)
        return;
      this._scale = PrimeTween.Tween.Scale(this._target, focusedScale, 0.14f, Ease.OutBack);
    }
  }

  /// <summary>Plays the short appear animation.</summary>
  public void Appear(float duration, float delay)
  {
    if (!this.CanAnimate)
      return;
    if (this._scale.isAlive)
      this._scale.Stop();
    // Starts at 88% of the base and overshoots into the focused scale: base 1 with focus 1.1 grows
    // from 0.88 to 1.1. Duration is floored at 0.01 seconds.
    this._target.localScale = this._baseScale * 0.88f;
    this._scale = PrimeTween.Tween.Scale(this._target, this._baseScale * this._focus, Mathf.Max(0.01f, duration), Ease.OutBack, startDelay: delay);
  }

  /// <summary>Plays a punch or shake animation.</summary>
  public void Pulse(float amount, float rotation = 0.0f, bool shake = false)
  {
    if (!this.CanAnimate)
      return;
    if (this._scale.isAlive)
      this._scale.Stop();
    if (this._rotation.isAlive)
      this._rotation.Stop();
    // Snapping back to the resting pose before punching keeps repeated pulses from drifting the
    // scale or rotation.
    this._target.localScale = this._baseScale * this._focus;
    this._target.localRotation = this._baseRotation;
    if (amount > 0f)
      this._scale = PrimeTween.Tween.PunchScale(this._target, this._baseScale * amount, 0.24f, 2f);
    if (rotation <= 0f)
      return;
    this._rotation = shake ? PrimeTween.Tween.ShakeLocalRotation(this._target, new Vector3(0.0f, 0.0f, rotation), 0.25f, 18f) : PrimeTween.Tween.PunchLocalRotation(this._target, new Vector3(0.0f, 0.0f, rotation), 0.24f, 2f);
  }

  /// <summary>Stops tweens and returns the target to its configured pose.</summary>
  public void Reset()
  {
    if (this._scale.isAlive)
      this._scale.Stop();
    if (this._rotation.isAlive)
      this._rotation.Stop();
    this._focus = 1f;
    if (this._target == null)
      return;
    this._target.localScale = this._baseScale;
    this._target.localRotation = this._baseRotation;
  }
}
