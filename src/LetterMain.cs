/*
 * Shows one contact's avatar and an unread badge taken from the messenger manager's conversation
 * for that contact, and exposes that conversation's history and limit. Bind sets the manager and
 * the contact; UpdateUnreadState can run later and falls back to MessengerManager.Instance when no
 * manager was bound.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One contact tile in the messenger grid: the avatar and the unread badge of its conversation.
/// </summary>
public class LetterMain : MonoBehaviour
{
    public ChatData characterData;
    [SerializeField] private Image avatar;
    [SerializeField] private GameObject unreadBadge;
    [SerializeField] private TMP_Text unreadCount;

    private MessengerManager _manager;

    /// <summary>
    /// Without a manager or conversation this returns a new empty list each time, so anything added
    /// to it is not kept.
    /// </summary>
    public List<ChatHistory> chatHistories =>
        _manager != null && _manager.GetConversation(characterData) is MessengerManager.Conversation chat
            ? chat.History : new List<ChatHistory>();

    public int HistoryLimit => _manager != null ? _manager.HistoryLimit : 30;

    public void Bind(MessengerManager manager, ChatData contact)
    {
        _manager = manager;
        characterData = contact;
        // Keeps the current object name when there is no contact.
        name = contact != null ? contact.name : name;
        if (avatar != null && contact != null)
        {
            avatar.sprite = contact.characterAvatar;
            avatar.color = contact.characterColor;
        }
        UpdateUnreadState();
    }

    public void UpdateUnreadState()
    {
        if (_manager == null) _manager = MessengerManager.Instance;
        MessengerManager.Conversation chat = _manager != null ? _manager.GetConversation(characterData) : null;
        // No conversation counts as 0 unread: the badge hides and the count reads "0".
        int unread = chat != null ? chat.Unread : 0;
        if (unreadBadge != null) unreadBadge.SetActive(unread > 0);
        if (unreadCount != null) unreadCount.text = unread.ToString();
    }

    /// <summary>
    /// Drops the oldest entries beyond the limit.
    /// </summary>
    public static void TrimHistory(List<ChatHistory> history, int limit)
    {
        if (history == null) return;
        // A negative limit counts as 0 and clears the list; 35 entries with limit 30 removes the
        // first 5.
        int overflow = history.Count - Mathf.Max(0, limit);
        if (overflow > 0) history.RemoveRange(0, overflow);
    }
}
