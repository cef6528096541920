/*
 * Drives one point slot made of a "happy" stamp object, a "broken" overlay and a shared white
 * flash image, each animated with PrimeTween sequences. The blHappy and blBroked flags change as
 * soon as a change is requested, and the visuals catch up through the sequences. When the
 * component is inactive or disabled, the visuals jump straight to the flags. The original scales
 * and the broken image's color are cached once, so every reset restores them no matter where an
 * interrupted tween stopped.
 */
using UnityEngine;
using UnityEngine.UI;
using PrimeTween;

public class HappyPoint : MonoBehaviour
{
    float _stampScale = 10f;
    float _stampDuration = 0.15f;
    float _maxRandomDelay = 0.2f;
    [SerializeField] private GameObject happy;
    [SerializeField] private GameObject broken;
    [SerializeField] private Image whiteFlash;
    private Sequence _stampSequence;
    private Sequence _brokenSequence;
    private Image _stampImage;
    private Image _brokenImage;
    private Vector3 _happyScale;
    private Vector3 _brokenScale;
    private Color _brokenColor;
    private bool _visualsCached;
    public bool blBroked = false;
    public bool blHappy = false;

    void Awake()
    {
        CacheVisuals();
        // Each slot gets a random tilt between -10 and 10 degrees.
        transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(-10f, 10f));
    }

    public void SetHappyState(bool state)
    {
        blHappy = state;

        if (state)
        {
            PlayStampEffect(Random.Range(0f, _maxRandomDelay));
            return;
        }

        ResetStampVisual();
    }

    public void SetBroken(bool state)
    {
        // Caching here makes sure _brokenScale and _brokenColor exist even if this runs before
        // Awake.
        CacheVisuals();
        // Stopping a sequence part-way can leave the yoyo flash partly visible, so its alpha is
        // zeroed.
        if (_brokenSequence.isAlive)
        {
            _brokenSequence.Stop();
            Color flashColor = whiteFlash.color;
            flashColor.a = 0f;
            whiteFlash.color = flashColor;
        }

        RestoreBrokenVisual();
        broken.SetActive(state);
        blBroked = state;
    }

    public Sequence PlayReportStamp(System.Action onImpact = null)
    {
        blHappy = true;
        return PlayStampEffect(0f, true, onImpact);
    }

    public void SetHappyImmediately(bool state)
    {
        ResetStampVisual();
        blHappy = state;
        // PlayStampEffect hides the stamp image during its delay, so the image is turned back on
        // here.
        _stampImage.enabled = true;
        happy.SetActive(state);
    }

    public Sequence AnimateBroken(bool state)
    {
        // Cortar la animación anterior y restaurar el flash antes de empezar
        bool unchanged = blBroked == state;
        // Re-applying the current flag stops any running broken sequence and restores scale and
        // color without changing the state.
        SetBroken(blBroked);

        // With no change, or with the object disabled, the state is applied directly. The default
        // Sequence returned is not alive, so a caller waiting on it continues at once.
        if (unchanged || !isActiveAndEnabled)
        {
            SetBroken(state);
            return default;
        }

        blBroked = state;
        // The overlay stays active during the repair animation so it can shrink and fade. The
        // final callback deactivates it.
        broken.SetActive(true);

        if (state)
        {
            // Breaking grows the overlay horizontally from zero width to its cached scale over
            // 0.18s, then punches it by 12%.
            Vector3 hiddenScale = _brokenScale;
            hiddenScale.x = 0f;
            broken.transform.localScale = hiddenScale;
            _brokenSequence = Sequence.Create()
                .Chain(Tween.Scale(broken.transform, _brokenScale, 0.18f, Ease.OutCubic))
                .Chain(Tween.PunchScale(broken.transform, _brokenScale * 0.12f, 0.2f, 2f));
            return _brokenSequence;
        }

        // Repairing shrinks the overlay to 65% and fades it over 0.3s, while the flash blinks to
        // 0.25 alpha and back.
        _brokenSequence = Sequence.Create()
            .Group(Tween.Scale(broken.transform, _brokenScale * 0.65f, 0.3f, Ease.InQuad))
            .Group(Tween.Alpha(whiteFlash, 0.25f, 0.1f, cycles: 2, cycleMode: CycleMode.Yoyo));

        if (_brokenImage != null)
        {
            _brokenSequence = _brokenSequence.Group(Tween.Alpha(_brokenImage, 0f, 0.3f));
        }

        _brokenSequence = _brokenSequence.ChainCallback(() =>
        {
            broken.SetActive(false);
            // Restoring here means the next break starts from full scale and the original color.
            RestoreBrokenVisual();
        });
        return _brokenSequence;
    }

    private void CacheVisuals()
    {
        if (_visualsCached) return;

        _stampImage = happy.GetComponent<Image>();
        _brokenImage = broken.GetComponent<Image>();
        _happyScale = happy.transform.localScale;
        _brokenScale = broken.transform.localScale;
        if (_brokenImage != null) _brokenColor = _brokenImage.color;
        _visualsCached = true;
    }

    private void RestoreBrokenVisual()
    {
        broken.transform.localScale = _brokenScale;
        if (_brokenImage != null) _brokenImage.color = _brokenColor;
    }

    private void ResetStampVisual()
    {
        CacheVisuals();
        if (_stampSequence.isAlive) _stampSequence.Stop();
        happy.SetActive(false);
        happy.transform.localScale = _happyScale;

        Color flashColor = whiteFlash.color;
        flashColor.a = 0f;
        whiteFlash.color = flashColor;
    }

    private Sequence PlayStampEffect(float delay, bool report = false, System.Action onImpact = null)
    {
        ResetStampVisual();
        // A disabled object cannot show a tween, so it jumps straight to the stamped state.
        if (!isActiveAndEnabled)
        {
            SetHappyImmediately(true);
            return default;
        }

        // Report stamps start at 1.4x the cached scale and normal stamps at 10x, then shrink down
        // to 1x.
        float startScale = report ? 1.4f : _stampScale;
        // The object is active so its scale can be set, but the image stays hidden until the
        // optional delay ends.
        _stampImage.enabled = false;
        happy.SetActive(true);
        happy.transform.localScale = _happyScale * startScale;

        Sequence sequence = Sequence.Create();
        if (delay > 0f) sequence.ChainDelay(delay);

        _stampSequence = sequence
            .ChainCallback(() =>
            {
                _stampImage.enabled = true;
            })
            .Chain(Tween.Scale(
                happy.transform,
                _happyScale * startScale,
                _happyScale,
                report ? 0.18f : _stampDuration,
                Ease.OutBack))
            .ChainCallback(() =>
            {
                // The camera shakes only for normal stamps. onImpact runs at the moment the scale
                // lands, before the flash.
                if (!report && CameraManager.Instance != null)
                    CameraManager.Instance.ShakeCamera(0.01f, 0.3f);
                onImpact?.Invoke();
            })
            .Chain(Tween.Alpha(
                whiteFlash,
                report ? 0.45f : 1f,
                report ? 0.08f : 0.12f,
                Ease.OutSine,
                report ? 2 : 4,
                CycleMode.Yoyo));

        return _stampSequence;
    }

    private void OnDisable()
    {
        // Nothing is cached before the first CacheVisuals call, so there is nothing to restore.
        // Otherwise the visuals snap to the flags, so an interrupted sequence doesn't leave a
        // half-drawn slot.
        if (!_visualsCached) return;
        SetHappyImmediately(blHappy);
        SetBroken(blBroked);
    }
}
