/*
 * A held paint can whose Use event plays its paint particle effect; other events do nothing. Awake
 * tints the particles' start color and the can's second material with painColor.
 */
using UnityEngine;

public class PaintCan : PickupableItem, IInteractable, IPickupable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; } = 0f;
    [SerializeField] private ParticleSystem paintVFX;
    public Color painColor;

    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; } = HoldSocket.Big;
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }

    AudioSource _audioSource;

    private void Awake()
    {
        var main = paintVFX.main;
        // This reads the serialized mainObject's renderer before the next line overwrites
        // mainObject with this object. Index 1 needs that renderer to have at least two materials.
        mainObject.GetComponent<Renderer>().materials[1].color = painColor;
        mainObject = gameObject;
        // Reading material gives this object its own material instance, exposed as
        // instancedMaterial.
        instancedMaterial = mainObject.GetComponent<Renderer>().material;
        _audioSource = GetComponent<AudioSource>();
        // The main module is a handle onto the particle system, so setting startColor on the copy
        // taken in the first line still takes effect.
        main.startColor = painColor;
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        return new InteractionResult { success = true, consumeHeldItem = false, givePlayerItem = null };
    }

    public InteractionResult Using(string eventName)
    {
        if (eventName == "Use")
        {
            paintVFX.Play();
            return new InteractionResult { success = true };
        }
        return default;
    }
}
