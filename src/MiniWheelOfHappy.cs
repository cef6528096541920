/*
 * Shows a wheel that pops in, fills green and gold shares up to their starting chances, then plays
 * each modifier step of a HappinessWheelPlan to move those fills. After the steps it spins to a
 * random result and reports it through a callback. It hides again afterwards. PlayWheel builds one
 * appear sequence that ends by calling Spin. Spin's sequence hands the result to PlayResultEffect
 * and the caller, then calls HideWheel. A template instance is only hidden at the end, while one
 * set up with PrepareInstance destroys itself. All running tweens are kept in fields so OnDestroy
 * can stop them.
 */
using UnityEngine;
using PrimeTween;
using System;
using UnityEngine.UI;
using UnityEngine.Serialization;

public class MiniWheelOfHappy : MonoBehaviour
{
    [SerializeField] private Image greenFillImage;
    [SerializeField] private Image goldFillImage;
    [SerializeField] private Image redFillImage;
    [SerializeField] private Transform wheelBody;
    [SerializeField] private GameObject _wheelVisual;
    [SerializeField] private Transform pointer;

    /// <summary>
    /// Bounds on the number of full turns before the wheel settles; Spin treats maxSpins as
    /// inclusive.
    /// </summary>
    [SerializeField] private int minSpins = 10;
    [SerializeField] private int maxSpins = 15;
    [SerializeField] private float spinDuration = 4f;
    [SerializeField] private float fillDuration = 0.6f;
    [SerializeField] private ParticleSystem confettiVFX;
    [SerializeField] private CharacterAudio wheelAudio;

    [SerializeField] private Image modifierIcon;
    /// <summary>
    /// FormerlySerializedAs lets values saved under the field name modifierVFX still load into this
    /// field.
    /// </summary>
    [FormerlySerializedAs("modifierVFX")]
    [SerializeField] private ParticleSystem positiveModifierVFX;
    [SerializeField] private ParticleSystem negativeModifierVFX;
    [Header("Status feedback")]
    [SerializeField, Min(0.05f)] private float modifierDuration = 0.25f;
    [SerializeField, Min(0f)] private float modifierPause = 0.06f;
    /// <summary>
    /// Strength of the scale punch on each modifier step; zero skips the punch entirely.
    /// </summary>
    [SerializeField, Min(0f)] private float modifierPunch = 0.12f;

    private RectTransform _wheelRect;
    private Vector2 _basePosition;
    private int _lastSectorIndex;
    private AudioSource audioSource;

    /// <summary>
    /// Untinted fill colours taken in Awake, so each modifier tint can fade back to them.
    /// </summary>
    private Color _greenBaseColor;
    private Color _goldBaseColor;
    private float _successChance;
    private float _bonusSize;
    private bool _destroyAfterPlay;

    private int _sectorsCount = 12;

    private Sequence _appearSequence;
    private Sequence _spinSequence;
    private Sequence _hideSequence;
    private Tween _resultColor;
    private Tween _resultPunch;

    internal ParticleSystem PositiveModifierVFX => positiveModifierVFX;
    internal ParticleSystem NegativeModifierVFX => negativeModifierVFX;
    internal CharacterAudio ModifierAudio => wheelAudio;

    public void HideTemplate()
    {
        _wheelVisual.SetActive(false);

        if (confettiVFX != null)
            confettiVFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        StopModifierEffects();
    }

    /// <summary>
    /// Marks this copy to destroy itself once HideWheel finishes, disables its ToSocket and
    /// Bilboard components if present, and resets its local transform to identity.
    /// </summary>
    public void PrepareInstance()
    {
        _destroyAfterPlay = true;

        if (TryGetComponent<ToSocket>(out var toSocket))
            toSocket.enabled = false;

        if (TryGetComponent<Bilboard>(out var bilboard))
            bilboard.enabled = false;

        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
    }

    void Awake()
    {
        _wheelRect = _wheelVisual.GetComponent<RectTransform>();
        _basePosition = _wheelRect.anchoredPosition;
        audioSource = GetComponent<AudioSource>();
        // Capturing colours here, before any tint, is what keeps _greenBaseColor and
        // _goldBaseColor untinted.
        _greenBaseColor = greenFillImage.color;
        _goldBaseColor = goldFillImage.color;
    }

    public void PlayWheel(float chance, Action<bool, bool> onComplete)
    {
        PlayWheel(new HappinessWheelPlan(chance, null, 1f), onComplete);
    }

    public void PlayWheel(HappinessWheelPlan plan, Action<bool, bool> onComplete)
    {
        // Spin rolls against these final chances, while the fills below animate through the plan's
        // initial and step values.
        _successChance = plan.SuccessChance;
        _bonusSize = plan.GoldChance;

        // Clears any icon and particles left from a previous play before the new run starts.
        HideModifier();
        StopModifierEffects();

        greenFillImage.fillAmount = 0f;
        goldFillImage.fillAmount = 0f;
        _wheelVisual.SetActive(true);
        wheelAudio?.PlayCharacterSound("WheelAppear");

        // The gold fill is set to the whole success share, and the green fill to that share minus
        // gold. This matches Spin's layout, where the green zone is followed by the gold zone. For
        // example, success 0.6 and gold 0.1 give green 0.5 and gold 0.6.
        float visibleGreen = plan.InitialSuccessChance - plan.InitialGoldChance;
        float visibleGold = plan.InitialSuccessChance;
        _appearSequence = Sequence.Create()
            .Chain(PlayStretchAppear())
            .Chain(Tween.Custom(0f, visibleGreen, fillDuration, fill => greenFillImage.fillAmount = fill, Ease.OutCubic))
            .Group(Tween.Custom(0f, visibleGold, fillDuration, fill => goldFillImage.fillAmount = fill, Ease.OutCubic))
            .ChainDelay(0.15f);

        // Each step animates from the values the previous step left, so the fills move in a chain
        // instead of restarting from zero.
        foreach (var step in plan.Steps)
        {
            float fromGreen = visibleGreen;
            float fromGold = visibleGold;
            visibleGreen = step.SuccessChance - step.GoldChance;
            visibleGold = step.SuccessChance;

            _appearSequence.Chain(PlayModifierStep(step, fromGreen, fromGold, visibleGreen, visibleGold));
        }

        _appearSequence = _appearSequence
            .ChainDelay(0.15f)
            .ChainCallback(() =>
            {
                HideModifier();
                Spin(onComplete);
            });
    }

    /// <summary>
    /// Builds one modifier beat of modifierDuration + 0.08 + modifierPause seconds, which is 0.39 s
    /// with the defaults. The callback shows the icon and tint at once. The fill tweens and the
    /// punch are grouped with the first delay, so they run during it. The tint then fades back to
    /// base during the 0.08 s delay.
    /// </summary>
    private Sequence PlayModifierStep(
        HappinessWheelPlan.Step step,
        float fromGreen,
        float fromGold,
        float toGreen,
        float toGold)
    {
        var sequence = Sequence.Create()
                               .ChainCallback(() => ShowModifier(step))
                               .ChainDelay(modifierDuration);

        // Fill tweens are added only when a value changes, so a step that leaves a share unchanged
        // adds no tween for it.
        if (!Mathf.Approximately(fromGreen, toGreen))
        {
            sequence.Group(Tween.Custom(
                fromGreen,
                toGreen,
                modifierDuration,
                fill => greenFillImage.fillAmount = fill,
                Ease.InOutSine));
        }

        if (!Mathf.Approximately(fromGold, toGold))
        {
            sequence.Group(Tween.Custom(
                fromGold,
                toGold,
                modifierDuration,
                fill => goldFillImage.fillAmount = fill,
                Ease.InOutSine));
        }

        if (modifierPunch > 0f)
        {
            sequence.Group(Tween.PunchScale(
                _wheelRect,
                Vector3.one * modifierPunch,
                modifierDuration,
                frequency: 2f));
        }

        // Same 65% blend that ShowModifier applies. If the step colour equals the base colour, the
        // blend equals base, and the fade-back tween is skipped.
        var targetGreen = Color.Lerp(_greenBaseColor, step.Color, 0.65f);
        var targetGold = Color.Lerp(_goldBaseColor, step.Color, 0.65f);
        sequence.ChainDelay(0.08f);
        if (targetGreen != _greenBaseColor)
        {
            sequence.Group(Tween.Color(
                greenFillImage,
                targetGreen,
                _greenBaseColor,
                0.08f));
        }

        if (targetGold != _goldBaseColor)
        {
            sequence.Group(Tween.Color(
                goldFillImage,
                targetGold,
                _goldBaseColor,
                0.08f));
        }

        return sequence.ChainDelay(modifierPause);
    }

    private void ShowModifier(HappinessWheelPlan.Step step)
    {
        if (modifierIcon != null)
        {
            modifierIcon.sprite = step.Icon;
            modifierIcon.gameObject.SetActive(step.Icon != null);
        }

        greenFillImage.color = Color.Lerp(_greenBaseColor, step.Color, 0.65f);
        goldFillImage.color = Color.Lerp(_goldBaseColor, step.Color, 0.65f);

        StopModifierEffects();
        // A positive FeedbackDirection picks the positive effect and sound, a negative one picks
        // the negative pair, and zero plays neither.
        var effect = step.FeedbackDirection > 0
            ? positiveModifierVFX
            : step.FeedbackDirection < 0 ? negativeModifierVFX : null;
        if (effect != null)
            effect.Play();
        if (step.FeedbackDirection > 0)
            wheelAudio?.PlayCharacterSound("WheelModifierPositive");
        else if (step.FeedbackDirection < 0)
            wheelAudio?.PlayCharacterSound("WheelModifierNegative");
    }

    private void StopModifierEffects()
    {
        if (positiveModifierVFX != null)
            positiveModifierVFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        if (negativeModifierVFX != null)
            negativeModifierVFX.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private void HideModifier()
    {
        if (modifierIcon != null)
            modifierIcon.gameObject.SetActive(false);
    }

    private Sequence PlayStretchAppear()
    {
        var sequence = Sequence.Create();
        // Squash-and-stretch pop-in: tall and thin, then wide and flat, then settling to full size
        // with an overshoot, over 0.35 s in total.
        sequence = sequence.Chain(Tween.Scale(_wheelRect, new Vector3(0.6f, 1.3f, 1f), 0.1f, Ease.OutSine))
                           .Chain(Tween.Scale(_wheelRect, new Vector3(1.15f, 0.85f, 1f), 0.1f, Ease.InOutSine))
                           .Chain(Tween.Scale(_wheelRect, Vector3.one, 0.15f, Ease.OutBack));
        return sequence;
    }

    private void HideWheel()
    {
        _hideSequence = Sequence.Create()
             .Chain(Tween.Scale(_wheelRect, new Vector3(1.15f, 0.85f, 1f), 0.1f, Ease.InSine))
             .Chain(Tween.Scale(_wheelRect, Vector3.zero, 0.15f, Ease.InBack))
             .ChainCallback(() =>
             {
                 // A prepared instance is removed. The template keeps its GameObject and only
                 // hides the visual, so PlayWheel can run on it again.
                 if (_destroyAfterPlay)
                 {
                     gameObject.SetActive(false);
                     Destroy(gameObject);
                     return;
                 }

                 _wheelVisual.SetActive(false);
             });
    }

    private void Spin(Action<bool, bool> onComplete)
    {
        wheelAudio?.PlayCharacterSound("WheelSpin");
        // The wheel runs from 0° through the success zone up to _successChance × 360, then through
        // red to 360. Within the success zone, green comes first and gold fills its last
        // _bonusSize × 360 degrees.
        bool success = UnityEngine.Random.value < _successChance;
        bool isBonus = false;
        float zoneAngle = _successChance * 360f;
        float goldAngle = _bonusSize * 360f;
        float redAngle = 360f - zoneAngle;

        float targetAngle;
        if (success)
        {
            // The bonus is rolled only after a success, at odds _bonusSize / _successChance, so
            // its overall chance is _bonusSize. For example, success 0.6 and bonus 0.1 give
            // zoneAngle 216 and goldStart 180. A bonus lands between 180° and 216°, and a plain
            // win lands between 0° and 180°.
            isBonus = _bonusSize > 0f
                      && UnityEngine.Random.value < _bonusSize / _successChance;
            float goldStart = zoneAngle - goldAngle;
            float zoneStart = isBonus ? goldStart : 0f;
            float zoneEnd = isBonus ? zoneAngle : goldStart;
            // Picking between 10% and 90% of the chosen zone keeps the stop point away from its
            // edges.
            targetAngle = Mathf.Lerp(zoneStart, zoneEnd, UnityEngine.Random.Range(0.1f, 0.9f));
        }
        else
        {
            // Failure lands inside the red arc, again kept 10% from each end. With zoneAngle 216,
            // red is 144°, so the target falls between 230.4° and 345.6°.
            targetAngle = zoneAngle + UnityEngine.Random.Range(redAngle * 0.1f, redAngle * 0.9f);
        }

        // The int overload of Random.Range excludes its upper bound, hence +1. With the defaults,
        // the wheel makes 10 to 15 full turns before the target angle.
        float totalAngle = UnityEngine.Random.Range(minSpins, maxSpins + 1) * 360f + targetAngle;
        // The rotation is tweened to a negative angle, so the wheel turns the other way from the
        // positive angles used above. OutQuart gives a fast start and a long slowdown.
        _spinSequence = Sequence.Create()
            .Chain(Tween.Custom(0f, -totalAngle, spinDuration,
                angle =>
                {
                    wheelBody.localRotation = Quaternion.Euler(0, 0, angle);

                    CheckSectionCross(angle);
                }, Ease.OutQuart))
            .ChainCallback(() =>
            {
                PlayResultEffect(success, isBonus);
                // The caller gets the result as soon as the wheel stops, 0.7 s before HideWheel
                // starts.
                onComplete?.Invoke(success, isBonus);
            })
            .ChainDelay(0.7f)
            .ChainCallback(() => HideWheel());
    }

    /// <summary>
    /// Works out which of the _sectorsCount equal sectors the absolute angle is in and records it.
    /// For example, an angle of -95 with 12 sectors gives index 3.
    /// </summary>
    private void CheckSectionCross(float angle)
    {
        float sectorSize = 360f / _sectorsCount;
        int sectorIndex = Mathf.FloorToInt(Mathf.Abs(angle / sectorSize));

        if (sectorIndex != _lastSectorIndex)
        {
            _lastSectorIndex = sectorIndex;
        }
    }

    private void PlayResultEffect(bool success, bool isBonus)
    {
        Image target = !success ? redFillImage : (isBonus ? goldFillImage : greenFillImage);
        // Four yoyo cycles of 0.1 s flash the hit zone to white and back twice.
        _resultColor = Tween.Color(target, Color.white, 0.1f, Ease.OutSine, 4, CycleMode.Yoyo);
        if (!success)
        {
            return;
        }

        wheelAudio?.PlayCharacterSound(isBonus ? "WheelBonus" : "WheelWin");
        // A bonus gets a stronger punch and a camera shake. A plain win gets a lighter punch and
        // confetti. A loss gets only the flash.
        if (isBonus)
        {
            _resultPunch = Tween.PunchScale(
                wheelBody,
                Vector3.one * 0.25f,
                duration: 0.4f,
                frequency: 3);
            CameraManager.Instance.ShakeCamera(0.3f, 0.4f);
        }
        else
        {
            _resultPunch = Tween.PunchScale(
                wheelBody,
                Vector3.one * 0.1f,
                duration: 0.3f,
                frequency: 2);
            confettiVFX.Play();
        }
    }

    /// <summary>
    /// Stops everything still running, so no pending callback acts on this object after it is
    /// destroyed.
    /// </summary>
    void OnDestroy()
    {
        if (_appearSequence.isAlive)
            _appearSequence.Stop();
        if (_spinSequence.isAlive)
            _spinSequence.Stop();
        if (_hideSequence.isAlive)
            _hideSequence.Stop();
        if (_resultColor.isAlive)
            _resultColor.Stop();
        if (_resultPunch.isAlive)
            _resultPunch.Stop();
    }
}
