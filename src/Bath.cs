/*
 * Runs a timed bath in one of three modes: a plain shower, a foam bath, or a foam bath taken with
 * a held alcohol item. The foam modes draw on a saved count of foam uses, which refill bottles
 * raise. StartBath checks the request, takes control away from the player and shows the bath
 * dummy, then starts WashSequence. WashSequence pays the bath's rewards at a set moment through
 * CommitBath, fades out and back in, then hands the scene back through RestoreScene. The _busy and
 * _committed flags are shared by these steps, so that CancelBath, called from Update, OnDisable or
 * RestoreSave, can end a bath early and return an unpaid drink.
 */
using System.Collections;
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One real bath interaction with optional foam and optional narcotics.
/// Every enabled route ends with the same fade, reward and clean state.
/// </summary>
public class Bath : MonoBehaviour, IMorningSaveParticipant
{
    [Header("Interaction")]
    [SerializeField] private InteractPoint interactPoint;
    [SerializeField] private InteractPoint bubblePoint;
    /// <summary>
    /// Takes a held item, which must be an Alcohol that matches this point's interaction type.
    /// </summary>
    [SerializeField] private InteractPoint alcoholPoint;
    [SerializeField] private InteractPoint refillPoint;
    [SerializeField] private PlayerVisual playerVisual;
    [SerializeField] private GameObject dummy;
    [SerializeField] private Animator dummyAnimator;
    [Tooltip("Animator bool for the ordinary shower.")]
    [SerializeField] private string washAnimationState;
    /// <summary>
    /// Set for both foam modes; washAnimationState is set only for the shower.
    /// </summary>
    [SerializeField] private string bubbleAnimationState = "blBathBubble";
    [SerializeField] private Transform drinkSocket;
    /// <summary>
    /// Bottle i is shown while i &lt; foamUses, so with three bottles and foamUses 2, only the
    /// first two show.
    /// </summary>
    [SerializeField] private GameObject[] bottleVisuals;

    [Header("Foam supply — one bottle per bath")]
    [SerializeField, Min(0)] private int foamUses = 2;
    /// <summary>
    /// Passed to the drink's consumption and to the BubbleBath happiness roll, but only in alcohol
    /// mode.
    /// </summary>
    [SerializeField, Min(0f)] private float alcoholBathChanceMultiplier = 2f;

    [Header("Effects")]
    [SerializeField] private ParticleSystem puffEffect;
    [SerializeField] private ParticleSystem showerEffect;
    [SerializeField] private GameObject water;
    [SerializeField] private GameObject foam;
    [SerializeField] private GameObject censorship;
    [SerializeField] private Image fadeImage;

    [Header("Audio")]
    [SerializeField] private AudioSource showerSource;
    [SerializeField] private AudioSource bubbleSource;
    [SerializeField] private CharacterAudio bathAudio;

    [SerializeField, Min(0f)] private float showerDuration = 4f;
    /// <summary>
    /// Clamped into 0..showerDuration: with 4 and 2 the reward comes at 2 s and the fade 2 s later,
    /// while with 4 and 6 it comes at 4 s and the fade follows at once.
    /// </summary>
    [SerializeField, Min(0f)] private float rewardAtSeconds = 2f;
    [SerializeField, Min(0.01f)] private float fadeDuration = 0.8f;
    [SerializeField, Min(0f)] private float blackScreenHold = 0.3f;
    /// <summary>
    /// Order does not matter, since StartBath sorts and clamps both ends.
    /// </summary>
    [SerializeField] private Vector2 showerPitchRange = new Vector2(0.95f, 1.05f);
    [SerializeField] private string finishSoundId = "WashEnd";

    [Header("Status effects")]
    [SerializeField] private StatusEffectDefinition tiredEffect;
    [Tooltip("Applied after a committed foam bath, including the alcohol variant. Defaults to Resources/StatusEffects/BathFreshness when unassigned; duration and bonuses belong to the status asset.")]
    [SerializeField] private StatusEffectDefinition freshnessEffect;

    private enum Mode { Shower, Foam, Alcohol }
    /// <summary>
    /// Kept after a bath ends; SetBathVisuals reads it while hiding visuals.
    /// </summary>
    private Mode _mode;
    private Tween _fadeTween;
    private PlayerController _playerController;
    /// <summary>
    /// Records whether input and movement were on before the bath, so only those get switched back
    /// on.
    /// </summary>
    private bool _restoreMovement, _restoreInput;
    /// <summary>
    /// _busy runs from StartBath to RestoreScene, and _committed is set once rewards are paid;
    /// CancelBath returns the drink only while _committed is false.
    /// </summary>
    private bool _busy, _committed;
    private Alcohol _drink;
    private PlayerInteractActive _hands;
    /// <summary>
    /// Saved enabled states, matched to _drinkColliders by index, so CancelBath can restore them.
    /// </summary>
    private Collider[] _drinkColliders;
    private bool[] _colliderStates;
    private Vector3 _drinkScale;

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 110;
    /// <summary>
    /// Only the foam count is saved; a bath in progress is not.
    /// </summary>
    public string CaptureSave() => JsonUtility.ToJson(new SaveData { foam = foamUses });
    public void RestoreSave(string json)
    {
        // Stopping the coroutine first keeps a pending commit from spending foam out of the
        // restored count.
        CancelBath();
        foamUses = Mathf.Max(0, JsonUtility.FromJson<SaveData>(json).foam);
        RefreshSupplyAndPoints();
    }
    [System.Serializable] private sealed class SaveData { public int foam; }

    void Awake()
    {
        if (freshnessEffect == null)
            freshnessEffect = Resources.Load<StatusEffectDefinition>("StatusEffects/BathFreshness");

        if (interactPoint != null)
            interactPoint.Setup(() => StartBath(Mode.Shower));
        if (bubblePoint != null)
            bubblePoint.Setup(() => StartBath(Mode.Foam));
        if (alcoholPoint != null)
            alcoholPoint.Setup(null,
                item => StartBath(Mode.Alcohol, item));
        if (refillPoint != null)
            refillPoint.Setup(null, Refill);

        if (dummyAnimator == null && dummy != null)
            dummyAnimator = dummy.GetComponentInChildren<Animator>(true);

        // _mode still holds its default of Shower here, so the foam and censorship objects are
        // simply switched off.
        SetBathVisuals(false);
        RefreshSupplyAndPoints();
    }

    void OnEnable()
    {
        RefreshSupplyAndPoints();
    }

    private InteractionResult Refill(GameObject item)
    {
        if (_busy || !isActiveAndEnabled || item == null ||
            !item.TryGetComponent(out BathFoamBottle bottle) ||
            !InteractionRules.Matches(refillPoint.reqInteractType, bottle.usingInteractType, true)) return default;
        // The bottle is consumed before the count rises, so a bottle that refuses adds nothing.
        if (!bottle.TryConsume()) return default;
        foamUses++;
        RefreshSupplyAndPoints();
        if (puffEffect != null) puffEffect.Play(true);
        return new InteractionResult { success = true, consumeHeldItem = true };
    }

    private InteractionResult StartBath(Mode mode, GameObject item = null)
    {
        GameManager manager = GameManager.Instance;
        // Foam and alcohol baths need at least one foam use, while the shower needs none.
        if (_busy || !isActiveAndEnabled || manager == null || manager.IsGameOverActive ||
            manager.IsDayTransitionActive || (mode != Mode.Shower && foamUses <= 0) ||
            playerVisual == null || dummy == null || fadeImage == null || SceneVariables.Instance == null ||
            SceneVariables.Instance.player == null) return default;

        if (mode == Mode.Alcohol)
        {
            if (item == null || drinkSocket == null || !item.TryGetComponent(out Alcohol alcohol) ||
                !InteractionRules.Matches(alcoholPoint.reqInteractType, alcohol.usingInteractType, true) ||
                !alcohol.CanConsumeInContext)
                return default;
            PlayerInteractActive hands = SceneVariables.Instance.player.GetComponent<PlayerInteractActive>();
            // The drink is moved into the socket; if that fails, nothing has been changed yet.
            if (hands == null || !hands.TryTransferHeldItem(item, drinkSocket))
                return default;
            _drink = alcohol;
            _hands = hands;
            // CancelBath writes this scale back after unparenting the drink.
            _drinkScale = item.transform.localScale;
            _drinkColliders = item.GetComponentsInChildren<Collider>(true);
            _colliderStates = new bool[_drinkColliders.Length];
            // Colliders stay off while the drink sits in the socket.
            for (int i = 0; i < _drinkColliders.Length; i++)
            {
                _colliderStates[i] = _drinkColliders[i].enabled;
                _drinkColliders[i].enabled = false;
            }
        }

        _mode = mode;
        _busy = true;
        _committed = false;
        // Read before Disable so that RestoreScene knows whether to switch input back on.
        _restoreInput = InputManager.Controls.Player.enabled;
        InputManager.Controls.Player.Disable();
        _playerController = SceneVariables.Instance.player.GetComponent<PlayerController>();
        _restoreMovement = _playerController != null && _playerController.enabled;
        if (_restoreMovement) _playerController.enabled = false;
        // With _busy set, every point fades and loses its collider, which blocks a second bath or
        // a refill mid-sequence.
        RefreshSupplyAndPoints();
        if (puffEffect != null) puffEffect.Play(true);
        playerVisual.SetMeshVisibility(false);
        SetBathVisuals(true);
        if (dummyAnimator != null && dummyAnimator.runtimeAnimatorController != null)
        {
            // Rebind resets the animator to the controller's first state with bools at
            // false; Update(0) applies that immediately without advancing time.
            dummyAnimator.Rebind();
            dummyAnimator.Update(0f);
            if (!string.IsNullOrWhiteSpace(washAnimationState))
                dummyAnimator.SetBool(washAnimationState, mode == Mode.Shower);
            if (!string.IsNullOrWhiteSpace(bubbleAnimationState))
                dummyAnimator.SetBool(bubbleAnimationState, mode != Mode.Shower);
        }
        if (mode == Mode.Shower && showerSource != null && showerSource.clip != null)
        {
            // Sorted and clamped to 0.01..3, so (1.05, 0.95) gives 0.95..1.05 and (0, 5) gives
            // 0.01..3.
            float min = Mathf.Clamp(Mathf.Min(showerPitchRange.x, showerPitchRange.y), .01f, 3f);
            float max = Mathf.Clamp(Mathf.Max(showerPitchRange.x, showerPitchRange.y), min, 3f);
            showerSource.pitch = Random.Range(min, max);
            showerSource.loop = true;
            showerSource.Play();
        }
        else if (mode != Mode.Shower && bubbleSource != null) bubbleSource.Play();
        StartCoroutine(WashSequence());
        // Only alcohol mode tells the caller that the held item was used.
        return mode == Mode.Alcohol ? new InteractionResult { success = true, consumeHeldItem = true } : default;
    }

    private IEnumerator WashSequence()
    {
        float duration = Mathf.Max(0f, showerDuration);
        float rewardTime = Mathf.Clamp(rewardAtSeconds, 0f, duration);
        yield return new WaitForSeconds(rewardTime);
        // The commit checks its conditions again because they can change during the wait; on
        // failure the bath is cancelled and the drink returned.
        if (!CommitBath()) { CancelBath(); yield break; }

        yield return new WaitForSeconds(duration - rewardTime);
        // Visuals and audio are swapped only once the screen is fully black, after this tween.
        _fadeTween = Tween.Alpha(fadeImage, 1f, Mathf.Max(.01f, fadeDuration), Ease.InOutSine);
        yield return _fadeTween.ToYieldInstruction();
        StopBathAudio();
        if (bathAudio != null) bathAudio.PlayCharacterSound(finishSoundId);
        SetBathVisuals(false);
        playerVisual.SetMeshVisibility(true);
        yield return new WaitForSeconds(Mathf.Max(0f, blackScreenHold));
        _fadeTween = Tween.Alpha(fadeImage, 0f, Mathf.Max(.01f, fadeDuration), Ease.InOutSine);
        yield return _fadeTween.ToYieldInstruction();
        // Gameplay restore is judged at the end, after the fades.
        RestoreScene(CanRestoreGameplay);
    }

    private bool CommitBath()
    {
        GameManager manager = GameManager.Instance;
        // The same checks as StartBath are run again, plus checks that the drink still exists and
        // can still be consumed.
        if (!_busy || _committed || manager == null || manager.IsGameOverActive ||
            manager.IsDayTransitionActive || (_mode != Mode.Shower && foamUses <= 0) ||
            (_mode == Mode.Alcohol && (_drink == null || !_drink.CanConsumeInContext))) return false;
        _committed = true;
        // Foam is taken before the drink is consumed and given back if consumption fails.
        if (_mode != Mode.Shower) foamUses--;
        if (_mode == Mode.Alcohol)
        {
            // In alcohol mode, consuming the drink stands in for SpendTime.
            if (!_drink.ConsumeInContext(
                    "BubbleBath",
                    alcoholBathChanceMultiplier))
            {
                foamUses++;
                _committed = false;
                return false;
            }
            // Cleared so that later cleanup does not touch a drink already consumed.
            _drink = null;
        }
        else manager.SpendTime(_mode == Mode.Shower ? "WashInBath" : "BubbleBath");
        if (_mode != Mode.Shower)
        {
            // Only the foam modes mark this action and roll the BubbleBath happiness here.
            SceneVariables.Instance.MarkTodayAction("WashInBath");
            manager.TryGetHappyById(
                "BubbleBath",
                _mode == Mode.Alcohol ? alcoholBathChanceMultiplier : 1f);
        }
        // Tiredness is removed in every mode, while freshness is applied only after foam baths.
        manager.RemoveStatusEffect(tiredEffect);
        if (_mode != Mode.Shower) manager.ApplyStatusEffect(freshnessEffect);
        RefreshSupplyAndPoints();
        return true;
    }

    private void SetBathVisuals(bool active)
    {
        if (dummy != null) dummy.SetActive(active);
        if (water != null) water.SetActive(active);
        // Foam shows only in the foam modes, and censorship only in the shower.
        if (foam != null) foam.SetActive(active && _mode != Mode.Shower);
        if (censorship != null) censorship.SetActive(active && _mode == Mode.Shower);
        if (showerEffect != null)
        {
            if (active && _mode == Mode.Shower) showerEffect.Play(true);
            else showerEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    private void RefreshSupplyAndPoints()
    {
        if (bottleVisuals != null)
            for (int i = 0; i < bottleVisuals.Length; i++)
                if (bottleVisuals[i] != null) bottleVisuals[i].SetActive(i < foamUses);
        SetPoint(interactPoint, !_busy);
        SetPoint(refillPoint, !_busy);
        // Foam points also close when no uses remain.
        SetPoint(bubblePoint, !_busy && foamUses > 0);
        SetPoint(alcoholPoint, !_busy && foamUses > 0);
    }

    private static void SetPoint(InteractPoint point, bool available)
    {
        if (point == null) return;
        // Fades the prompt and toggles the point's collider, when it has one, to match.
        point.FadeInteract(!available);
        if (point.TryGetComponent(out Collider collider)) collider.enabled = available;
    }

    /// <summary>
    /// Gameplay is handed back only while the scene is loaded, the global controls are on, and
    /// there is no game over or day change.
    /// </summary>
    private bool CanRestoreGameplay => gameObject.scene.isLoaded &&
        InputManager.Controls.Global.enabled && GameManager.Instance != null &&
        !GameManager.Instance.IsGameOverActive && !GameManager.Instance.IsDayTransitionActive;

    private void StopBathAudio()
    {
        if (showerSource != null) showerSource.Stop();
        if (bubbleSource != null) bubbleSource.Stop();
    }

    private void RestoreScene(bool restoreGameplay)
    {
        _busy = false;
        if (_fadeTween.isAlive) _fadeTween.Stop();
        StopBathAudio();
        SetBathVisuals(false);
        // Without a restore, the bath visuals are hidden, but the player mesh, the fade alpha,
        // movement and input are left as they are.
        if (restoreGameplay)
        {
            if (playerVisual != null) playerVisual.SetMeshVisibility(true);
            if (fadeImage != null)
            {
                Color color = fadeImage.color;
                color.a = 0f;
                fadeImage.color = color;
            }
            if (_restoreMovement && _playerController != null) _playerController.enabled = true;
            if (_restoreInput)
            {
                // A short use block stops the key that was held from acting right after control
                // returns.
                InputManager.BlockUseFor(.2f);
                InputManager.EnablePlayerControls();
            }
        }
        // Cleared in both branches so that the next bath starts fresh.
        _restoreMovement = _restoreInput = false;
        _hands = null;
        _drink = null;
        _drinkColliders = null;
        _colliderStates = null;
        RefreshSupplyAndPoints();
    }

    // The alcohol must not disappear when a bath ends without payment: return it
    // to the player's hand, or drop it into the world when that is not possible.
    private void CancelBath()
    {
        // Does nothing when idle, so OnDisable and RestoreSave are harmless outside a bath.
        if (!_busy) return;
        // Also stops a fade midway; RestoreScene then stops its tween.
        StopAllCoroutines();
        if (!_committed && _drink != null)
        {
            GameObject go = _drink.gameObject;
            for (int i = 0; _drinkColliders != null && i < _drinkColliders.Length; i++)
                if (_drinkColliders[i] != null) _drinkColliders[i].enabled = _colliderStates[i];
            // Unparented while keeping its world position, then given back the scale saved at
            // pickup.
            go.transform.SetParent(null, true);
            go.transform.localScale = _drinkScale;
            go.SetActive(true);
            // Goes back into the player's hands; failing that, it is made interactable and falls
            // under gravity.
            if (_hands == null || !_hands.TryReceiveItem(go))
            {
                go.tag = "Interactable";
                if (go.TryGetComponent(out Rigidbody body))
                {
                    body.isKinematic = false;
                    body.useGravity = true;
                    body.interpolation = RigidbodyInterpolation.Interpolate;
                }
            }
        }
        RestoreScene(CanRestoreGameplay);
    }

    void Update()
    {
        // A game over or day change ends the bath at once; after commit, the drink has already
        // been consumed and is not returned.
        if (_busy && (GameManager.Instance == null ||
            GameManager.Instance.IsGameOverActive || GameManager.Instance.IsDayTransitionActive))
            CancelBath();
    }
    void OnDisable() { CancelBath(); }
}
