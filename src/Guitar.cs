/*
 * A held guitar that counts strums. Each Use event, at most once per frame and never during a day
 * transition or game over, shakes the camera, plays a random bass clip and spends game time under
 * "GuitarPlay". Dropping it hands the count to the HeldActivityReward, which resets it and may
 * grant happiness. CaptureWorld and RestoreWorld carry the pending count through a save.
 */
using System.Collections.Generic;
using UnityEngine;

public class Guitar : PickupableItem, IInteractable, IPickupable
{
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1f;
    [field: SerializeField] public float baseScore { get; private set; }
    [SerializeField] private List<AudioClip> bassAudio = new();
    [SerializeField] private HeldActivityReward reward = new();

    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; } = HoldSocket.Big;
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }

    private int _playOnGuitar;
    private int _lastUseFrame = -1;

    private AudioSource _audioSource;

    private void Awake()
    {
        mainObject = gameObject;
        instancedMaterial = mainObject.GetComponent<Renderer>().material;
        _audioSource = GetComponent<AudioSource>();
    }

    public InteractionResult Interact(GameObject interactedObj = null)
    {
        return new InteractionResult { success = true, consumeHeldItem = false, givePlayerItem = null };
    }

    public InteractionResult Using(string eventName)
    {
        switch (eventName)
        {
            case "Use": break;
            case "Drop":
                // Finish zeroes the counter even when no reward is given. With the default reward
                // settings (6 uses for the 2x maximum), three strums give a multiplier of 2 × 3/6
                // = 1.
                reward.Finish("GuitarPlay", ref _playOnGuitar);
                return default;
            default: return default;
        }

        // The frame guard makes several Use events arriving in one frame count as a single strum.
        if (_lastUseFrame == Time.frameCount || GameManager.Instance == null ||
            GameManager.Instance.IsDayTransitionActive || GameManager.Instance.IsGameOverActive)
            return default;
        _lastUseFrame = Time.frameCount;
        _playOnGuitar++;
        PlayBass();
        GameManager.Instance.SpendTime("GuitarPlay");

        return new InteractionResult { success = true };
    }

    void PlayBass()
    {
        CameraManager.Instance?.ShakeCamera(0.01f, 0.3f);
        // Without an AudioSource or clips only the camera shake happens. The integer Random.Range
        // excludes its upper bound, so the index stays inside the list.
        if (_audioSource && bassAudio != null && bassAudio.Count > 0)
        {
            _audioSource.PlayOneShot(bassAudio[Random.Range(0, bassAudio.Count)]);
        }
    }

    public void CaptureWorld(WorldSaveState.Item state) => state.guitarUses = _playOnGuitar;
    public void RestoreWorld(WorldSaveState.Item state) => _playOnGuitar = state.guitarUses;
}
