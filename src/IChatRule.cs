/*
 * Contract invoked on a player reply, given the messenger manager and contact.
 */
using UnityEngine;

public interface IChatRule { void OnPlayerReply(MessengerManager manager, ChatData contact); }
