/*
 * Tracks objects tagged "Interactable" that enter this object's trigger and picks one of them for
 * the player to interact with. Trigger enter and exit add and remove entries, and each entry gets
 * a marker spawned under the canvas. Every frame, Update drops stale entries, moves markers to
 * their anchors and shows a marker only when the interaction rules match. It then scores each
 * shown entry that is in range, and the highest scorer becomes objToInteract with its marker
 * focused.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class PlayerInteract : MonoBehaviour
{
  [SerializeField] private List<TrackedInteractable> nearby = new List<TrackedInteractable>();
  [SerializeField] private GameObject interactUIPrefab;
  [SerializeField] private GameObject interactCanvas;
  [SerializeField] private float maxInteractDistance = 2f;
  [System.NonSerialized] public TrackedInteractable objToInteract;
  private List<TrackedInteractable> _toRemove = new List<TrackedInteractable>();
  private Vector3 _uiOffset = new Vector3(0, 0.3f, 0);
  private PlayerData _playerData;
  private PlayerInteractActive _hands;

  private void Awake()
  {
    // Both components are read from the parent, so this object must be a child of the player
    // object.
    _playerData = transform.parent.GetComponent<PlayerData>();
    _hands = transform.parent.GetComponent<PlayerInteractActive>();
  }

  private void OnTriggerEnter(Collider other)
  {
    TrackedInteractable tracked = GetTracked(other.gameObject);
    // The lookup stops a second entry for the same object when another of its colliders enters or
    // the same one enters again.
    if (other.CompareTag("Interactable") && tracked == null)
    {
      other.TryGetComponent<InteractionUIAnchor>(out var anchor);
      var ui = Instantiate(interactUIPrefab, GetUIPosition(other.transform, anchor), Quaternion.identity, interactCanvas.transform);
      IInteractable interactble = other.GetComponent<IInteractable>();
      nearby.Add(new TrackedInteractable
      {
        interactableObj = other.gameObject,
        linkedUI = ui,
        uiComp = ui.GetComponent<InteractUI>(),
        uiAnchor = anchor,
        baseScore = interactble.baseScore,
        score = 0,
        maxInteractPoints = interactble.needInteractPoints,
        currentInteractPoints = 0,
        requireInteract = interactble.reqInteractType,
        cooldown = 0,
      });

    }
  }

  private void OnTriggerExit(Collider other)
  {
    TrackedInteractable tracked = GetTracked(other.gameObject);
    if (other.CompareTag("Interactable") && tracked != null)
    {
      RemoveInteract(tracked);
    }
  }


  private TrackedInteractable GetTracked(GameObject obj)
  {
    return nearby.Find(x => x.interactableObj == obj);
  }

  private Vector3 GetUIPosition(Transform target, InteractionUIAnchor anchor)
  {
    if (anchor == null || !anchor.isActiveAndEnabled)
    {
      return target.position + _uiOffset;
    }

    return anchor.WorldPosition;
  }

  #region Interact Point Logic
  private void Update()
  {
    TrackedInteractable best = null;
    // Entries are collected here and removed after the loop, because nearby cannot change while it
    // is being enumerated.
    _toRemove.Clear();

    foreach (var item in nearby)
    {
      if (item.interactableObj == null || item.interactableObj.tag != "Interactable" || !item.interactableObj.activeSelf)
      {
        _toRemove.Add(item);
        continue;
      }

      Vector3 uiTargetPos = GetUIPosition(item.interactableObj.transform, item.uiAnchor);
      if (item.linkedUI.transform.position != uiTargetPos)
      {
        item.linkedUI.transform.position = uiTargetPos;
      }

      bool shouldShow = !PhoneCallManager.IsTalking
        && InteractionRules.Matches(item.requireInteract, _playerData.currentInteractionType, _hands != null && _hands.IsHoldingItem);
      if (item.linkedUI.activeSelf != shouldShow)
        item.linkedUI.SetActive(shouldShow);

      if (!shouldShow) continue;

      // The cooldown counts down only on frames where the marker is shown.
      if (item.cooldown > 0)
        item.cooldown -= Time.deltaTime;


      Vector3 directionVector = item.interactableObj.transform.position - transform.position;
      directionVector.y = 0;
      float distance = directionVector.magnitude;
      if (distance > maxInteractDistance)
      {
        // The continue skips the best comparison, so an entry out of range can never be chosen.
        item.score = -999;
        continue;
      }

      // For example, with distance 1 and max 2 the distance score is 0.5. Facing straight at the
      // object gives a direction score of 1, so score = baseScore + 7.5 + 3.
      float distanceScore = 1f - (distance / maxInteractDistance);
      Vector3 forward = transform.forward;
      forward.y = 0;
      // When there is almost no horizontal offset the angle is meaningless, so the object counts
      // as directly in front.
      float dirScore = directionVector.sqrMagnitude > 0.0001f
        ? 1f - (Vector3.Angle(forward, directionVector) / 180f)
        : 1f;

      item.score = item.baseScore + (distanceScore * 15f) + (dirScore * 3f);
      // The strict comparison means a tie keeps the entry that comes earlier in the list.
      if (best == null || best.score < item.score) best = item;
    }

    foreach (var item in _toRemove) RemoveInteract(item);

    if (objToInteract != best)
    {
      if (objToInteract != null)
        objToInteract.uiComp.SetFocuset(false);
      objToInteract = best;
      if (objToInteract != null)
        objToInteract.uiComp.SetFocuset(true);
    }
  }




  private void RemoveInteract(TrackedInteractable obj)
  {
    // Clearing the focus here keeps the next Update from unfocusing a marker that is already
    // fading out.
    if (objToInteract == obj) objToInteract = null;
    obj.uiComp.FadeOutAndDestroy();
    nearby.Remove(obj);
  }
  #endregion
}
