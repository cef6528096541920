/*
 * Drives a full-screen material's "_Strength" and "_DrugStrength" floats from whether alcohol or
 * drug status effects are active on the GameManager. Each frame Update reads the status state and
 * eases two internal levels between 0 and 1, at rates set by the fade durations. It then scales
 * those levels by their maximums and writes them to the material. OnEnable and OnDisable both zero
 * the levels and the material values, so the material does not keep a leftover strength while the
 * component is not running.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class AlcoholScreenEffect : MonoBehaviour
{
    private static readonly int StrengthId = Shader.PropertyToID("_Strength");
    private static readonly int DrugStrengthId = Shader.PropertyToID("_DrugStrength");

    [SerializeField] private StatusEffectDefinition alcoholEffect;
    [SerializeField] private StatusEffectDefinition drugEffect;
    [SerializeField] private StatusEffectDefinition drugSideEffect;
    [Tooltip("The material used by the Alcohol Double Vision full-screen renderer feature.")]
    [SerializeField] private Material screenMaterial;
    [SerializeField][Range(0f, 1f)] private float maximumStrength = 1f;
    [SerializeField][Range(0f, 1f)] private float maximumDrugStrength = 1f;
    [SerializeField][Min(0.01f)] private float fadeInDuration = 0.4f;
    [SerializeField][Min(0.01f)] private float fadeOutDuration = 0.6f;

    private float _strength;
    private float _drugStrength;

    private void OnEnable() => ResetStrength();

    private void Update()
    {
        // Without _Strength nothing at all is written; _DrugStrength is optional and is checked on
        // its own further down.
        if (screenMaterial == null || !screenMaterial.HasProperty(StrengthId)) return;

        GameManager game = GameManager.Instance;
        bool hasAlcohol = alcoholEffect != null && game != null && game.StatusEffects != null
                          && game.StatusEffects.State.Contains(alcoholEffect);
        // The drug side effect counts the same as the drug itself for the drug level.
        bool hasDrug = game != null && game.StatusEffects != null
                       && ((drugEffect != null && game.StatusEffects.State.Contains(drugEffect))
                           || (drugSideEffect != null && game.StatusEffects.State.Contains(drugSideEffect)));
        float target = hasAlcohol ? 1f : 0f;
        float duration = hasAlcohol ? fadeInDuration : fadeOutDuration;
        // The step is deltaTime / duration, so a full fade from 0 to 1 takes about one duration;
        // for example, fadeInDuration 0.4 at 60 fps moves about 0.042 per frame.
        _strength = Mathf.MoveTowards(_strength, target, Time.deltaTime / Mathf.Max(0.01f, duration));
        float drugTarget = hasDrug ? 1f : 0f;
        _drugStrength = Mathf.MoveTowards(_drugStrength, drugTarget, Time.deltaTime
            / Mathf.Max(0.01f, hasDrug ? fadeInDuration : fadeOutDuration));
        float shaderDrugStrength = _drugStrength * maximumDrugStrength;
        // _Strength takes the larger of the scaled alcohol and drug levels, so drugs also drive
        // it; alcohol 0.3 and drug 0.8 with both maxima at 1 writes 0.8.
        screenMaterial.SetFloat(StrengthId, Mathf.Max(_strength * maximumStrength, shaderDrugStrength));
        if (screenMaterial.HasProperty(DrugStrengthId)) screenMaterial.SetFloat(DrugStrengthId, shaderDrugStrength);
    }

    private void OnDisable() => ResetStrength();

    private void ResetStrength()
    {
        _strength = 0f;
        _drugStrength = 0f;
        if (screenMaterial != null && screenMaterial.HasProperty(StrengthId))
            screenMaterial.SetFloat(StrengthId, 0f);
        if (screenMaterial != null && screenMaterial.HasProperty(DrugStrengthId))
            screenMaterial.SetFloat(DrugStrengthId, 0f);
    }
}
