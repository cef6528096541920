/*
 * Chat rule that, on each player reply, adds a random coin reward to SceneVariables' current money
 * and posts the amount as a system message.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Chat Rules/Mother")]
public class MotherChatRule : ScriptableObject, IChatRule
{
    [SerializeField][Min(0)] private int minimumCoins = 5;
    [SerializeField][Min(0)] private int maximumCoins = 30;

    public void OnPlayerReply(MessengerManager manager, ChatData contact)
    {
        SceneVariables variables = SceneVariables.Instance;
        if (variables == null) return;
        int minimum = Mathf.Max(0, minimumCoins);
        // Keeps maximum at least minimum, so a swapped inspector setup still gives a valid range.
        int maximum = Mathf.Max(minimum, maximumCoins);
        // Integer Random.Range excludes its upper bound, hence +1; the defaults give 5..30
        // inclusive.
        int reward = Random.Range(minimum, maximum + 1);
        variables.currentMoney += reward;
        manager.AddSystemMessage(contact, $"+{reward} coins");
    }
}
