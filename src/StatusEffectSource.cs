/*
 * Inspector context-menu helper that applies or removes its configured status effect through
 * GameManager, only in play mode and only when a GameManager instance exists.
 */
using UnityEngine;

public class StatusEffectSource : MonoBehaviour
{
    [SerializeField] private StatusEffectDefinition effect;

    [ContextMenu("Apply Effect (Play Mode)")]
    public void Apply()
    {
        if (!Application.isPlaying) return;
        if (GameManager.Instance != null)
            GameManager.Instance.ApplyStatusEffect(effect);
    }

    [ContextMenu("Remove Effect (Play Mode)")]
    public void Remove()
    {
        if (!Application.isPlaying) return;
        if (GameManager.Instance != null)
            GameManager.Instance.RemoveStatusEffect(effect);
    }
}
