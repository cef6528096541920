/*
 * Chat rule that, with probability workChance, waits replyDelay and then optionally sends a secret
 * message and calls TryGetHappy with happyChance.
 */
using PrimeTween;
using UnityEngine;

[CreateAssetMenu(menuName = "Chat Rules/Roll Luck Wheel")]
public class RollLuckRule : ScriptableObject, IChatRule
{
    [SerializeField] private float happyChance = 0.30f;
    [SerializeField] private float workChance = 0.50f;
    [SerializeField] private bool sendSecretMessage;
    [SerializeField][Min(0f)] private float replyDelay = 0.15f;

    public void OnPlayerReply(MessengerManager manager, ChatData contact)
    {
        if (Random.value > workChance) return;

        Tween.Delay(manager, replyDelay, target =>
        {
            // Checked again inside the callback, because the manager may be disabled or a load may
            // have started during the delay.
            if (!target.isActiveAndEnabled || MorningSave.IsLoading || GameManager.Instance == null) return;
            if (sendSecretMessage) target.AddSecretMessage(contact);
            GameManager.Instance.TryGetHappy(happyChance, 1, true);
        }, false, false);
    }
}
