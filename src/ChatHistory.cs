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

    /// <summary>
    /// Values of textOwner, as ChatMain reads them.
    /// </summary>
    public static class TextAuthor {
        public const int Contact = 0;
        public const int Player = 1;
        public const int System = 2;
    }
}
