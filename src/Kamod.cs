/*
 * Turns an interaction point into an outfit changer: each successful use moves the player to a
 * different outfit, plays a puff at the player and shakes the camera. EnsurePlayerOutfit finds or
 * adds a CharacterOutfit on the player and seeds it from outfitList when it has none. It runs at
 * Start and again on every use, so a player that appears later is still picked up.
 */
using System.Collections.Generic;
using UnityEngine;

public class Kamod : MonoBehaviour
{
    [Tooltip("Existing player outfit references. Used to configure CharacterOutfit if it has no outfits yet.")]
    public List<Outfit> outfitList = new List<Outfit>();
    [SerializeField] private GameObject _getInteract;

    [SerializeField] private ParticleSystem puffEffect;

    private InteractPoint getPoint;
    private CharacterOutfit _playerOutfit;

    private void Awake()
    {
        // Throws if _getInteract is unassigned or has no InteractPoint.
        getPoint = _getInteract.GetComponent<InteractPoint>();
        getPoint.Setup(ChangeOutfit, null);
    }

    private void Start()
    {
        EnsurePlayerOutfit();
    }

    private bool EnsurePlayerOutfit()
    {
        SceneVariables variables = SceneVariables.Instance;
        if (variables == null || variables.player == null) { return false; }
        if (_playerOutfit == null)
        {
            _playerOutfit = variables.player.GetComponent<CharacterOutfit>();
            if (_playerOutfit == null) { _playerOutfit = variables.player.AddComponent<CharacterOutfit>(); }
        }
        _playerOutfit.ConfigureIfEmpty(outfitList);
        return _playerOutfit.isActiveAndEnabled && _playerOutfit.HasOutfits;
    }

    private InteractionResult ChangeOutfit()
    {
        // Does nothing when there is no player, the outfit component is disabled or empty, or no
        // outfit other than the current index exists.
        if (!EnsurePlayerOutfit() ||
            !_playerOutfit.TryGetDifferentOutfit(SceneVariables.Instance.CurrentOutfitIndex, out int nextOutfit))
        {
            return default;
        }
        SceneVariables.Instance.SetCurrentOutfit(nextOutfit);
        if (puffEffect != null)
        {
            puffEffect.transform.position = SceneVariables.Instance.player.transform.position;
            puffEffect.Play();
        }
        CameraManager.Instance.ShakeCamera(0.5f, 0.3f);
        // The held item is neither consumed nor replaced.
        return new InteractionResult { success = true, consumeHeldItem = false, givePlayerItem = null };
    }
}
