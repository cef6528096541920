/*
 * Keeps per-contact chat state for a phone messenger and turns game days and player replies into
 * chat history. Each new day, BeginDay adds two or three generated incoming messages for every
 * contact still online, and blocks contacts who have waited too long for an answer. TryReply
 * appends the player's reply, then hands control to the contact's rule object, which can add
 * system or secret messages or unlock features. Conversations are created lazily, and only for
 * entries in the contacts list. The manager also joins morning saves: it serialises conversations,
 * unlock flags and the call schedule to JSON, and checks a restored save fully before it replaces
 * any live state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MessengerManager : MonoBehaviour, IMorningSaveParticipant
{
    /// <summary>
    /// Mutable per-contact state, shared by reference with callers of GetConversation.
    /// </summary>
    public sealed class Conversation
    {
        public int Unread { get; internal set; }
        public bool Offline { get; internal set; }
        public int ReplyCount { get; internal set; }
        public int SpecialRuleUses { get; internal set; }
        internal bool GamblerPaidOut { get; set; }
        public readonly List<ChatHistory> History = new List<ChatHistory>();
        /// <summary>
        /// -1 means no reply is owed. BeginDay sets this to the first day with unanswered incoming
        /// messages; TryReply sets it back to -1.
        /// </summary>
        internal int waitingSince = -1;
    }
    [SerializeField] private List<ChatData> contacts = new List<ChatData>();
    [SerializeField, Min(2)] private int historyLimit = 30;
    public PhoneCallSchedule Calls { get; private set; } = new PhoneCallSchedule();

    private readonly Dictionary<ChatData, Conversation> _conversations = new Dictionary<ChatData, Conversation>();
    private int _processedDay = -1;
    private bool _replyInProgress;
    public static MessengerManager Instance { get; private set; }
    public IReadOnlyList<ChatData> Contacts => contacts;
    /// <summary>
    /// Clamped when read, so a serialized value below 2 still keeps at least two messages.
    /// </summary>
    public int HistoryLimit => Mathf.Max(2, historyLimit);
    /// <summary>
    /// Sums only conversations that already exist; contacts never touched add zero.
    /// </summary>
    public int UnreadCount { get { int count = 0; foreach (var c in _conversations.Values) count += c.Unread; return count; } }
    public bool CasinoUnlocked { get; private set; }
    public bool DarkShopUnlocked { get; private set; }
    public event Action Changed;
    public event Action MessagesReceived;

    private void Awake() => Instance = this;
    private void OnEnable() => GameManager.OnNewDayStarted += StartDay;
    private void Start() => StartDay();
    private void OnDisable() => GameManager.OnNewDayStarted -= StartDay;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private void StartDay()
    {
        // Skipped while a morning save is loading; BeginDay checks the same flag. Start also calls
        // this, and BeginDay's day guard turns a second call for the same month into a no-op.
        if (MorningSave.IsLoading) return;
        if (TimeManager.Instance != null) BeginDay(TimeManager.Instance.currentMonth);
    }

    public Conversation GetConversation(ChatData contact)
    {
        // Null or unlisted contacts yield null, and every caller treats that as a no-op.
        if (contact == null || !contacts.Contains(contact)) return null;
        if (!_conversations.TryGetValue(contact, out Conversation chat)) { chat = new Conversation(); _conversations.Add(contact, chat); }
        return chat;
    }

    public void BeginDay(int day)
    {
        if (MorningSave.IsLoading) return;
        // Each day is processed once: after BeginDay(5), another BeginDay(5) or BeginDay(4)
        // returns at once.
        if (day <= _processedDay) return;
        _processedDay = day;
        bool received = false;
        // A contact listed twice in contacts would otherwise get two batches on the same day.
        var duplicates = new HashSet<ChatData>();
        foreach (ChatData contact in contacts)
        {
            if (contact == null || !duplicates.Add(contact)) continue;
            Conversation chat = GetConversation(contact);
            // Example: with timeToForger 3 and waitingSince 4, the check passes on day 7 (7 - 4 =
            // 3), and the contact is blocked. A timeToForger of 0 or less turns blocking off.
            if (!chat.Offline && contact.timeToForger > 0 && chat.waitingSince >= 0 && day - chat.waitingSince >= contact.timeToForger)
            {
                chat.Offline = true;
                chat.History.Add(SystemMessage("You have been blocked."));
                chat.Unread++;
                Trim(chat);
                received = true;
            }
            if (chat.Offline) continue;
            // Set only when no reply is pending yet, so the block countdown runs from the first
            // unanswered day, not the latest.
            if (chat.waitingSince < 0) chat.waitingSince = day;
            // The integer Random.Range excludes its upper bound, so this yields 2 or 3.
            int incoming = UnityEngine.Random.Range(2, 4);
            for (int i = 0; i < incoming; i++)
                chat.History.Add(ChatMessageGenerator.GeneratePhase(contact.characterWord, contact.characterEmoji, 0));
            // Unread is raised before Trim, so Trim can cap it at the number of messages that
            // remain.
            chat.Unread += incoming;
            Trim(chat);
            received = true;
        }
        // Changed fires even when no contact got anything; MessagesReceived fires only when
        // something was added.
        Changed?.Invoke();
        if (received) MessagesReceived?.Invoke();
    }

    public void MarkRead(ChatData contact)
    {
        Conversation chat = GetConversation(contact);
        if (chat == null || chat.Unread == 0) return;
        chat.Unread = 0;
        Changed?.Invoke();
    }

    public bool CanReply(ChatData contact)
    {
        Conversation chat = GetConversation(contact);
        // Offline contacts and contacts with no pending wait can't be answered.
        if (chat == null || chat.Offline || chat.waitingSince < 0) return false;
        // Scans from the newest message. A reply is allowed only if the latest non-system entry
        // belongs to the contact. An empty history, or one whose last real entry is the player's,
        // returns false.
        for (int i = chat.History.Count - 1; i >= 0; i--)
        {
            ChatHistory message = chat.History[i];
            if (message.isSystem || message.textOwner == ChatHistory.TextAuthor.System) continue;
            return message.textOwner == ChatHistory.TextAuthor.Contact;
        }
        return false;
    }

    public bool TryReply(ChatData contact, out ChatHistory message)
    {
        message = null;
        // While a rule callback runs, the flag makes a nested TryReply return false.
        if (_replyInProgress || !CanReply(contact)) return false;
        Conversation chat = GetConversation(contact);
        message = ChatMessageGenerator.GeneratePhase("Meow", contact.answerEmoji, 1);
        chat.History.Add(message);
        chat.ReplyCount++;
        chat.Unread = 0;
        // Stops the block countdown until BeginDay starts it again.
        chat.waitingSince = -1;
        _replyInProgress = true;
        // Rule callbacks may call AddSystemMessage, AddSecretMessage or the unlock methods, which
        // hold back their own Changed while the flag is set. The finally block clears the flag,
        // trims the history and fires one Changed, even if the rule throws.
        try { contact.Rule?.OnPlayerReply(this, contact); }
        finally { _replyInProgress = false; Trim(chat); Changed?.Invoke(); }
        return true;
    }

    public void RecordPhoneConversation(ChatData contact)
    {
        Conversation chat = GetConversation(contact);
        if (chat == null || chat.Offline || TimeManager.Instance == null || chat.waitingSince < 0) return;
        // Pushes the wait start to at least tomorrow. Example: waitingSince 3 and currentMonth 5
        // become 6, so the block countdown restarts. This only applies while a reply is pending.
        chat.waitingSince = Mathf.Max(chat.waitingSince, TimeManager.Instance.currentMonth + 1);
        Changed?.Invoke();
    }

    public void AddSystemMessage(ChatData contact, string text)
    {
        Conversation chat = GetConversation(contact);
        if (chat == null || string.IsNullOrWhiteSpace(text)) return;
        chat.History.Add(SystemMessage(text));
        Trim(chat);
        if (!_replyInProgress) Changed?.Invoke();
    }

    public void AddSecretMessage(ChatData contact)
    {
        Conversation chat = GetConversation(contact);
        if (chat == null) return;
        // A secret entry has empty text but is owned by the contact, so it makes CanReply true.
        chat.History.Add(new ChatHistory { chatText = string.Empty, textOwner = ChatHistory.TextAuthor.Contact, isSecret = true });
        Trim(chat);
        if (!_replyInProgress) Changed?.Invoke();
    }

    public void UnlockCasino(ChatData contact, string text)
    {
        // Only the first unlock sets the flag and posts the text. An unknown contact leaves the
        // flag unchanged.
        if (CasinoUnlocked || GetConversation(contact) == null) return;
        CasinoUnlocked = true;
        AddSystemMessage(contact, text);
    }

    public void UnlockDarkShop(ChatData contact, string text)
    {
        if (DarkShopUnlocked || GetConversation(contact) == null) return;
        DarkShopUnlocked = true;
        AddSystemMessage(contact, text);
    }

    private static ChatHistory SystemMessage(string text) => new ChatHistory { chatText = text, textOwner = ChatHistory.TextAuthor.System, isSystem = true };

    private void Trim(Conversation chat)
    {
        // Drops the oldest entries first. Example: with a limit of 30, 33 messages lose the first
        // 3, and Unread is then capped at 30.
        int overflow = chat.History.Count - HistoryLimit;
        if (overflow > 0) chat.History.RemoveRange(0, overflow);
        chat.Unread = Mathf.Min(chat.Unread, chat.History.Count);
    }

    public string SaveKey => SaveKeys.For(this);
    public int SaveOrder => 200;

    public string CaptureSave()
    {
        // During a reply the conversation is not yet trimmed and Changed has not fired, so capture
        // is refused.
        if (_replyInProgress) throw new InvalidOperationException("Cannot save during a messenger reply.");
        var data = new MessengerSave { processedDay = _processedDay, casinoUnlocked = CasinoUnlocked, darkShopUnlocked = DarkShopUnlocked, calls = Calls };
        foreach (var pair in _conversations)
        {
            var chat = pair.Value;
            data.conversations.Add(new ConversationSave {
                contact = SaveAssets.Id(pair.Key), history = new List<ChatHistory>(chat.History), unread = chat.Unread,
                offline = chat.Offline, replyCount = chat.ReplyCount, specialRuleUses = chat.SpecialRuleUses,
                gamblerPaidOut = chat.GamblerPaidOut, waitingSince = chat.waitingSince
            });
        }
        return JsonUtility.ToJson(data);
    }

    public void RestoreSave(string json)
    {
        MessengerSave data = JsonUtility.FromJson<MessengerSave>(json);
        // Every check that can throw comes before any live field is touched, so a rejected save
        // leaves the current state as it was.
        if (data == null || data.version != 1 || data.conversations == null) throw new InvalidOperationException("Invalid messenger save.");
        PhoneCallSchedule calls = data.calls ?? new PhoneCallSchedule();
        if (!calls.IsValid()) throw new InvalidOperationException("Invalid saved phone call schedule.");
        // Each scheduled caller must resolve to an asset that is still in contacts.
        foreach (PhoneCallSchedule.Slot slot in calls.slots)
        {
            var resolved = SaveAssets.Get<ChatData>(slot.contact);
            if (resolved == null || !contacts.Contains(resolved)) throw new InvalidOperationException("Saved caller is not in contacts: " + slot.contact);
        }
        var restored = new Dictionary<ChatData, Conversation>();
        foreach (ConversationSave saved in data.conversations)
        {
            // -1 is the only negative waitingSince accepted, because it means no reply is pending.
            if (saved == null || saved.history == null || saved.unread < 0 || saved.replyCount < 0 || saved.specialRuleUses < 0 || saved.waitingSince < -1) throw new InvalidOperationException("Invalid saved conversation.");
            var contact = SaveAssets.Get<ChatData>(saved.contact);
            if (contact == null || !contacts.Contains(contact) || restored.ContainsKey(contact)) throw new InvalidOperationException("Saved chat is missing or duplicated: " + saved.contact);
            var chat = new Conversation { Unread = saved.unread, Offline = saved.offline, ReplyCount = saved.replyCount, SpecialRuleUses = saved.specialRuleUses, GamblerPaidOut = saved.gamblerPaidOut, waitingSince = saved.waitingSince };
            foreach (ChatHistory message in saved.history) {
                // Rejects owner values outside the enum range that ends at System.
                if (message == null || message.chatText == null || message.textOwner < 0 || message.textOwner > ChatHistory.TextAuthor.System) throw new InvalidOperationException("Invalid saved chat message.");
                chat.History.Add(message);
            }
            // Cuts a save that holds more messages than the current limit.
            Trim(chat);
            restored.Add(contact, chat);
        }
        // Conversations absent from the save are reset in place rather than removed, so objects
        // already returned by GetConversation keep tracking live state.
        foreach (KeyValuePair<ChatData, Conversation> pair in _conversations) if (!restored.ContainsKey(pair.Key)) { pair.Value.History.Clear(); pair.Value.Unread = pair.Value.ReplyCount = pair.Value.SpecialRuleUses = 0; pair.Value.Offline = false; pair.Value.GamblerPaidOut = false; pair.Value.waitingSince = -1; }
        foreach (KeyValuePair<ChatData, Conversation> pair in restored)
        {
            // Existing conversations are overwritten in place for the same reason; only new
            // contacts get the restored object itself.
            if (!_conversations.TryGetValue(pair.Key, out Conversation chat)) { _conversations.Add(pair.Key, pair.Value); continue; }
            chat.History.Clear(); chat.History.AddRange(pair.Value.History);
            chat.Unread = pair.Value.Unread; chat.Offline = pair.Value.Offline; chat.ReplyCount = pair.Value.ReplyCount;
            chat.SpecialRuleUses = pair.Value.SpecialRuleUses; chat.GamblerPaidOut = pair.Value.GamblerPaidOut;
            chat.waitingSince = pair.Value.waitingSince;
        }
        _processedDay = data.processedDay;
        CasinoUnlocked = data.casinoUnlocked;
        DarkShopUnlocked = data.darkShopUnlocked;
        Calls = calls;
        _replyInProgress = false;
        Changed?.Invoke();
    }

    [Serializable] private sealed class MessengerSave
    {
        /// <summary>
        /// RestoreSave accepts only version 1.
        /// </summary>
        public int version = 1; public int processedDay; public bool casinoUnlocked; public bool darkShopUnlocked;
        public PhoneCallSchedule calls;
        public List<ConversationSave> conversations = new List<ConversationSave>();
    }
    [Serializable] private sealed class ConversationSave
    {
        public string contact; public int unread; public int replyCount; public int specialRuleUses; public int waitingSince; public bool offline; public bool gamblerPaidOut;
        public List<ChatHistory> history = new List<ChatHistory>();
    }
}
