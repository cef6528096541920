/*
 * Holds the items a delivery box carries and hands them to a DeliveryBoxMiniGame when the player
 * opens it. Contents are set once, either through AssignContents, by Start taking the next planned
 * order, or from a save through RestoreWorld. Opening hides the box and starts the minigame with
 * the contents; on completion, the box charges time and destroys itself. ContainsItem reports
 * nothing while the box is opening.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DeliveryBox : PickupableItem, IInteractable, IPickupable {
    [field: SerializeField] public InteractionType reqInteractType { get; private set; }
    [field: SerializeField] public GameObject mainObject { get; private set; }
    [field: SerializeField] public float needInteractPoints { get; private set; } = 1;
    [field: SerializeField] public float baseScore { get; private set; }
    public Material instancedMaterial { get; private set; }
    [field: SerializeField] public bool HasSoloUse { get; private set; }
    [field: SerializeField] public string AnimationTrigger { get; private set; }
    [field: SerializeField] public HoldType HoldType { get; private set; }
    [field: SerializeField] public HoldSocket HoldSoc { get; private set; } = HoldSocket.Big;
    [field: SerializeField] public InteractionType usingInteractType { get; private set; }

    /// <summary>
    /// Must carry a DeliveryBoxMiniGame component, or Use does nothing.
    /// </summary>
    [SerializeField] private GameObject miniGamePrefab;

    /// <summary>
    /// Set when opening starts and cleared only by RestoreWorld; it blocks a repeat opening and
    /// hides the contents from ContainsItem.
    /// </summary>
    private bool _isOpening = false;

    private readonly List<GameObject> _contents = new();
    /// <summary>
    /// Locks the contents after the first assignment, even an empty one, so later calls and Start
    /// leave them alone.
    /// </summary>
    private bool _contentsAssigned;

    /// <summary>
    /// Example: a predicate matching one prefab returns true only if that prefab is in the list and
    /// the box is not being opened.
    /// </summary>
    public bool ContainsItem(Predicate<GameObject> matches) => !_isOpening && _contents.Exists(matches);

    public void AssignContents(IEnumerable<GameObject> contents) {
        if (_contentsAssigned)
            return;
        _contentsAssigned = true;
        // A null argument still locks the box as empty.
        if (contents != null)
            _contents.AddRange(contents);
    }

    /// <summary>
    /// While a morning save is loading, no order is taken, so loading does not use up planned
    /// orders.
    /// </summary>
    private void Start() {
        // Delivered at the door: the day's planned orders go one per box. Boxes
        // without one stay empty.
        if (_contentsAssigned || MorningSave.IsLoading)
            return;

        // Orders are taken first in, first out: each box that starts takes deliveryOrder[0] and
        // removes it, so two boxes get the first two orders.
        var scene = SceneVariables.Instance;
        if (scene != null && scene.deliveryOrder.Count > 0) {
            AssignContents(scene.deliveryOrder[0]);
            scene.deliveryOrder.RemoveAt(0);
        } else {
            // With no order left, the box is locked as empty.
            AssignContents(null);
        }
    }

    private void Awake() {
        mainObject = this.gameObject;
        // Requires a Renderer on the box itself; Using hides this same renderer when opening.
        instancedMaterial = mainObject.GetComponent<Renderer>().material;
    }

    public InteractionResult Interact(GameObject interactedObj = null) {
        return new InteractionResult() {
            success = true,
            consumeHeldItem = false,
            givePlayerItem = null,
        };
    }

    public InteractionResult Using(string eventName) {
        if (eventName == "Use") {
            if (_isOpening)
                return new InteractionResult();

            if (miniGamePrefab == null || MiniGameManager.Instance == null ||
                (miniGamePrefab.GetComponent<DeliveryBoxMiniGame>() == null)) {
                return new InteractionResult();
            }

            // Asks MiniGameManager, with the player's position and this box's transform, whether
            // the minigame may start; a refusal leaves the box closed and usable.
            if (!MiniGameManager.Instance.CanStartMiniGame(miniGamePrefab, SceneVariables.Instance.player.transform.position, transform)) {
                return new InteractionResult();
            }

            _isOpening = true;
            // The box is hidden rather than destroyed, so it still exists when the completion
            // callback runs.
            mainObject.GetComponent<Renderer>().enabled = false;
            // On completion, time for OpenDelivery is charged and the box is destroyed after 1
            // second; configure passes the same _contents list, and the cast relies on the prefab
            // check above.
            MiniGameManager.Instance.StartMiniGame(miniGamePrefab, true, SceneVariables.Instance.player.transform.position, onComplete: () => {
                GameManager.Instance.SpendTime("OpenDelivery");
                Destroy(gameObject, 1f);
            }, configure: game => ((DeliveryBoxMiniGame)game).SetContents(_contents));

            // consumeHeldItem is reported as soon as the minigame starts, not when it completes.
            return new InteractionResult() {
                success = true,
                consumeHeldItem = true,
                givePlayerItem = null,
            };
        }

        return new InteractionResult();
    }

    public void CaptureWorld(WorldSaveState.Item state) {
        state.boxAssigned = _contentsAssigned;
        // Contents are stored as SaveAssets ids in list order.
        state.boxContents = _contents.ConvertAll(SaveAssets.Id).ToArray();
    }

    public void RestoreWorld(WorldSaveState.Item state) {
        // Each id is resolved back through SaveAssets.Get in the same order; a null array restores
        // an empty box, and clearing _isOpening lets a box saved mid-opening be opened again.
        _contents.Clear();
        if (state.boxContents != null)
            foreach (string id in state.boxContents)
                _contents.Add(SaveAssets.Get<GameObject>(id));
        _contentsAssigned = state.boxAssigned;
        _isOpening = false;
    }
}
