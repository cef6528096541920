using System;
using UnityEngine;

/// <summary>
/// A per-hold counter consumed once when an activity ends. The multiplier grows
/// linearly with uses up to the configured maximum.
/// </summary>
[Serializable]
public sealed class HeldActivityReward
{
    [SerializeField][Min(1)] private int usesForMaximum = 6;
    [SerializeField][Min(0f)] private float maximumMultiplier = 2f;

    /// <summary>
    /// Multiplier is linear in uses and capped. With the defaults, 3 uses gives 2 * 3/6 = 1, and 6
    /// or more uses gives 2.
    /// </summary>
    public float Multiplier(int uses) =>
        Mathf.Max(0f, maximumMultiplier) * Mathf.Clamp01((float)uses / Mathf.Max(1, usesForMaximum));

    public void Finish(string actionId, ref int uses)
    {
        // The count is zeroed before any early return, so uses made during a transition or game
        // over are discarded rather than carried over.
        int completed = uses;
        uses = 0;
        var gm = GameManager.Instance;
        if (completed <= 0 || gm == null || gm.IsDayTransitionActive || gm.IsGameOverActive)
            return;
        float multiplier = Multiplier(completed);
        if (multiplier > 0f)
            gm.TryGetHappyById(actionId, multiplier, 1f);
    }
}
