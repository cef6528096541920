using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// WheelOfHappy implements a spinning wheel mechanic for chance-based outcomes.
/// Only handles visuals and result calculation — no gameplay logic inside.
/// </summary>
public class WheelOfHappy : MonoBehaviour
{
    #region Editor

    [SerializeField] private Image greenFillImage; // Green fill that represents success chance
    [SerializeField] private Image goldFillImage; // Gold fill that represents bonus chance
    [SerializeField] private Image redFillImage; // Red fill that represents failure chance
    [SerializeField] private Transform wheelBody; // The rotating wheel itself
    [SerializeField] private GameObject _wheelVisual;

    [SerializeField] private int minSpins = 10; // Min number of full spins
    [SerializeField] private int maxSpins = 15; // Max number of full spins
    [SerializeField] private float spinDuration = 4f; // Total spin animation duration
    [SerializeField] private float fillDuration = 0.6f; // Duration of initial fill animations
    [SerializeField] private float dropDistance = 1000; // Drop distance from the base position
    [SerializeField] private float dropDuration = 0.5f; // Duration of the drop
    [SerializeField] private Transform pointer; // Pointer that shows the result of the spin
    [SerializeField] private AudioClip pointerClick; // Pointer click audio

    #endregion

    #region State   

    private RectTransform _wheelRect; // Cached RectTransform for UI anchoring
    private Vector2 _basePosition; // Anchored position in UI
    private float _lastAngle; // Last known spin angle
    private int _lastSectorIndex;
    private AudioSource audioSource;

    private int _sectorsCount = 12;
    
    private Sequence _tickSequence;
    private float _successChance;
    private float bonusZoneThreshold = 0.2f; // threshold to add bonus section
    private float bonusZoneSize = 0.1f;
    private float _bonusSize;   // how big the gold section will be

    #endregion

    private void Awake()
    {
        _wheelRect = _wheelVisual.GetComponent<RectTransform>(); // Cache RectTransform
        _basePosition = _wheelRect.anchoredPosition; // Save base UI position
        audioSource = GetComponent<AudioSource>();
    }

    #region Public API

    /// <summary>
    /// Plays wheel animation and returns result through callback.
    /// </summary>
    public void PlayWheel(float chance, Action<bool, bool> onComplete)
    {
        _successChance = Mathf.Clamp01(chance);
        // The gold band exists only at a chance of 0.2 or more, and its width scales with the
        // chance. For example, a chance of 0.5 gives a band of 0.5 * 0.1 = 0.05, while a chance of
        // 0.15 gives no band.
        _bonusSize = _successChance >= bonusZoneThreshold ? _successChance * bonusZoneSize : 0f;

        greenFillImage.fillAmount = 0f;
        goldFillImage.fillAmount = 0f;

        wheelBody.localRotation = Quaternion.Euler(Vector3.zero);
        // The wheel starts dropDistance above its saved base position and falls back to it.
        _wheelRect.anchoredPosition = _basePosition + Vector2.up * dropDistance; // Start above the screen
        _wheelVisual.SetActive(true); // Show wheel

        // Fill until the bonus start
        float greenFill = _successChance - _bonusSize;
        // Gold fills to the full success chance while green stops one bonus width short. At a
        // chance of 0.5, green ends at 0.45 and gold covers 0.45 to 0.5.
        float goldFill = _successChance;

        // UI animations
        Sequence.Create()
            .Chain(Tween.UIAnchoredPosition(_wheelRect, _basePosition, dropDuration, Ease.OutBounce)) // Drop wheel
            .Chain(Tween.Custom(0f, greenFill, fillDuration, (float fill) => greenFillImage.fillAmount = fill, Ease.OutCubic)) // Animate green fill
            .Group(Tween.Custom(0f, goldFill, fillDuration, (float fill) => goldFillImage.fillAmount = fill, Ease.OutCubic)) // Animate gold fill
            .ChainDelay(0.3f)
            .ChainCallback(() => Spin(onComplete)); // Start wheel spin
    }

    #endregion

    #region Core Logic

    /// <summary>
    /// Rotates the wheel and calculates result based on chance, then returns via callback.
    /// </summary>
    private void Spin(Action<bool,bool> onComplete)
    {
        // The outcome is rolled first, and the stop angle is then picked to agree with it, so the
        // wheel shows the rolled result.
        bool success = UnityEngine.Random.value < _successChance;
        bool isBonus = false;

        float percent = _successChance * 360f;

        // If success and bonus zone exist — determine if the arrow lands in the gold part
        float bonusPercent = _bonusSize * 360f;
        float missZone = 360f - percent;
        float stopAngle;
        if (success)
        {
            // The stop angle is kept between 10% and 90% of the chosen zone (green or gold) so the
            // pointer never rests on a zone border. The gold band is the last bonusPercent degrees
            // of the success arc.
            float bonusStart = percent - bonusPercent; // start of bonus zone at the end of success zone
            if (bonusPercent > 0f && UnityEngine.Random.Range(0f, percent) >= bonusStart)
            {
                isBonus = true;
                stopAngle = bonusStart + UnityEngine.Random.Range(bonusPercent * 0.1f, bonusPercent * 0.9f);
            }
            else
                stopAngle = UnityEngine.Random.Range(bonusStart * 0.1f, bonusStart * 0.9f);
        }
        else
        {
            // A miss lands between 10% and 90% of the red arc, offset past the success arc.
            stopAngle = percent + UnityEngine.Random.Range(missZone * 0.10f, missZone * 0.90f);
        }
        
        // Full random spin
        float spinAmount = UnityEngine.Random.Range(minSpins, maxSpins + 1) * 360f + stopAngle;

        float startAngle = 0f;

        // Spin animation, then wait 0.7s and move it back up
        Sequence.Create()
            .Chain(Tween.Custom(startAngle, -spinAmount, spinDuration, angle =>
            {
                wheelBody.localRotation = Quaternion.Euler(0, 0, angle); // Rotate visually
                CheckSectionCross(angle); // Check if the wheel crossed into a section
            }, Ease.OutQuart))
            .ChainCallback(() =>
            {
                // This runs only after the spin tween has finished, so the caller learns the
                // result when the wheel has stopped.
                PlayResultEffect(success, isBonus); // Play result effect
                onComplete?.Invoke(success, isBonus);
            })
            .ChainDelay(0.7f)
            .Chain(Tween.UIAnchoredPosition(_wheelRect, _basePosition + Vector2.up * dropDistance, dropDuration, Ease.InBack))
            .ChainCallback(HideWheel);
    }

    private void HideWheel()
    {
        _wheelVisual.SetActive(false);
    }

    private void CheckSectionCross(float angle) {

        // With 12 sectors, each sector is 30 degrees. Abs is needed because the spin angle is
        // negative, so -75 maps to sector 2.
        float sectorAngle = 360f / _sectorsCount;
        // Calculating the sector index the pointer is currently in
        int currentSectorIndex = Mathf.FloorToInt(Mathf.Abs(angle / sectorAngle));

        // If you have moved to a new sector, play click
        if (currentSectorIndex != _lastSectorIndex)
        {
            _lastSectorIndex = currentSectorIndex;
            PlayPointerTick();
        }
    }
    
    private void PlayPointerTick()
    {
        // Crossings can come faster than the 0.35 s wobble, so the running wobble is stopped and
        // the pointer reset before a new one starts.
        if (_tickSequence.isAlive)
            _tickSequence.Stop();

        pointer.localRotation = Quaternion.identity;
        // Create a sequence: tilt and return
        _tickSequence = Sequence.Create()
            .Chain(Tween.LocalRotation(pointer, Quaternion.Euler(0f, 0f, 40f), 0.15f, Ease.OutSine))
            .Chain(Tween.LocalRotation(pointer, Quaternion.identity, 0.2f, Ease.OutSine));

        audioSource.PlayOneShot(pointerClick);
    }

    private void PlayResultEffect(bool success, bool isBonus)
    {
        // Flash indicator
        Tween.Color(success ? (isBonus ? goldFillImage : greenFillImage) : redFillImage,
            Color.white, 0.1f, Ease.OutSine, cycles: 4, cycleMode: CycleMode.Yoyo);

        // A miss only flashes the red fill, with no punch or shake.
        if (!success) return;

        if (isBonus)
        {
            // A bonus gets a larger, longer punch than a plain success, plus a camera shake.
            Tween.PunchScale(wheelBody, 0.25f * Vector3.one, 0.4f, 3);
            CameraManager.Instance.ShakeCamera(0.3f, 0.4f);
        }
        else
        {
            Tween.PunchScale(wheelBody, 0.1f * Vector3.one, 0.3f, 2);
        }
    }

    #endregion
}
