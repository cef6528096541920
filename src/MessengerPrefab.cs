/*
 * Shows contacts as letters in a two-column grid, moves a highlight outline over them with
 * directional input, and opens or closes a chat panel with scale and position tweens. Awake
 * creates a letter for each manager contact not yet in the grid and caches the input controls and
 * the chat panel's resting position. OnEnable rebuilds the grid and subscribes to input and
 * manager changes, and OnDisable unsubscribes and then either shuts the app down or puts the chat
 * panel back at rest. The current row and column, the in-chat flag and the closing flag are shared
 * by the input handlers, the tweens and the JSON save capture and restore.
 */
using System;
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class MessengerPrefab : MonoBehaviour, IMorningSaveParticipant
{
    [SerializeField] private GameObject chatObj;
    [SerializeField] private GameObject letterGrid;
    [SerializeField] private GameObject letterOutline;
    [SerializeField] private MessengerManager manager;
    [SerializeField] private GameObject letterPrefab;
    private InputSystem_Actions _controls;
    private List<List<GameObject>> chatList = new();
    private int _currentRow = 0;
    private int _currentCol = 0;
    private ChatMain _chatComp;
    private bool _inChat = false;
    private Vector2 _chatPosition;
    [SerializeField] private SmartPhone_Main _smartphone;
    private readonly DiscreteMoveGate _moveGate = new(0.1f);
    /// <summary>
    /// Use and Exit ignore input on the frame the app was enabled, so the press that opened the app
    /// is not handled again here.
    /// </summary>
    private int _openedFrame;
    /// <summary>
    /// Set by CloseApp while the slide-out runs; it blocks input, makes CaptureSave record the app
    /// as closed, and sends OnDisable into its shutdown branch.
    /// </summary>
    private bool _closingApp;
    private Sequence _chatTransition;
    private Sequence _closeTransition;
    public string SaveKey => SaveKeys.For(this); public int SaveOrder => 410;

    [Serializable]
    private sealed class MessengerViewSave
    {
     public int version = 1;
     public bool open, inChat;
     public int row, column;
     public string contact;
    }

    public string CaptureSave()
    {
     ChatMain chat = _chatComp != null ? _chatComp : chatObj.GetComponent<ChatMain>();
     // A save taken mid-slide-out stores open and inChat as false, so restoring it gives a closed
     // app; contact is stored only while a chat is shown.
     return JsonUtility.ToJson(new MessengerViewSave { open = gameObject.activeSelf && !_closingApp, inChat = _inChat && !_closingApp, row = _currentRow, column = _currentCol,
      contact = _inChat && chat.characterData != null ? SaveAssets.Id(chat.characterData) : null });
    }

    public void RestoreSave(string json)
    {
     MessengerViewSave save = JsonUtility.FromJson<MessengerViewSave>(json);
     // Rejects any version other than 1, negative indexes, and a chat saved as open while the app
     // itself was closed.
     if (save == null || save.version != 1 || save.row < 0 || save.column < 0 || (save.inChat && !save.open)) throw new InvalidOperationException("Invalid saved messenger location.");
     ChatData contact = save.inChat ? SaveAssets.Get<ChatData>(save.contact) : null;
     if (save.inChat && contact == null) throw new InvalidOperationException("Missing saved chat contact: " + save.contact);
     if (manager == null) manager = MessengerManager.Instance; _currentRow = save.row; _currentCol = save.column; _inChat = save.inChat; _closingApp = false; _chatComp = chatObj.GetComponent<ChatMain>();
     if (_inChat)
     {
      MessengerManager.Conversation conversation = manager.GetConversation(contact);
      if (conversation == null) throw new InvalidOperationException("Saved chat is not in contacts.");
      _chatComp.characterData = contact; _chatComp.SetHistory(conversation.History, manager.HistoryLimit);
      if (_chatTransition.isAlive) _chatTransition.Stop();
      RectTransform chatRt = chatObj.GetComponent<RectTransform>();
      // Before Awake the chat panel has never been moved, so its resting position is still in place.
      if (_controls != null) chatRt.anchoredPosition = _chatPosition;
      chatRt.localScale = Vector3.one;
     }
     // Activating the object runs OnEnable, which rebuilds the grid; deactivating an active object
     // runs OnDisable with activeSelf false, which takes the full shutdown path and calls the
     // phone's CloseApp.
     chatObj.SetActive(_inChat); gameObject.SetActive(save.open);
    }

    private void Awake()
    {
     if (manager == null) manager = MessengerManager.Instance;
     foreach (ChatData chat in manager.Contacts)
     {
      if (chat == null) continue;
      bool exists = false;
      // Passing true includes inactive letters, so a contact whose letter is hidden is still not
      // duplicated.
      foreach (LetterMain letter in letterGrid.GetComponentsInChildren<LetterMain>(true))
           if (letter.characterData == chat) { exists = true; break; }
      if (!exists)
      {
       GameObject letterObj = Instantiate(letterPrefab, letterGrid.transform);
       letterObj.GetComponent<LetterMain>().Bind(manager, chat);
       letterObj.SetActive(true);
      }
     }
        _controls = InputManager.Controls;
        _chatComp = chatObj.GetComponent<ChatMain>();
        // Recorded before any tween moves the panel; OpenChat, RestoreSave and OnDisable all
        // return the panel to this position.
        _chatPosition = chatObj.GetComponent<RectTransform>().anchoredPosition;
    }
    private void OnEnable()
    {
        BuildGrid();
     manager.Changed += RefreshLetters;
     RefreshLetters();
     // Layout is forced so the letters are at their final positions before the outline is placed
     // over the selected cell.
     Canvas.ForceUpdateCanvases();
     LayoutRebuilder.ForceRebuildLayoutImmediate(letterGrid.transform as RectTransform);
     if (chatList.Count > 0)
     {
      UpdateOutline();
     }
     // Re-centers the outline before every canvas render, so it follows the letter if the layout
     // shifts later.
     Canvas.willRenderCanvases += UpdateOutline;
     _openedFrame = Time.frameCount;
        _closingApp = false;
        _moveGate.Reset(_controls.SmartPhone.Move);
        _controls.SmartPhone.Move.performed += OnMove;
        _controls.SmartPhone.Move.canceled += OnMove;
        _controls.SmartPhone.Use.performed += OnUse;
        _controls.SmartPhone.Exit.performed += OnExit;
    }

    private void OnDisable()
 {
  Canvas.willRenderCanvases -= UpdateOutline;
  manager.Changed -= RefreshLetters;
  if (_chatTransition.isAlive) _chatTransition.Stop();
  if (_closeTransition.isAlive) _closeTransition.Stop();
        _controls.SmartPhone.Move.performed -= OnMove;
        _controls.SmartPhone.Move.canceled -= OnMove;
        _controls.SmartPhone.Use.performed -= OnUse;
        _controls.SmartPhone.Exit.performed -= OnExit;
  // The object itself was deactivated, by CloseApp's tween or by RestoreSave, or a close was still
  // running when a parent was disabled; either way the chat is reset and the phone is told the app
  // closed.
  if (!gameObject.activeSelf || _closingApp)
  {
   chatObj.SetActive(false);
   _inChat = false;
   gameObject.SetActive(false);
   _smartphone.CloseApp();
   return;
  }
  // Only a parent was disabled: an open chat is kept, but its stopped tween is snapped to the
  // resting pose so it shows correctly when the app is re-enabled.
  if (_inChat)
  {
   RectTransform rt = chatObj.GetComponent<RectTransform>();
   rt.anchoredPosition = _chatPosition;
   rt.localScale = Vector3.one;
  }
  else chatObj.SetActive(false);
       
    }

    private void RefreshLetters()
    {
     // Without the true argument only active letters are refreshed.
     foreach (LetterMain letter in letterGrid.GetComponentsInChildren<LetterMain>())
      letter.UpdateUnreadState();
     if (_inChat) _chatComp.RefreshAvailability();
    }

    public void PlaySound(string id)
    {
        _smartphone.PlaySound(id);
    }

    private void BuildGrid()
    {
        chatList.Clear();
        int columnsPerRow = 2;
        int numberOfChildren = letterGrid.transform.childCount;
        int index = 0;
        // Row count is the child count divided by two and rounded up, so 5 children give rows
        // [0,1], [2,3], [4].
        for (int row = 0; row < Mathf.CeilToInt((float)numberOfChildren / columnsPerRow); row++)
        {
            List<GameObject> rowList = new();
            for (int col = 0; col < columnsPerRow && index < numberOfChildren; col++, index++)
            {
                rowList.Add(letterGrid.transform.GetChild(index).gameObject);
            }
            chatList.Add(rowList);
        }
    }

    public void OnMove(InputAction.CallbackContext context)
    {
        if (PhoneCallManager.BlocksPhoneApps) return;
        if (!_moveGate.TryRead(context, out Vector2 move)) return;
        if (_inChat || _closingApp || _smartphone.IsPuttingAway || _chatTransition.isAlive || chatList.Count == 0) return;
        // Horizontal input takes priority, so a diagonal move only changes the column.
        if (move.x != 0f) MoveHorizontal((int)move.x);
        else MoveVertical((int)move.y);
    }

    public void OnUse(InputAction.CallbackContext context)
    {
        if (PhoneCallManager.BlocksPhoneApps) return;
        if (!context.performed || InputManager.IsUseBlocked || _closingApp || _smartphone.IsPuttingAway || _chatTransition.isAlive || chatList.Count == 0 || Time.frameCount == _openedFrame) return;
     if (!_inChat)
     {
      // Grid cells are taken from all children of the grid, so a cell without a LetterMain does
      // nothing when used.
      if (chatList[_currentRow][_currentCol].TryGetComponent<LetterMain>(out var letter))
      {
       _chatComp.characterData = letter.characterData;
       // History and contact are set before OpenChat shows the panel, and reading is marked first
       // so the letter's unread state is cleared.
       _chatComp.SetHistory(letter.chatHistories, letter.HistoryLimit);
       manager.MarkRead(letter.characterData);
       OpenChat();
       _inChat = true;
       _smartphone.ActionAnimate(1.0f);
       PlaySound("Confirm");
       InputManager.BlockUseFor(0.2f);
      }
     }
     else
     {
      // Inside a chat, Use is forwarded to the chat's button instead of choosing a letter.
      _chatComp.PushButton(1.0f);
      _smartphone.ActionAnimate(1.0f);
     }
    }

    public void OnExit(InputAction.CallbackContext context)
    {
        if (PhoneCallManager.BlocksPhoneApps) return;
        if (!context.performed || _closingApp || _smartphone.IsPuttingAway || _chatTransition.isAlive || Time.frameCount == _openedFrame) return;
     if (!_inChat)
     {
      CloseApp();
     }
     else
     {
      // Refreshes the unread mark of the letter whose chat is being left.
      if (chatList[_currentRow][_currentCol].TryGetComponent<LetterMain>(out var letter))
       letter.UpdateUnreadState();
      CloseChat();
      _inChat = false;
     }
     _smartphone.ActionAnimate(0.65f);
        PlaySound("Back");
     GameManager.Instance.ReportTutorial(TutorialSignal.PhoneBack);
    }

    private void MoveHorizontal(int direction)
    {
        int totalColumns = chatList[_currentRow].Count;
        // Wraps within the row: with 2 columns, right from column 1 gives (1+1+2)%2 = 0 and left
        // from column 0 gives (0-1+2)%2 = 1; a one-letter row always stays at 0.
        _currentCol = (_currentCol + direction + totalColumns) % totalColumns;
        UpdateOutline();
        _smartphone.NavigationAnimate(new Vector2(direction, 0), true);
    }

    private void MoveVertical(int direction)
    {
        // Direction is subtracted because positive y moves toward row 0; with 3 rows, up from row
        // 0 gives (0-1+3)%3 = 2 and wraps to the bottom.
        int newRow = (_currentRow - direction + chatList.Count) % chatList.Count;
        // Clamps the column when entering a shorter row: column 1 moving into a one-letter row
        // becomes 0.
        _currentCol = Mathf.Min(_currentCol, chatList[newRow].Count - 1);
        _currentRow = newRow;
        UpdateOutline();
        _smartphone.NavigationAnimate(new Vector2(0, direction), true);
    }

    private void UpdateOutline()
 {
  if (chatList.Count == 0)
   return;

  RectTransform rect = chatList[_currentRow][_currentCol].transform as RectTransform;
  // Uses the rect's center in world space, so the outline is centered whatever the letter's pivot
  // is.
  letterOutline.transform.position = rect.TransformPoint(rect.rect.center);
 }

    private void OpenChat()
    {
        RectTransform chatObjRt = chatObj.GetComponent<RectTransform>();
        // The panel starts at the selected letter with zero scale, then grows over 0.2s while
        // sliding back to rest over 0.1s.
        chatObjRt.position = chatList[_currentRow][_currentCol].transform.position;
        chatObjRt.localScale = Vector3.zero;

        chatObj.SetActive(true);
     if (_chatTransition.isAlive) _chatTransition.Stop();
     _chatTransition = Sequence.Create().Group(Tween.Scale(chatObjRt, Vector3.one, duration: 0.2f, ease: Ease.OutSine))
            .Group(Tween.UIAnchoredPosition(chatObjRt, _chatPosition, duration: 0.1f, ease: Ease.OutSine));
    }

    private void CloseChat()
    {
        RectTransform chatObjRt = chatObj.GetComponent<RectTransform>();
        Vector3 targetPosition = chatList[_currentRow][_currentCol].transform.position;
     if (_chatTransition.isAlive) _chatTransition.Stop();
     // The reverse of OpenChat; the panel is deactivated only in OnComplete, after the shrink back
     // onto the selected letter.
     _chatTransition = Sequence.Create()
            .Group(Tween.Scale(chatObjRt, Vector3.zero, duration: 0.2f, ease: Ease.OutSine))
            .Group(Tween.Position(chatObjRt, targetPosition, duration: 0.1f, ease: Ease.OutSine))
            .OnComplete(() => { chatObj.SetActive(false); });
    }

    private void CloseApp()
    {
        if (_closingApp) return;
        _closingApp = true;
        RectTransform rectTransform = transform as RectTransform;
        // Slides the app 500 units down over 0.5s and then deactivates it; because _closingApp is
        // set, OnDisable then runs its shutdown branch.
        var endPosition = transform.localPosition - new Vector3(0f, 500f, 0f);
     _closeTransition = Sequence.Create().Group(Tween.UIAnchoredPosition(rectTransform, endPosition, 0.5f, Ease.OutSine)).OnComplete(() => { gameObject.SetActive(false); });
    }
}
