/*
 * Contact rule that counts player replies and unlocks the dark shop once enough have been made.
 */
using UnityEngine;
using UnityEngine.UI;

[CreateAssetMenu(menuName = "Chat Rules/Friend")]
public class FriendChatRule : ScriptableObject, IChatRule
{
    [SerializeField][Min(1)] private int interactionsToUnlock = 3;
    [SerializeField] private string unlockedMessage = "New app: <u>DarkCat</u>";
    public void OnPlayerReply(MessengerManager manager, ChatData contact)
    {
        var conversation = manager.GetConversation(contact);
        if (conversation == null) return;
        conversation.SpecialRuleUses++;
        // This is checked on every reply, so with the default of 3, UnlockDarkShop runs on the
        // third reply and on each one after it.
        if (conversation.SpecialRuleUses >= Mathf.Max(1, interactionsToUnlock))
            manager.UnlockDarkShop(contact, unlockedMessage);
    }
}
