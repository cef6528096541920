using System;

/// <summary>
/// One chat entry, serialized with its owner and flags.
/// </summary>
[Serializable]
public class ChatHistory {
    public string chatText;
    public int textOwner;
    public bool isSystem;
    public bool isSecret;
}
