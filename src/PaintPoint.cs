/*
 * Paints a list of renderers with the color of a PaintCan used on this point, and saves and
 * restores those colors. Interact writes the can's color into each listed renderer's property
 * block at materialIndex, then reports time spent and happiness to the game manager. CaptureSave
 * stores as JSON each listed renderer whose block carries a base color, keyed by a transform id.
 * RestoreSave resolves each id and reapplies the color to the same material slot.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

public class PaintPoint : MonoBehaviour, IInteractable, IMorningSaveParticipant
{

    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1;
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float baseScore { get; private set; }
    
    public Material instancedMaterial { get; private set; }
    [SerializeField] private List<Renderer> objToPainting = new();
    
    [SerializeField] private int materialIndex = 0;
    
    private MaterialPropertyBlock _propertyBlock;
    /// <summary>
    /// Property id is cached once and shared by all instances, so the name is not hashed per call.
    /// </summary>
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    private void Awake()
    {
        // Reading .material gives this renderer its own material instance; painting itself goes
        // through property blocks and does not change it.
        instancedMaterial = mainObject.GetComponent<Renderer>().material;
        _propertyBlock = new MaterialPropertyBlock();
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        // A null argument means no can was used, so nothing is painted, spent or rewarded; a
        // non-null object must carry a PaintCan component.
        if (interactedObj != null)
        {
            Color needPaint = interactedObj.GetComponent<PaintCan>().painColor;
            PaintObjects(needPaint);
            
            GameManager.Instance.SpendTime("WallPainting");
            GameManager.Instance.TryGetHappyById("WallPainting");
        }

        return new InteractionResult();
    }

    public void FadeInteract(bool fade)
    {
        if (fade)
        {
            gameObject.tag = "Untagged";
        }
        else
        {
            gameObject.tag = "Interactable";
        }
    }

    
    private void PaintObjects(Color color)
    {
        foreach (var rend in objToPainting)
        {
            // Reading the existing block first keeps other overrides already on that slot, so only
            // the base color changes.
            rend.GetPropertyBlock(_propertyBlock, materialIndex);
            _propertyBlock.SetColor(BaseColor, color);
            rend.SetPropertyBlock(_propertyBlock, materialIndex);
        }
    }
    
    public string SaveKey => SaveKeys.For(this);

    public int SaveOrder => 130;

    [Serializable]
    private sealed class SaveData
    {
        public List<PaintedSurface> surfaces = new();
    }

    [Serializable]
    private sealed class PaintedSurface
    {
        public string renderer;
        public int slot;
        public Color color;
    }

    public string CaptureSave()
    {
        var data = new SaveData();
        var block = new MaterialPropertyBlock();
        foreach (var renderer in objToPainting)
        {
            // Destroyed or unassigned entries are skipped; renderers never painted have no base
            // color in their block and are left out of the save.
            if (renderer == null) continue;
            renderer.GetPropertyBlock(block, materialIndex);
            if (block.HasColor(BaseColor))
            {
                data.surfaces.Add(new PaintedSurface
                {
                    renderer = WorldSaveState.TransformId(renderer.transform),
                    slot = materialIndex,
                    color = block.GetColor(BaseColor)
                });
            }
        }
        return JsonUtility.ToJson(data);
    }

    public void RestoreSave(string json)
    {
        // Created here in case restore runs while the block is still null.
        _propertyBlock ??= new MaterialPropertyBlock();
        foreach (var paintedSurface in JsonUtility.FromJson<SaveData>(json).surfaces)
        {
            var target = WorldSaveState.FindTransform(paintedSurface.renderer);
            var renderer = target != null ? target.GetComponent<Renderer>() : null;
            // An id that no longer resolves to a renderer fails the whole restore instead of being
            // skipped.
            if (renderer == null) throw new InvalidOperationException("Saved painted surface is unavailable: " + paintedSurface.renderer);
            renderer.GetPropertyBlock(_propertyBlock, paintedSurface.slot);
            _propertyBlock.SetColor(BaseColor, paintedSurface.color);
            renderer.SetPropertyBlock(_propertyBlock, paintedSurface.slot);
        }
    }
}
