/*
 * Per-contact messenger asset: avatar, colour, wording, emoji lists, call ability and an optional
 * special rule.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenuAttribute]
public class ChatData : ScriptableObject
{
public Sprite characterAvatar;
public Color characterColor;
public string characterWord;
public List<string> characterEmoji;
public List<string> answerEmoji;
[Tooltip("Days without a sent reply before this contact goes offline. 0 = never.")] [Min(0)]
public int timeToForger;
public bool canCall;
[SerializeField] ScriptableObject specialRule;
/// <summary>
/// Null when the assigned asset does not implement IChatRule.
/// </summary>
public IChatRule Rule => specialRule as IChatRule;
}
