/*
 * Shows one outfit at a time by toggling the body and head objects of every entry, activating only
 * those of the selected entry. It also writes a face row to each renderer whose material has
 * _DepressionLine. In automatic mode it subscribes to SceneVariables.Instance.OutfitChanged,
 * follows CurrentOutfitIndex and takes the face row from the game's DepressionVisuals. In manual
 * mode it drops that subscription and uses its own index and row. Synchronize runs on enable, on
 * Start and whenever LateUpdate sees the mode, the manual index or the scene instance change; the
 * face row is written every LateUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives non-player characters the same outfit/body-type system the player uses.
/// Characters normally follow SceneVariables; they can opt into a manual outfit index and face row
/// instead.
/// </summary>
[DisallowMultipleComponent]
public class CharacterOutfit : MonoBehaviour
{
    [Header("Manual settings")]
    [Tooltip("Use the outfit and face row below instead of copying the player.")]
    [SerializeField] private bool manualSettings;
    [Tooltip("Index in this character's Outfits list, starting from 0.")]
    [SerializeField, Min(0)] private int manualOutfitIndex;
    [Tooltip("Face condition row: 0 = normal, 3 = most depressed. Expression animations are preserved.")]
    [SerializeField, Range(0, 3)] private int manualFaceLine;
    // Copied player outfits are always used when this is false.

    [Tooltip("Use the same outfit order as the player, but assign this character's own objects.")]
    [SerializeField] private List<Outfit> outfits = new List<Outfit>();

    /// <summary>
    /// Instance currently subscribed to; null in manual mode, and compared with
    /// SceneVariables.Instance each LateUpdate to notice a replaced instance.
    /// </summary>
    private SceneVariables _scene;
    /// <summary>
    /// Values seen at the last Synchronize, so LateUpdate can detect changes made at runtime or in
    /// the inspector.
    /// </summary>
    private bool _wasManualSettings;
    private int _lastManualOutfitIndex;
    /// <summary>
    /// Cached renderers with a material that has _DepressionLine; null forces a rescan, and an
    /// empty array means there is nothing to write.
    /// </summary>
    private Renderer[] _faceRenderers;
    private MaterialPropertyBlock _faceProperties;
    private static readonly int DepressionLineId = Shader.PropertyToID("_DepressionLine");

    /// <summary>True when at least one usable body type is configured.</summary>
    public bool HasOutfits
    {
        get { return outfits != null && outfits.Exists(IsUsable); }
    }

    /// <summary>
    /// A slot counts only if it has a body or a head object; other slots are skipped by selection
    /// and randomization.
    /// </summary>
    private static bool IsUsable(Outfit outfit)
    {
        return outfit != null && (outfit.bodyObj != null || outfit.headObj != null);
    }

    private void OnEnable()
    {
        Synchronize();
    }

    private void Start()
    {
        // Synchronize again in case SceneVariables was not available yet in OnEnable.
        Synchronize();
    }

    private void LateUpdate()
    {
        if (_wasManualSettings != manualSettings ||
            (manualSettings && _lastManualOutfitIndex != manualOutfitIndex) ||
            (!manualSettings && _scene != SceneVariables.Instance))
        {
            Synchronize();
        }
        ApplyFaceLine();
    }

    /// <summary>Assigns the given outfits only when none are configured, so an explicitly assigned
    /// outfit list is never overwritten.</summary>
    public void ConfigureIfEmpty(List<Outfit> source)
    {
        if (HasOutfits || source == null) return;
        // Copies the list itself, so later additions or removals in the caller's list have no
        // effect here; the face cache is cleared for a rescan.
        outfits = new List<Outfit>(source);
        _faceRenderers = null;
        if (isActiveAndEnabled) Synchronize();
    }

    private void Synchronize()
    {
        _wasManualSettings = manualSettings;
        _lastManualOutfitIndex = manualOutfitIndex;
        // Manual mode resolves to null, which unsubscribes below, so the scene's OutfitChanged no
        // longer overrides the manual outfit.
        SceneVariables scene = manualSettings ? null : SceneVariables.Instance;
        if (_scene != scene)
        {
            // Unsubscribing first keeps the handler from staying attached to an old instance while
            // the new one is subscribed.
            Unsubscribe();
            _scene = scene;
            if (_scene != null) _scene.OutfitChanged += ApplyOutfit;
        }

        // With no usable outfit, nothing is applied and no warning is logged.
        if (manualSettings && HasOutfits) ApplyOutfit(manualOutfitIndex);
        else if (_scene != null && HasOutfits) ApplyOutfit(_scene.CurrentOutfitIndex);
        ApplyFaceLine();
    }

    private void ApplyFaceLine()
    {
        int line;
        if (manualSettings)
        {
            line = Mathf.Clamp(manualFaceLine, 0, 3);
        }
        else
        {
            // In automatic mode the row stays untouched until a player exists.
            if (_scene == null || _scene.player == null) return;
            Transform playerTransform = _scene.player.transform;
            // Skip the player itself and anything parented under it.
            if (transform == playerTransform || transform.IsChildOf(playerTransform)) return;

            DepressionVisuals visuals =
                GameManager.Instance != null ? GameManager.Instance.DepressionVisuals : null;
            if (visuals == null) return;
            line = visuals.DisplayedFaceLine;
        }

        if (_faceRenderers == null)
        {
            var result = new List<Renderer>();
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                foreach (Material material in renderers[i].sharedMaterials)
                {
                    if (material != null && material.HasProperty(DepressionLineId))
                    {
                        result.Add(renderers[i]);
                        break;
                    }
                }
            }
            _faceRenderers = result.ToArray();
        }
        if (_faceRenderers.Length == 0) return;
        if (_faceProperties == null) _faceProperties = new MaterialPropertyBlock();

        for (int i = 0; i < _faceRenderers.Length; i++)
        {
            Renderer face = _faceRenderers[i];
            if (face == null) continue;
            // Reads the renderer's existing block first so its other properties survive; only
            // _DepressionLine is overwritten.
            face.GetPropertyBlock(_faceProperties);
            _faceProperties.SetFloat(DepressionLineId, line);
            face.SetPropertyBlock(_faceProperties);
        }
    }

    private void ApplyOutfit(int index)
    {
        // Whatever index arrives, manual mode substitutes manualOutfitIndex.
        if (manualSettings) index = manualOutfitIndex;
        // An out-of-range or empty slot logs a warning and leaves the current objects as they are.
        if (outfits == null || index < 0 || index >= outfits.Count || !IsUsable(outfits[index]))
        {
            Debug.LogWarning($"CharacterOutfit on '{name}': outfit {index} is not configured.", this);
            return;
        }

        Outfit selected = outfits[index];
        // Every body and head across all entries is set. A part shared with the selected entry
        // stays active, because SetPartActive compares against the selected entry rather than the
        // entry that owns the part.
        foreach (Outfit outfit in outfits)
        {
            if (outfit == null) continue;
            SetPartActive(outfit.bodyObj, selected);
            SetPartActive(outfit.headObj, selected);
        }
    }

    private static void SetPartActive(GameObject part, Outfit selected)
    {
        if (part == null) return;
        bool active = part == selected.bodyObj || part == selected.headObj;
        // SetActive is called only when the state actually changes.
        if (part.activeSelf != active) part.SetActive(active);
    }

    /// <summary>
    /// Single-pass reservoir pick: the k-th usable candidate replaces the current pick with
    /// probability 1/k, so every usable index except currentIndex is equally likely. Example: with
    /// candidates 0, 2 and 3, index 0 survives with 1·1/2·2/3 = 1/3. Returns false with index -1
    /// when no other usable outfit exists.
    /// </summary>
    public bool TryGetDifferentOutfit(int currentIndex, out int index)
    {
        index = -1;
        if (outfits == null) return false;
        int candidateCount = 0;
        for (int i = 0; i < outfits.Count; i++)
        {
            if (i == currentIndex || !IsUsable(outfits[i])) continue;
            if (UnityEngine.Random.Range(0, ++candidateCount) == 0) index = i;
        }
        return index >= 0;
    }

    private void OnDisable()
        => Unsubscribe();

    /// <summary>
    /// Clearing _scene makes the next Synchronize see a difference and subscribe again after
    /// re-enable.
    /// </summary>
    private void Unsubscribe()
    {
        if (_scene != null) _scene.OutfitChanged -= ApplyOutfit;
        _scene = null;
    }
}
