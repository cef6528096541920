/*
 * Handles the player's use, drop and smartphone input. It checks that input against an item held
 * in one of two hand sockets and against the target that _interact tracks, and it fires Animator
 * triggers and parameters. A use press does one of three things: it fills the target's interaction
 * points through TryingUse, it applies the held item directly, or it starts an animated solo use
 * whose animator state arrives through SoloUseStateEntered and SoloUseStateExited. Animation
 * events then finish the action, and animator states whose events were already handled are
 * suppressed until the animator leaves them. LateUpdate clears action flags once no event-bearing
 * clip is still playing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using DebugLogger = UnityEngine.Debug;

public class PlayerInteractActive : MonoBehaviour
{
    [SerializeField] PlayerInteract _interact;
    [SerializeField] PlayerData _playerData;
    [SerializeField] Animator _animator;
    [SerializeField] CharacterAudio characterAudio;
    /// <summary>
    /// Added to the target's currentInteractPoints on each counted press, after being multiplied by
    /// GameManager's InteractionPowerMultiplier.
    /// </summary>
    [SerializeField] float playerInteractPower = 1f;
    /// <summary>
    /// Used both as the forward push and as the upward push of the impulse in DropItem.
    /// </summary>
    [SerializeField] float forcePower = 3f;
    /// <summary>
    /// Passed to InputManager.BlockUseFor after a successful interaction and after every pickup.
    /// </summary>
    [SerializeField, Min(0f)] float successfulInteractionCooldown = 0.2f;
    /// <summary>
    /// Frame on which the current use, drop or solo use began, or -1 when none is pending;
    /// RecoverInterruptedItemAction waits until at least two frames after it.
    /// </summary>
    private int _itemActionStartedFrame = -1;
    /// <summary>
    /// Stays -1 until SoloUseStateEntered reports the layer of the solo-use state.
    /// </summary>
    private int _soloUseLayer = -1;
    bool _isUsing;
    bool _isDropping;
    bool _isSoloUsing;
    GameObject _soloUseItem;
    string _soloUseTrigger;
    int _soloUseStateHash;
    bool _soloUseAllowsCombo;
    /// <summary>
    /// Set when a combo retrigger has been sent, so SoloUseStateEntered accepts a re-entry on the
    /// same layer.
    /// </summary>
    bool _soloUseQueued;
    /// <summary>
    /// Set by SoloUseStateExited and acted on in LateUpdate, so the solo-use state is cleared after
    /// the animation callbacks of that frame.
    /// </summary>
    bool _soloUseExitPending;
    /// <summary>
    /// True when the solo-use animation was started from OnUse against a world target, so clearing
    /// it must also release the PlayerData interaction fields.
    /// </summary>
    bool _soloUseTargetsWorld;
    bool _useEventsSuspended;
    /// <summary>
    /// Pairs of layer and fullPathHash whose action events were already handled or cancelled; while
    /// the list is non-empty, every action event is ignored.
    /// </summary>
    private readonly List<(int layer, int stateHash)> _suppressedStates =
        new List<(int layer, int stateHash)>();
    bool _phoneOpening;
    /// <summary>
    /// Lets onAnimationEvent act on at most one event per frame.
    /// </summary>
    int _lastEventFrame = -1;

    bool UseEventsBlocked => _useEventsSuspended || _suppressedStates.Count > 0;

    [Header("Inventory")]
    [SerializeField] GameObject _smallSocket;
    [SerializeField] GameObject _bigSocket;

    /// <summary>
    /// Prefers the big socket whenever it holds a child; otherwise the small socket is used, even
    /// when it is empty.
    /// </summary>
    Transform ActiveSocket => _bigSocket.transform.childCount > 0
        ? _bigSocket.transform : _smallSocket.transform;

    bool HasItemInHand => _smallSocket.transform.childCount > 0 || _bigSocket.transform.childCount > 0;
    public bool IsHoldingItem => HasItemInHand;
    public bool IsUsingItem => _isUsing || _isSoloUsing || _isDropping;
    /// <summary>
    /// True only while the phone animation is pending and none of the conditions that Update uses
    /// to close it hold.
    /// </summary>
    public bool IsOpeningSmartphone =>
        _phoneOpening
        && !HasItemInHand
        && !UseEventsBlocked
        && InputManager.CanOpenSmartphone;
    GameObject ItemInHand => ActiveSocket.childCount > 0
        ? ActiveSocket.GetChild(0).gameObject : null;
    static readonly int InteractionSpeedId = Animator.StringToHash("InteractionSpeed");

    private void OnEnable()
    {
        InputManager.Controls.Player.Use.performed += OnUse;
        InputManager.Controls.Player.Drop.performed += OnDrop;
        InputManager.Controls.Player.Smartphone.performed += OnOpenPhone;
    }

    private void OnDisable()
    {
        // Closes a pending phone animation and cancels pending actions while still subscribed, so
        // nothing is left half-started after the component is disabled.
        if (_phoneOpening) CloseSmartPhoneAnimation();
        ClearPendingItemActions();
        InputManager.Controls.Player.Use.performed -= OnUse;
        InputManager.Controls.Player.Drop.performed -= OnDrop;
        InputManager.Controls.Player.Smartphone.performed -= OnOpenPhone;
    }

    void Update()
    {
        // Cancels the phone animation as soon as an item is held, phone opening is disallowed, or
        // events are blocked.
        if (_phoneOpening)
            if (HasItemInHand || !InputManager.CanOpenSmartphone || UseEventsBlocked)
                CloseSmartPhoneAnimation();
        _animator.SetFloat(InteractionSpeedId,
            GameManager.Instance.InteractionSpeedMultiplier);
    }

    void LateUpdate()
    {
        // Iterates backwards because entries are removed inside the loop.
        for (var i = _suppressedStates.Count - 1; i >= 0; i--)
        {
            var state = _suppressedStates[i];
            var current = _animator.GetCurrentAnimatorStateInfo(state.layer)
                .fullPathHash == state.stateHash;
            var transitioning = _animator.IsInTransition(state.layer)
                && _animator.GetNextAnimatorStateInfo(state.layer).fullPathHash == state.stateHash;
            // An entry is dropped once its state is neither the current state nor the transition
            // target on its layer; for example, after layer 1 leaves recorded state A for state B,
            // the entry for A disappears and events can fire again.
            if (!current && !transitioning) _suppressedStates.RemoveAt(i);
        }
        // Solo-use exit is processed here instead of in the exit callback, after the animation
        // callbacks for the frame have run.
        if (_soloUseExitPending) ClearSoloUse();
        RecoverInterruptedItemAction();
    }

    void RecoverInterruptedItemAction()
    {
        // Returns when nothing is pending, the game is paused, or the animator is unavailable. It
        // also returns while the frame is no later than start + 1, so a trigger set on frame 100
        // is first checked on frame 102.
        if ((!IsUsingItem && _itemActionStartedFrame < 0)
            || Time.timeScale <= 0f || _animator == null
            || !_animator.isActiveAndEnabled
            || Time.frameCount <= _itemActionStartedFrame + 1) return;
        // A solo use whose state was never entered, and whose item is gone or was swapped, is
        // cancelled at once instead of waiting on clips.
        if (_isSoloUsing && _soloUseLayer < 0
            && (_soloUseItem == null || ItemInHand != _soloUseItem))
        {
            RememberCurrentActionStates();
            ClearPendingItemActions();
            return;
        }
        // Any layer that is mid-transition or playing a clip with an item-action event keeps the
        // action alive; only when every layer is idle are the pending flags cleared.
        for (var layer = 0; layer < _animator.layerCount; layer++)
        {
            if (_animator.IsInTransition(layer)
                || HasItemActionEvents(_animator.GetCurrentAnimatorClipInfo(layer))) return;
        }
        ClearPendingItemActions();
    }

    /// <summary>
    /// Returns true if any clip carries an event calling onAnimationEvent, AnimationUse or
    /// AnimationDrop; ActivateSmartPhoneUI is not counted here, unlike in RememberActionState.
    /// </summary>
    static bool HasItemActionEvents(AnimatorClipInfo[] clips)
    {
        foreach (var clipInfo in clips)
        {
            if (clipInfo.clip == null) continue;
            foreach (var animationEvent in clipInfo.clip.events)
                if (animationEvent.functionName == "onAnimationEvent"
                    || animationEvent.functionName == "AnimationUse"
                    || animationEvent.functionName == "AnimationDrop") return true;
        }
        return false;
    }

    public void OnUse(InputAction.CallbackContext context)
    {
        // Gate order matters: blocked events and global blocks come first, then the performed
        // phase, then the local action state.
        if (UseEventsBlocked || InputManager.IsUseBlocked) return;
        if (GameManager.Instance != null && GameManager.Instance.WaitingForWorldFatigue)
            return;
        if (!context.performed) return;

        if (_isDropping) return;
        // During a solo use, a press can only queue a combo retrigger.
        if (_isSoloUsing) { TryQueueSoloUse(); return; }
        if (_isUsing) return;

        var obj = _interact.objToInteract;
        // A target that fails IsValidTarget is handled as no target, which routes a held item to
        // its solo use.
        if (!IsValidTarget(obj)) obj = null;

        if (HasItemInHand && obj == null) { HandItemUseAlone(); return; }
        if (obj == null || obj.cooldown > 0) return;

        if (obj.interactableObj.TryGetComponent<IInteractable>(out var usable))
        {
            // An AnyHeldItem target is filled directly on every press, with no animation. Progress
            // resets when the held item differs from the one that built it; for example, points
            // built while holding item A drop to 0 once item B is used.
            if (obj.requireInteract == InteractionType.AnyHeldItem)
            {
                if (obj.progressHeldItem != ItemInHand)
                {
                    obj.currentInteractPoints = 0f;
                    obj.progressHeldItem = ItemInHand;
                }
                if (TryingUse(obj, usable))
                {
                    obj.progressHeldItem = null;
                    RememberCurrentActionStates();
                }
                usable.OnPickupEffect();
                return;
            }

            // A target marked DirectHeldItemUse receives the held item immediately, with no fill
            // progress; on success it gets a one-second cooldown and its button is reset and
            // played.
            if (HasItemInHand && usable is InteractPoint { DirectHeldItemUse: true })
            {
                var result = usable.Interact(ItemInHand);
                if (result.success)
                {
                    RememberCurrentActionStates();
                    FinishSuccessfulInteraction();
                    ReactToResult(result);
                    obj.currentInteractPoints = 0f;
                    obj.cooldown = 1f;
                    obj.uiComp.SetFillButton(0f);
                    obj.uiComp.PlayFullEffect();
                    usable.OnPickupEffect();
                    GameManager.Instance.ReportTutorial(TutorialSignal.Interacted);
                }
                return;
            }

            // The remaining path starts an animated use, and onAnimationEvent("Use") completes it
            // through ProcessInteractUse.
            _playerData.isInteracting = true;
            _playerData.interactTarget = obj.interactableObj;
            _isUsing = true;
            _itemActionStartedFrame = Time.frameCount;
            if (HasItemInHand)
            {
                var pickupable = ItemInHand.GetComponent<IPickupable>();
                // A held item that gives feedback on the target and has its own trigger plays its
                // own animation as a world-targeting solo use instead of trUse.
                if (InteractionRules.UsesHeldItemFeedbackOnTarget(pickupable.usingInteractType)
                    && !string.IsNullOrEmpty(pickupable.AnimationTrigger))
                {
                    StartAnimatedItemUse(pickupable, targetsWorld: true);
                    return;
                }
                _animator.SetTrigger("trUse");
            }
            else _animator.SetTrigger("trUse");
        }
    }

    /// <summary>
    /// Only starts the phone animation; the ActivateSmartPhoneUI animation event finishes opening
    /// the phone.
    /// </summary>
    public void OnOpenPhone(InputAction.CallbackContext context)
    {
        if (UseEventsBlocked || InputManager.IsUseBlocked
            || !InputManager.CanOpenSmartphone) return;
        if (!context.performed) return;
        if (_phoneOpening || HasItemInHand
            || _playerData.isInteracting || _isSoloUsing) return;

        _phoneOpening = true;
        _animator.SetBool("blPhone", true);
    }

    public void CloseSmartPhoneAnimation()
    {
        // The PlayerVisual smartphone is deactivated only when an opening was pending; the
        // animator bools are cleared either way.
        if (_phoneOpening) GetComponent<PlayerVisual>()?.DeActivateSmartPhone();
        _phoneOpening = false;
        _animator.SetBool("blPhoneCall", false);
        _animator.SetBool("blPhone", false);
    }

    public void SetPhoneConversation(bool active) =>
        _animator.SetBool("blPhoneCall", active);

    public void PlayPhoneCallMeow()
    {
        if (PhoneCallManager.Instance != null)
            PhoneCallManager.Instance.PlayConversationMeow();
    }

    /// <summary>
    /// Checks only layer 0 and returns false during any transition, so a pose counts only once it
    /// has fully settled.
    /// </summary>
    public bool IsPhonePose(string state)
    {
        if (_animator == null || !_animator.isActiveAndEnabled) return false;
        return !_animator.IsInTransition(0)
               && _animator.GetCurrentAnimatorStateInfo(0).IsName(state);
    }

    /// <summary>
    /// Clearing _isUsing here lets a press in OnUse start the next use before the current animation
    /// ends.
    /// </summary>
    public void ComboWindow()
    {
        _isUsing = false;
    }

    public void AnimationUse()
    {
        onAnimationEvent("Use");
    }

    /// <summary>
    /// Only fires the throw trigger; the item is released later by the AnimationDrop event.
    /// </summary>
    public void OnDrop(InputAction.CallbackContext context)
    {
        if (UseEventsBlocked || InputManager.IsUseBlocked) return;
        if (!context.performed) return;
        if (IsUsingItem || _playerData.isInteracting) return;

        if (HasItemInHand)
        {
            _isDropping = true;
            _itemActionStartedFrame = Time.frameCount;
            _playerData.isInteracting = true;
            _animator.SetTrigger("trTrow");
        }
    }

    /// <summary>
    /// Adds playerInteractPower × InteractionPowerMultiplier per call. With power 1, multiplier 1.5
    /// and max 3, the first call reaches 1.5 (fill 0.5) and the second reaches 3.0 and succeeds. On
    /// success the points reset to 0, so the button shows 0.
    /// </summary>
    bool TryingUse(TrackedInteractable obj, IInteractable usable)
    {
        if (usable is InteractPoint point) point.NotifyProgress();
        obj.currentInteractPoints += playerInteractPower *
            GameManager.Instance.InteractionPowerMultiplier;
        GameManager.Instance.SpendTime("Interact", 0f, 1f);
        var success = false;
        if (obj.currentInteractPoints >= obj.maxInteractPoints)
        {
            GameManager.Instance.ReportTutorial(TutorialSignal.Interacted);
            obj.currentInteractPoints = 0;
            // A target that can be picked up goes to the hand instead of having Interact called on
            // it.
            if (obj.interactableObj.TryGetComponent<IPickupable>(out var pickInt))
                PickItem(obj, pickInt);
            else
            {
                obj.uiComp.PlayFullEffect();
                obj.cooldown = 1f;
                FinishSuccessfulInteraction();
                var result = HasItemInHand
                    ? usable.Interact(ItemInHand) : usable.Interact(null);
                ReactToResult(result);
            }
            success = true;
        }
        var fillbalance = obj.currentInteractPoints / obj.maxInteractPoints;
        obj.uiComp.SetFillButton(fillbalance);
        return success;
    }

    /// <summary>
    /// Items without a trigger apply their Use result at once; items with a trigger wait for
    /// animation events.
    /// </summary>
    void HandItemUseAlone()
    {
        var pickupable = ItemInHand.GetComponent<IPickupable>();
        if (!pickupable.HasSoloUse) return;

        if (!string.IsNullOrEmpty(pickupable.AnimationTrigger))
            StartAnimatedItemUse(pickupable, targetsWorld: false);
        else
        {
            var soloResult = pickupable.Using("Use");
            ReactToResult(soloResult);
        }
    }

    /// <summary>
    /// Resetting the trigger before setting it drops any leftover trigger from an earlier use.
    /// </summary>
    void StartAnimatedItemUse(IPickupable item, bool targetsWorld)
    {
        _itemActionStartedFrame = Time.frameCount;
        _isSoloUsing = true;
        _soloUseTargetsWorld = targetsWorld;
        _soloUseItem = ItemInHand;
        _soloUseTrigger = item.AnimationTrigger;
        _soloUseLayer = -1;
        _soloUseAllowsCombo = _soloUseQueued = _soloUseExitPending = false;
        _animator.ResetTrigger(_soloUseTrigger);
        _animator.SetTrigger(_soloUseTrigger);
    }

    /// <summary>
    /// The target's GameObject must be active, tagged "Interactable", and its required interaction
    /// type must match the player's current type and held-item status.
    /// </summary>
    bool IsValidTarget(TrackedInteractable target)
        => target != null && target.interactableObj != null
           && target.interactableObj.activeInHierarchy
           && target.interactableObj.CompareTag("Interactable")
           && InteractionRules.Matches(target.requireInteract,
               _playerData.currentInteractionType, HasItemInHand);

    /// <summary>
    /// Also resets the solo-use trigger and combo flags, so no queued animation replays after the
    /// interaction has completed.
    /// </summary>
    void FinishSuccessfulInteraction()
    {
        _isUsing = false;
        _itemActionStartedFrame = -1;
        _playerData.isInteracting = false;
        _playerData.interactTarget = null;
        _animator.ResetTrigger("trUse");
        if (!string.IsNullOrEmpty(_soloUseTrigger))
            _animator.ResetTrigger(_soloUseTrigger);
        _soloUseQueued = _soloUseAllowsCombo = false;
        InputManager.BlockUseFor(successfulInteractionCooldown);
    }

    /// <summary>
    /// A combo is queued only when the current state allows it, nothing is already queued or
    /// exiting, and the same item is still in hand.
    /// </summary>
    void TryQueueSoloUse()
    {
        if (!_soloUseAllowsCombo || _soloUseQueued || _soloUseExitPending
            || _soloUseItem == null || ItemInHand != _soloUseItem
            || string.IsNullOrEmpty(_soloUseTrigger)) return;
        _soloUseQueued = true;
        _animator.SetTrigger(_soloUseTrigger);
    }

    /// <summary>
    /// The first entry records the layer and state. A later entry is accepted only on that layer,
    /// and only when a combo was queued. The trigger is reset so it does not re-enter the state
    /// again.
    /// </summary>
    public void SoloUseStateEntered(Animator animator, int stateHash, int layerIndex,
        bool allowCombo)
    {
        if (!_isSoloUsing || animator != _animator) return;
        if (_soloUseLayer != -1 && (_soloUseLayer != layerIndex || !_soloUseQueued))
            return;
        _soloUseStateHash = stateHash;
        _soloUseLayer = layerIndex;
        _soloUseAllowsCombo = allowCombo;
        _soloUseQueued = false;
        _soloUseExitPending = false;
        _animator.ResetTrigger(_soloUseTrigger);
    }

    /// <summary>
    /// Only the exit of the recorded state on the recorded layer counts; clearing waits until
    /// LateUpdate.
    /// </summary>
    public void SoloUseStateExited(Animator animator, int stateHash, int layerIndex)
    {
        if (!_isSoloUsing || animator != _animator
            || stateHash != _soloUseStateHash || layerIndex != _soloUseLayer) return;
        _soloUseExitPending = true;
    }

    /// <summary>
    /// World-targeting solo uses also held the PlayerData interaction, so they release it here.
    /// </summary>
    void ClearSoloUse()
    {
        if (_soloUseTargetsWorld)
        {
            _isUsing = false;
            _playerData.isInteracting = false;
            _playerData.interactTarget = null;
        }
        if (_animator != null && !string.IsNullOrEmpty(_soloUseTrigger))
            _animator.ResetTrigger(_soloUseTrigger);
        _isSoloUsing = false;
        _soloUseItem = null;
        _soloUseTrigger = null;
        _soloUseStateHash = 0;
        _soloUseLayer = -1;
        _soloUseAllowsCombo = false;
        _soloUseQueued = false;
        _soloUseExitPending = false;
        _soloUseTargetsWorld = false;
        _itemActionStartedFrame = -1;
    }

    void PickItem(TrackedInteractable obj, IPickupable pickInt)
    {
        // Drops any held item first, so picking up swaps items.
        if (HasItemInHand) DropItem(ItemInHand);
        AttachItemToHand(obj.interactableObj, pickInt);
    }

    /// <summary>Accepta un objecte world-space vàlid com a mà buida.</summary>
    public bool TryReceiveItem(GameObject item)
    {
        // A Rigidbody and both sockets are required because AttachItemToHand uses all of them.
        if (item == null || HasItemInHand
            || !item.TryGetComponent<IPickupable>(out var pickupable)
            || item.GetComponent<Rigidbody>() == null
            || _bigSocket == null || _smallSocket == null) return false;

        AttachItemToHand(item, pickupable);
        return true;
    }

    /// <summary>
    /// Reparenta l'objecte de la mà a un altre sòcol.
    /// </summary>
    public bool TryTransferHeldItem(GameObject item, Transform socket)
    {
        // Rejects any item other than the held one, and any socket inside the item's own
        // hierarchy.
        if (item == null || item != ItemInHand
            || socket == null || socket.IsChildOf(item.transform)
            || !item.TryGetComponent<Rigidbody>(out var rig)) return false;

        // Records the current animator states before clearing them, so their action events do not
        // fire after the item has moved.
        RememberCurrentActionStates();
        ClearPendingItemActions();
        item.transform.SetParent(socket, false);
        item.transform.localPosition = Vector3.zero;
        item.transform.localRotation = Quaternion.identity;
        rig.isKinematic = true;
        rig.useGravity = false;
        rig.interpolation = RigidbodyInterpolation.None;
        // Untagging keeps IsValidTarget from selecting the socketed item.
        item.tag = "Untagged";
        ResetHandState();
        return true;
    }

    /// <summary>
    /// Picks the socket from the item's HoldSoc, not from ActiveSocket. The Rigidbody is made
    /// kinematic so it follows the hand.
    /// </summary>
    void AttachItemToHand(GameObject item, IPickupable pickInt)
    {
        RememberCurrentActionStates();
        ClearPendingItemActions();
        InputManager.BlockUseFor(successfulInteractionCooldown);
        _animator.SetInteger("HoldType", (int)pickInt.HoldType);
        var parent = pickInt.HoldSoc == HoldSocket.Big
            ? _bigSocket.transform : _smallSocket.transform;
        var rig = item.GetComponent<Rigidbody>();
        item.transform.parent = parent;
        item.transform.localPosition = Vector3.zero;
        item.transform.localRotation = Quaternion.identity;
        rig.isKinematic = true;
        rig.useGravity = false;
        rig.interpolation = RigidbodyInterpolation.None;
        item.tag = "Untagged";
        // IsValidTarget matches targets against this type from now on.
        _playerData.currentInteractionType = pickInt.usingInteractType;
        if (characterAudio != null)
            characterAudio.PlayCharacterSound("Pickup");
    }

    /// <summary>
    /// Runs the Drop event while the item is still parented, so the item's Using("Drop") can react,
    /// subject to onAnimationEvent's gates. Facing +Z with forcePower 3, the impulse is (0, 3, 3).
    /// </summary>
    public void DropItem(GameObject obj)
    {
        var rig = obj.GetComponent<Rigidbody>();
        var forcedir = transform.forward * forcePower;
        forcedir.y = forcePower;
        onAnimationEvent("Drop");
        obj.transform.parent = null;
        rig.isKinematic = false;
        rig.useGravity = true;
        rig.interpolation = RigidbodyInterpolation.Interpolate;
        // Retagging makes the dropped item targetable again.
        obj.tag = "Interactable";
        rig.AddForce(forcedir, ForceMode.Impulse);
        rig.AddTorque(new Vector3(-1f, 1f, 0));
        _playerData.currentInteractionType = InteractionType.Default;
    }

    void ReactToResult(InteractionResult result)
    {
        if (!result.success) return;
        // A consumed item is not detached here; only the hold pose and interaction type are reset.
        if (result.consumeHeldItem) ResetHandState();
        if (result.givePlayerItem != null
            && !TryReceiveItem(result.givePlayerItem))
            DebugLogger.LogWarning(
                $"{nameof(PlayerInteractActive)}: could not receive the supplied item; " +
                "it remains in the world.",
                this);
    }

    public void onAnimationEvent(string eventName)
    {
        // Suppressed states and duplicate calls within the same frame are ignored, so overlapping
        // clips handle one event per frame.
        if (UseEventsBlocked) return;
        if (Time.frameCount == _lastEventFrame) return;
        _lastEventFrame = Time.frameCount;

        if (_isSoloUsing)
        {
            // Events from a solo-use animation are ignored once a different item is held.
            if (_soloUseItem == null || ItemInHand != _soloUseItem) return;
            GameObject item = _soloUseItem;
            var nearInteractionUsedItem = false;
            // For a world-targeting solo use, the target is processed first. If that blocks
            // events, changes the held item or disables player controls, the item's own Using is
            // skipped.
            if (_soloUseTargetsWorld && eventName == "Use")
            {
                nearInteractionUsedItem = ProcessInteractUse();
                if (UseEventsBlocked || ItemInHand != item
                    || !InputManager.Controls.Player.enabled)
                {
                    if (nearInteractionUsedItem)
                        RememberCurrentActionStates();
                    return;
                }
            }
            var soloPickupable = item.GetComponent<IPickupable>();
            if (_soloUseTargetsWorld
                && !InteractionRules.UsesHeldItemFeedbackOnTarget(soloPickupable.usingInteractType))
                return;
            var soloResult = soloPickupable.Using(eventName);
            // A consumed solo-use item is forgotten before ReactToResult gives the player any
            // replacement item.
            if (soloResult.success && soloResult.consumeHeldItem)
                _soloUseItem = null;
            ReactToResult(soloResult);
            if (nearInteractionUsedItem) RememberCurrentActionStates();
            return;
        }

        // The held item is captured before the target is processed, so a pickup or a consumption
        // by the target stops further handling.
        var currentItem = ItemInHand;
        if (eventName == "Use")
        {
            var usedItem = ProcessInteractUse();
            if (usedItem) RememberCurrentActionStates();
            if (UseEventsBlocked
                || !InputManager.Controls.Player.enabled
                || ItemInHand != currentItem)
                return;
        }

        if (currentItem == null) return;
        var pickupable = currentItem.GetComponent<IPickupable>();
        if (!InteractionRules.UsesHeldItemFeedbackOnTarget(pickupable.usingInteractType))
            return;

        var result = pickupable.Using(eventName);
        ReactToResult(result);
    }

    /// <summary>
    /// Releases the PlayerData interaction first. An invalid target or one on cooldown cancels the
    /// use without adding points.
    /// </summary>
    bool ProcessInteractUse()
    {
        _playerData.isInteracting = false;
        _playerData.interactTarget = null;

        if (!IsValidTarget(_interact.objToInteract)
            || _interact.objToInteract.cooldown > 0)
        {
            _isUsing = false;
            _animator.ResetTrigger("trUse");
            return false;
        }

        if (_interact.objToInteract.interactableObj.TryGetComponent<IInteractable>(out var usable))
        {
            var success = TryingUse(_interact.objToInteract, usable);
            CameraManager.Instance.ShakeCamera(0.01f, 0.3f);
            usable.OnPickupEffect();
            return success;
        }

        return false;
    }

    /// <summary>
    /// States are recorded and pending actions cleared even when the hand is already empty.
    /// </summary>
    public void AnimationDrop()
    {
        if (UseEventsBlocked) return;
        if (HasItemInHand)
        {
            DropItem(ItemInHand);
            GameManager.Instance.ReportTutorial(TutorialSignal.Dropped);
        }
        RememberCurrentActionStates();
        ClearPendingItemActions();
        ResetHandState();
    }

    /// <summary>
    /// Leaves any item in the sockets untouched; only the animator hold pose and interaction type
    /// are reset.
    /// </summary>
    void ResetHandState()
    {
        _animator.SetInteger("HoldType", 0);
        _playerData.currentInteractionType = InteractionType.Default;
    }

    /// <summary>
    /// Animation-event end of the phone opening; it closes instead if the conditions changed while
    /// the animation played.
    /// </summary>
    public void ActivateSmartPhoneUI()
    {
        if (!_phoneOpening) return;
        if (HasItemInHand || UseEventsBlocked || !InputManager.CanOpenSmartphone)
        {
            CloseSmartPhoneAnimation();
            return;
        }
        _phoneOpening = false;
        GameManager.Instance.EnableSmartphone();
    }

    /// <summary>
    /// Resuming only clears the flag; suspending also records the current states, cancels actions
    /// and closes the phone.
    /// </summary>
    public void SetUseEventsSuspended(bool suspended)
    {
        _useEventsSuspended = suspended;
        if (!suspended) return;
        RememberCurrentActionStates();
        ClearPendingItemActions();
        CloseSmartPhoneAnimation();
        _playerData.isInteracting = false;
        _playerData.interactTarget = null;
    }

    /// <summary>
    /// Records the current and, during a transition, the next state on every layer, so events in
    /// either are suppressed.
    /// </summary>
    void RememberCurrentActionStates()
    {
        for (var layer = 0; layer < _animator.layerCount; layer++)
        {
            RememberActionState(layer,
                _animator.GetCurrentAnimatorStateInfo(layer),
                _animator.GetCurrentAnimatorClipInfo(layer));
            if (_animator.IsInTransition(layer))
                RememberActionState(layer,
                    _animator.GetNextAnimatorStateInfo(layer),
                    _animator.GetNextAnimatorClipInfo(layer));
        }
    }

    /// <summary>
    /// Adds at most one entry per state and skips duplicates, leaving the list's order unchanged.
    /// </summary>
    void RememberActionState(int layer, AnimatorStateInfo state,
        AnimatorClipInfo[] clips)
    {
        foreach (var clipInfo in clips)
        {
            if (clipInfo.clip == null) continue;
            foreach (var animationEvent in clipInfo.clip.events)
            {
                var name = animationEvent.functionName;
                if (name != "onAnimationEvent" && name != "AnimationUse"
                    && name != "AnimationDrop"
                    && name != "ActivateSmartPhoneUI") continue;
                var descriptor = (layer, state.fullPathHash);
                if (!_suppressedStates.Contains(descriptor))
                    _suppressedStates.Add(descriptor);
                return;
            }
        }
    }

    /// <summary>
    /// Also resets the held item's own trigger, so a queued item animation cannot start after the
    /// cancel.
    /// </summary>
    void ClearPendingItemActions()
    {
        ClearSoloUse();
        _isUsing = false;
        _isDropping = false;
        _itemActionStartedFrame = -1;
        _playerData.isInteracting = false;
        _playerData.interactTarget = null;
        _animator.ResetTrigger("trUse");
        _animator.ResetTrigger("trTrow");
        if (HasItemInHand)
        {
            var pickupable = ItemInHand.GetComponent<IPickupable>();
            if (pickupable != null && !string.IsNullOrEmpty(pickupable.AnimationTrigger))
                _animator.ResetTrigger(pickupable.AnimationTrigger);
        }
    }

    /// <summary>Allibera l'objecte de la mà si és l'objecte indicat o el conté.</summary>
    public void ReleaseHeldItemForReplacement(GameObject item)
    {
        var heldItem = ItemInHand;
        if (item == null || heldItem == null
            || (item != heldItem && !item.transform.IsChildOf(heldItem.transform)))
            return;

        DropHeldItemInstant();
    }

    /// <summary>
    /// Releases the item in place, with no animation, throw or drop event; it keeps its world pose
    /// and starts with zero velocity.
    /// </summary>
    public void DropHeldItemInstant()
    {
        var heldItem = ItemInHand;
        ClearPendingItemActions();
        if (heldItem != null)
        {
            heldItem.transform.SetParent(null, true);
            heldItem.tag = "Interactable";
            if (heldItem.TryGetComponent<Rigidbody>(out var rig))
            {
                rig.isKinematic = false;
                rig.useGravity = true;
                rig.interpolation = RigidbodyInterpolation.Interpolate;
                rig.linearVelocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
            }
        }
        _playerData.isInteracting = false;
        _playerData.interactTarget = null;
        ResetHandState();
    }
}
