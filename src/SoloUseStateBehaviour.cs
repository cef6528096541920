using UnityEngine;

/// <summary>
/// Optional clip marker for Solo Use animations. Place it on an Animator state
/// only when that clip should automatically pick, hold and place the item.
/// </summary>
public class SoloUseStateBehaviour : StateMachineBehaviour
{
    /// <summary>
    /// Passed to PlayerInteractActive on every state entry.
    /// </summary>
    [Tooltip("Разрешить одно нажатие на следующий шаг комбо до завершения текущего.")]
    [SerializeField] private bool allowCombo;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Looks up the parent chain, so the Animator may sit on a child of the user; without a
        // PlayerInteractActive the callbacks do nothing.
        var user = animator.GetComponentInParent<PlayerInteractActive>();
        if (user != null) user.SoloUseStateEntered(animator, stateInfo.fullPathHash, layerIndex, allowCombo);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        var user = animator.GetComponentInParent<PlayerInteractActive>();
        if (user != null) user.SoloUseStateExited(animator, stateInfo.fullPathHash, layerIndex);
    }
}
