/*
 * Shows one character's conversation as a column of instantiated message prefabs and drives a
 * press-to-fill reply button. MessengerManager change events trigger an incremental sync, while
 * enabling the component rebuilds everything. Every add or remove only sets a dirty flag, and
 * LateUpdate rebuilds the layout once per frame and scrolls to the bottom. A language change keeps
 * the scroll position instead.
 */
using System.Collections.Generic;
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

public class ChatMain : MonoBehaviour
{
    [SerializeField] private GameObject chatterPrefab;
    [SerializeField] private GameObject playerPrefab;
    [SerializeField] private GameObject systemPrefab;
    [SerializeField] private GameObject secretPrefab;
    public List<ChatHistory> chatHistories = new();
    [SerializeField] private float clickToPrint = 5;
    [SerializeField] private GameObject chatGroup;
    [SerializeField] private Image avatar;
    [SerializeField] private Image fillBar;
    [SerializeField] private GameObject button;
    [SerializeField] private Image avatarBackground;
    public ChatData characterData;
    private float _currentClicks;
    private readonly List<GameObject> _messages = new();
    private int _historyLimit = 30;
    private MessengerPrefab _messenger;
    private Transform _textBar;
    private RectTransform _content;
    private ScrollRect _scroll;
    private float _minimumHeight;
    private readonly List<ChatHistory> _renderedHistory = new();
    private bool _layoutDirty;
    private bool _preserveScrollOnLayout;
    private MessengerManager _manager;
    private Image _buttonImage;
    private Color _buttonColor;
    private Color _avatarColor;

    private void Awake()
    {
        fillBar.fillAmount = 0;
        _messenger = transform.parent.gameObject.GetComponent<MessengerPrefab>();
        _textBar = fillBar.transform.parent;
        _content = (RectTransform)chatGroup.transform;
        _scroll = chatGroup.GetComponentInParent<ScrollRect>();
        _minimumHeight = _content.rect.height;
        _buttonImage = button.GetComponent<Image>();
        if (_buttonImage != null) _buttonColor = _buttonImage.color;
        _avatarColor = avatar.color;
        // Moves the pivot to the bottom without visually moving the content, so later height
        // changes grow it upward. Height 400 with pivot 0.5 shifts the position down by 200.
        Vector2 position = _content.anchoredPosition;
        position.y -= _content.pivot.y * _content.rect.height;
        _content.pivot = new Vector2(_content.pivot.x, 0f);
        _content.anchoredPosition = position;
    }

    /// <summary>
    /// The list is kept by reference, so later edits to it show up on the next sync. The limit is
    /// at least 2, and reply progress resets.
    /// </summary>
    public void SetHistory(List<ChatHistory> history, int limit)
    {
        chatHistories = history;
        _historyLimit = Mathf.Max(2, limit);
        _currentClicks = 0;
        fillBar.fillAmount = 0;
    }

    private void OnEnable()
    {
        GameLocalization.Changed += OnLanguageChanged;
        _manager = MessengerManager.Instance;
        if (_manager != null) _manager.Changed += OnMessagesChanged;
        avatar.sprite = characterData.characterAvatar;
        avatarBackground.color = characterData.characterColor;
        FillChat();
        RefreshAvailability();
    }

    private void OnDisable()
    {
        GameLocalization.Changed -= OnLanguageChanged;
        if (_manager != null) _manager.Changed -= OnMessagesChanged;
    }

    private void OnLanguageChanged()
    {
        // Scroll is kept only if nothing else has already dirtied the layout. Otherwise the
        // pending rebuild still jumps to the bottom.
        if (!_layoutDirty) _preserveScrollOnLayout = true;
        _layoutDirty = true;
    }

    private void OnMessagesChanged()
    {
        SyncHistory();
        RefreshAvailability();
    }

    public void RefreshAvailability()
    {
        bool canReply = _manager != null && _manager.CanReply(characterData);
        if (_buttonImage != null) _buttonImage.color = canReply ? _buttonColor : Color.gray;
        MessengerManager.Conversation conversation = _manager != null ? _manager.GetConversation(characterData) : null;
        avatar.color = conversation != null && conversation.Offline ? _avatarColor * new Color(.5f, .5f, .5f, 1f) : _avatarColor;
    }

    /// <summary>
    /// Full rebuild. Destroy is deferred to the end of the frame, so the child count stays stable
    /// while this loop runs.
    /// </summary>
    private void FillChat()
    {
        LetterMain.TrimHistory(chatHistories, _historyLimit);
        for (var i = 0; i < chatGroup.transform.childCount; i++)
            RemoveMessage(chatGroup.transform.GetChild(i).gameObject);
        _messages.Clear();
        _renderedHistory.Clear();
        foreach (var data in chatHistories)
            CreateMessage(data);
    }

    private GameObject CreateMessage(ChatHistory data)
    {
        // Secret messages use their own prefab and get no text. System messages (flagged, or owner
        // 2) fall back to the chatter prefab. Otherwise owner 0 means chatter and anything else
        // means player.
        bool secret = data.isSecret && secretPrefab != null;
        bool system = data.isSystem || data.textOwner == 2;
        GameObject message = Instantiate(secret ? secretPrefab : system ? systemPrefab != null ? systemPrefab : chatterPrefab : data.textOwner == 0 ? chatterPrefab : playerPrefab, chatGroup.transform);
        if (!secret)
        {
            Message behavior = message.GetComponent<Message>();
            if (behavior == null) behavior = message.AddComponent<Message>();
            behavior.SetMessage(data.chatText, system);
        }
        message.SetActive(true);
        _messages.Add(message);
        _renderedHistory.Add(data);
        _layoutDirty = true;
        // New content always scrolls to the bottom.
        _preserveScrollOnLayout = false;
        return message;
    }

    /// <summary>
    /// Diffs the history against the rendered list by reference. Entries before the rendered copy
    /// of the first history entry are removed, or all of them if it isn't found. Then the matching
    /// prefix is kept, the rest is removed, and the new tail is created with a scale-in. Rendered
    /// [A,B,C] against history [B,C,D] drops A and appends D.
    /// </summary>
    private void SyncHistory()
    {
        LetterMain.TrimHistory(chatHistories, _historyLimit);
        int visibleStart = chatHistories.Count > 0 ? _renderedHistory.IndexOf(chatHistories[0]) : -1;
        int removedTop = visibleStart >= 0 ? visibleStart : _messages.Count;
        for (var i = 0; i < removedTop; i++)
        {
            RemoveMessage(_messages[0]);
            _messages.RemoveAt(0);
            _renderedHistory.RemoveAt(0);
        }

        int existing = 0;
        while (existing < _renderedHistory.Count && existing < chatHistories.Count &&
               ReferenceEquals(_renderedHistory[existing], chatHistories[existing])) existing++;
        for (var i = _messages.Count - 1; i >= existing; i--)
        {
            RemoveMessage(_messages[i]);
            _messages.RemoveAt(i);
            _renderedHistory.RemoveAt(i);
        }
        for (var i = existing; i < chatHistories.Count; i++)
        {
            GameObject message = CreateMessage(chatHistories[i]);
            message.transform.localScale = Vector3.zero;
            PrimeTween.Tween.Scale(message.transform, Vector3.one, .3f, Ease.OutBack);
        }
    }

    private void RemoveMessage(GameObject message)
    {
        // Tweens are stopped first so no scale tween keeps driving a transform being destroyed.
        PrimeTween.Tween.StopAll(message.transform);
        message.SetActive(false);
        Destroy(message);
        _layoutDirty = true;
        _preserveScrollOnLayout = false;
    }

    private void LateUpdate()
    {
        // Rebuilds twice, before and after resizing, because the new height changes the layout.
        // Height never drops below the size captured in Awake. A normalized position of 0 is the
        // bottom; a preserved position is read before the rebuild.
        if (!_layoutDirty) return;
        _layoutDirty = false;
        bool preserveScroll = _preserveScrollOnLayout;
        _preserveScrollOnLayout = false;
        float position = preserveScroll && _scroll != null ? _scroll.verticalNormalizedPosition : 0;
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        _content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(_minimumHeight, LayoutUtility.GetPreferredHeight(_content)));
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        if (_scroll != null)
        {
            if (!preserveScroll) _scroll.StopMovement();
            _scroll.verticalNormalizedPosition = position;
        }
    }

    /// <summary>
    /// Presses accumulate power, and a reply fires only once the total is strictly above
    /// clickToPrint: with 5 and power 1, the sixth press sends. Progress resets even when TryReply
    /// fails.
    /// </summary>
    public void PushButton(float power)
    {
        if (_manager == null || !_manager.CanReply(characterData))
        {
            _messenger.PlaySound("Error");
            return;
        }
        _currentClicks += power;
        fillBar.fillAmount = Mathf.Clamp01(_currentClicks / clickToPrint);
        if (_currentClicks > clickToPrint)
        {
            _currentClicks = 0;
            if (!_manager.TryReply(characterData, out _)) return;
            _messenger.PlaySound("MessageSent");
            fillBar.fillAmount = 0;
            GameManager.Instance.SpendTime("Chatting", 0f, 1f);
            RefreshAvailability();
        }
        else _messenger.PlaySound("Typing");
        PlayFillingEffect(power);
    }

    /// <summary>
    /// Punches the button and shakes and rotates the text bar, all scaled by press power.
    /// </summary>
    private void PlayFillingEffect(float power)
    {
        Sequence.Create()
            .Group(Tween.PunchScale(button.transform, Vector3.one * (0.8f * power), 0.15f, 3f, true, Ease.Default, 0f, 2))
            .Group(Tween.ShakeLocalPosition(_textBar, new Vector3(6 * power, 6 * power, 0), 0.3f, 25f))
            .Group(Tween.PunchLocalRotation(_textBar, new Vector3(0, 0, 10 * power), 0.3f, 2f));
    }
}
