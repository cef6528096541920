using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Cat-talk lines: the contact's word said one to three times, with one of its emojis.
/// Phase 0 is the contact speaking, phase 1 the player's reply.
/// </summary>
public static class ChatMessageGenerator
{
    public static ChatHistory GeneratePhase(string word, List<string> emojis, int phase)
    {
        var text = new StringBuilder();
        int words = Random.Range(1, 4);
        for (int i = 0; i < words; i++)
        {
            if (i > 0) text.Append(' ');
            text.Append(i == 0 ? word : word.ToLowerInvariant());
        }
        if (emojis != null && emojis.Count > 0)
            text.Append(' ').Append(emojis[Random.Range(0, emojis.Count)]);
        return new ChatHistory
        {
            chatText = text.ToString(),
            textOwner = phase == 1 ? ChatHistory.TextAuthor.Player : ChatHistory.TextAuthor.Contact
        };
    }
}
