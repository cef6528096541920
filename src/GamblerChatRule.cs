/*
 * Contact rule that charges coins for each player reply, pays out once, and unlocks the casino
 * after enough counted replies.
 */
using UnityEngine;

[CreateAssetMenuAttribute(menuName = "Chat Rules/Gambler")]
public class GamblerChatRule : ScriptableObject, IChatRule
{
    [SerializeField][Min(0)] int interactionCost = 30;
    [SerializeField][Min(1)] int interactionsToUnlock = 3;
    [SerializeField] string unlockedMessage = "New app: <u>Casino</u>";
    [Header("One-time payout")]
    [SerializeField][Min(1)] int payoutOnInteraction = 5;
    [SerializeField][Min(1)] int payoutAmount = 1000;
    [SerializeField] string payoutMessage = "MEEOW!! <sprite=19> <sprite=29>";
    [SerializeField][Min(0)] int costAfterPayout = 100;

    public void OnPlayerReply(MessengerManager manager, ChatData contact)
    {
        var vars = SceneVariables.Instance; var conversation = manager.GetConversation(contact);
        if (vars == null || conversation == null) return;
        // The count is read before the increment below, so with payoutOnInteraction 5 the payout
        // fires on the fifth counted reply.
        if (!conversation.GamblerPaidOut && conversation.SpecialRuleUses >= Mathf.Max(1, payoutOnInteraction) - 1)
        {
            int payout = Mathf.Max(1, payoutAmount);
            vars.currentMoney += payout; conversation.GamblerPaidOut = true;
            if (!string.IsNullOrWhiteSpace(payoutMessage))
                conversation.History.Add(new ChatHistory { chatText = payoutMessage, textOwner = ChatHistory.TextAuthor.Contact });
            manager.AddSystemMessage(contact, $"+{payout} coins");
        }
        else
        {
            // With the defaults, counted replies cost 30 before the payout and 100 after it.
            int cost = conversation.GamblerPaidOut ? Mathf.Max(0, costAfterPayout) : Mathf.Max(0, interactionCost);
            // A reply the player cannot pay for returns before the counter is raised, so it counts
            // toward neither the payout nor the unlock.
            if (vars.currentMoney < cost) { manager.AddSystemMessage(contact, "Not enough coins."); return; }
            vars.currentMoney -= cost; manager.AddSystemMessage(contact, $"-{cost} coins");
        }
        conversation.SpecialRuleUses++;
        // This is checked after every counted reply, including the payout one. With the defaults,
        // the casino unlock first fires on the third.
        if (conversation.SpecialRuleUses >= Mathf.Max(1, interactionsToUnlock))
            manager.UnlockCasino(contact, unlockedMessage);
    }
}
