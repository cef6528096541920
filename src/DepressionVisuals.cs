/*
 * Drives the depressed look from happiness: a face line from 0 to 3 written to each face
 * renderer's _DepressionLine through a property block, and the weight of a post-processing Volume.
 * ApplyState sets both from the strongest happiness category; LateUpdate adds one face line during
 * sleep deprivation and fades the Volume out over suppressionFadeDuration while the
 * anti-depression effect is active. EnterGameOver freezes the face line and switches the Volume
 * off.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class DepressionVisuals : MonoBehaviour
{
    [SerializeField] private Renderer[] faceRenderers;
    [SerializeField] private Volume depressionVolume;
    [SerializeField, Min(0.01f)] private float suppressionFadeDuration = 0.5f;
    [SerializeField] private StatusEffectDefinition antiDepressEffect;
    [SerializeField] private StatusEffectDefinition sleepDeprivationEffect;

    private MaterialPropertyBlock _propertyBlock;
    private int _currentLine;
    /// <summary>
    /// Face line last written, returned unchanged after game over.
    /// </summary>
    private int _lastDisplayedLine;
    private float _baseDepression;
    /// <summary>
    /// Share from 0 to 1 of the depression weight removed by the anti-depression effect.
    /// </summary>
    private float _suppression;
    private bool _hasState;
    private bool _gameOver;

    private static readonly int DepressionLineId = Shader.PropertyToID("_DepressionLine");

    public int DisplayedFaceLine
    {
        get
        {
            if (_gameOver) return _lastDisplayedLine;
            var gameManager = GameManager.Instance;
            var sleepDeprived = sleepDeprivationEffect != null && gameManager != null &&
                                gameManager.StatusEffects != null &&
                                gameManager.StatusEffects.State.Contains(sleepDeprivationEffect);
            // Sleep deprivation worsens the face by one step, clamped to the worst line, 3.
            return Mathf.Clamp(_currentLine + (sleepDeprived ? 1 : 0), 0, 3);
        }
    }

    public void EnterGameOver()
    {
        _lastDisplayedLine = DisplayedFaceLine;
        _gameOver = true;
        if (depressionVolume != null)
        {
            depressionVolume.weight = 0f;
            depressionVolume.enabled = false;
        }
    }

    public void ApplyState(int maxHappyPoints, int happyPointsCap)
    {
        if (_gameOver) return;
        var cap = Mathf.Max(0, happyPointsCap);
        var strongestCategory = Mathf.Clamp(maxHappyPoints, 0, cap);
        float depression;
        if (cap == 0)
        {
            _currentLine = 3;
            depression = 1f;
        }
        else
        {
            var penalty = cap - strongestCategory;
            _currentLine = strongestCategory >= 5
                ? 0
                : strongestCategory >= 3
                    ? 1
                    : strongestCategory == 2
                        ? 2
                        : 3;
            // With cap 10 and strongest 4, penalty 6 gives 6/9, about 0.67; strongest at the cap
            // gives 0, and 0 or 1 forces full depression.
            depression = strongestCategory <= 1 ? 1f : Mathf.Clamp01((float)penalty / (cap - 1));
        }

        ApplyFaceLine();
        _baseDepression = depression;
        _hasState = true;
        ApplyVolumeWeight();
    }

    private void LateUpdate()
    {
        if (_gameOver) return;
        ApplyFaceLine();
        var gameManager = GameManager.Instance;
        var antiDepressActive = antiDepressEffect != null && gameManager != null &&
                                gameManager.StatusEffects != null &&
                                gameManager.StatusEffects.State.Contains(antiDepressEffect);
        // Moves at 1/suppressionFadeDuration per second, so with 0.5 seconds suppression goes from
        // 0 to 1 in half a second.
        _suppression = Mathf.MoveTowards(
            _suppression,
            antiDepressActive ? 1f : 0f,
            Time.deltaTime / Mathf.Max(0.01f, suppressionFadeDuration));
        ApplyVolumeWeight();
    }

    private void OnDisable()
    {
        if (_gameOver) return;
        // Clears suppression so the Volume holds the full base weight while this component is
        // disabled.
        _suppression = 0f;
        ApplyVolumeWeight();
    }

    private void ApplyVolumeWeight()
    {
        // Until ApplyState has run once, the Volume weight is left untouched.
        if (_hasState && depressionVolume != null)
            depressionVolume.weight = _baseDepression * (1f - _suppression);
    }

    private void ApplyFaceLine()
    {
        var lineValue = DisplayedFaceLine;
        _lastDisplayedLine = lineValue;
        if (faceRenderers == null)
            return;

        _propertyBlock ??= new MaterialPropertyBlock();

        foreach (var faceRenderer in faceRenderers)
        {
            if (faceRenderer == null)
                continue;

            // Reads the renderer's current block first so other properties set on it are kept.
            faceRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetFloat(DepressionLineId, lineValue);
            faceRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
