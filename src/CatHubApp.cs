/*
 * Runs a timed "use the app" transition. The window pops open, a full-screen image fades to black,
 * and while the screen is black the PC is closed, the sink clip plays, the player is teleported to
 * a random destination and trash is spawned near the desk. The screen then fades back, the window
 * closes and the action's effects are applied through GameManager. _computerClosed and
 * _usagePending carry state from the under-fade callback to the final one. pC_Main can call
 * CancelApp until the black-screen step commits the usage, and cancelling stops the sequence and
 * clears the fade.
 */
using UnityEngine;
using PrimeTween;
using UnityEngine.UI;

public class CatHubApp : MonoBehaviour, IApp
{
    // UI references
    [SerializeField] private GameObject CatHubWindow;
    [SerializeField] private UnityEngine.UI.Image fadeUI;
    [SerializeField] private PC_Main pC_Main;

    // Transition
    [Header("Transition audio")]
    [SerializeField] private AudioSource sinkSource;
    [SerializeField] private float fadeDuration = 0.4f;
    [SerializeField] private float blackScreenHold = 0.5f;

    // After Use
    [Header("After Use")]
    [Tooltip("One non-empty point is chosen at random for the player.")]
    [SerializeField] private Transform[] destinationPoints;
    [SerializeField] private GameObject trashPrefab;
    [Tooltip("Fixed spawn position and rotation for trash on the desk.")]
    [SerializeField] private Transform trashSpawnPoint;
    [SerializeField, Min(0f), Tooltip("Random horizontal spawn radius around the trash point, in world units.")]
    private float trashSpawnRadius = 0.08f;
    [SerializeField]
    private string actionId = "PC_CatHub";

    // Tween
    private Sequence _usageSequence;
    /// <summary>
    /// Set once the under-fade step has called ClosePC, so CloseApp skips pC_Main.CloseApp
    /// afterwards; each open resets it.
    /// </summary>
    private bool _computerClosed;
    /// <summary>
    /// True only after the under-fade step passes its game-state check; FinishUsageAfterFade
    /// consumes it, and CancelApp clears it so a cancelled run applies no effects.
    /// </summary>
    private bool _usagePending;

    /// <summary>
    /// The black screen lasts at least blackScreenHold, or longer for the sink clip: hold 0.5 with
    /// a 1.2 s clip gives max(0.5, 1.28) = 1.28 s.
    /// </summary>
    private float BlackScreenDuration =>
        Mathf.Max(blackScreenHold, sinkSource != null && sinkSource.clip != null ? sinkSource.clip.length + 0.08f : 0f);

    public void StartApp()
    {
        OpenApp();
    }

    private void OpenApp()
    {
        // A second open while the sequence runs is ignored rather than restarting or stacking the
        // transition.
        if (_usageSequence.isAlive)
        {
            return;
        }

        _computerClosed = false;
        _usagePending = false;
        // Every exit path (commit, close, cancel) removes this registration again.
        pC_Main.RegisterAppCancellation(this, CancelApp);

        var rect = CatHubWindow.GetComponent<RectTransform>();
        CatHubWindow.SetActive(true);
        // Starting at zero scale lets the first tween grow the window into view.
        rect.localScale = Vector3.zero;

        // The steps run in order: a 0.2 s pop, a fade to black, the commit callback, a hold, a
        // fade back and the finish callback. With the defaults and no clip this is 0.2 + 0.4 + 0.5
        // + 0.4 = 1.5 s.
        _usageSequence = Sequence.Create()
            .Chain(Tween.Scale(rect, Vector3.one, 0.2f, Ease.OutSine))
            .Chain(Tween.Alpha(fadeUI, 1f, fadeDuration, Ease.InSine))
            .ChainCallback(CompleteUsageUnderFade)
            .ChainDelay(BlackScreenDuration)
            .Chain(Tween.Alpha(fadeUI, 0f, fadeDuration, Ease.OutSine))
            .ChainCallback(FinishUsageAfterFade);
    }

    private void ApplyUsageEffects()
    {
        GameManager.Instance.TryGetHappyById(actionId);
        GameManager.Instance.SpendTime(actionId);
    }

    private void CompleteUsageUnderFade()
    {
        var manager = GameManager.Instance;
        // If the game ended or a day transition began during the fade, the run is abandoned:
        // CancelApp stops the remaining steps and clears the fade, so no effects are applied.
        if (manager == null || manager.IsGameOverActive || manager.IsDayTransitionActive)
        {
            CancelApp();
            return;
        }

        // From here the usage is committed. The cancellation hook is dropped, and the flags tell
        // CloseApp that the PC is already closed and tell the finish step that effects are owed.
        pC_Main.UnregisterAppCancellation(this);
        _computerClosed = true;
        _usagePending = true;
        pC_Main.ClosePC();
        // Blocks use for the rest of the hold plus the fade-back, which is about the time until
        // the screen clears.
        InputManager.BlockUseFor(BlackScreenDuration + fadeDuration);

        // Sink sound
        if (sinkSource != null && sinkSource.clip != null)
        {
            sinkSource.Play();
        }

        // Random teleport
        var destination = ChooseDestination();
        var player = SceneVariables.Instance.player;
        if (destination != null && player != null)
        {
            if (player.TryGetComponent<PlayerController>(out var controller))
            {
                controller.Teleport(destination.position, destination.rotation);
            }
            else
            {
                Debug.LogWarning("CatHub: the player needs a PlayerController to teleport.", this);
            }
        }
        else
        {
            Debug.LogWarning("CatHub: assign destination points and a scene player for the transition.", this);
        }

        // Spawn trash
        if (trashPrefab != null && trashSpawnPoint != null)
        {
            // The offset lies in the horizontal plane: the circle's y becomes world z. A negative
            // radius is treated as zero, so the trash lands exactly on the spawn point.
            var circle = Random.insideUnitCircle * Mathf.Max(0f, trashSpawnRadius);
            var position = trashSpawnPoint.position + new Vector3(circle.x, 0f, circle.y);
            SaveAssets.Spawn(trashPrefab, position, trashSpawnPoint.rotation);
        }
    }

    private void FinishUsageAfterFade()
    {
        // The flag is read and cleared before closing, so effects are applied at most once per
        // run, and only if the game state still allows it after the fade.
        var actionComplete = _usagePending;
        _usagePending = false;
        CloseApp();

        var manager = GameManager.Instance;
        if (actionComplete && manager != null && !manager.IsGameOverActive && !manager.IsDayTransitionActive)
        {
            ApplyUsageEffects();
        }
    }

    private Transform ChooseDestination()
    {
        Transform selected = null;
        var valid = 0;
        if (destinationPoints == null)
        {
            return null;
        }

        foreach (var point in destinationPoints)
        {
            // Reservoir selection: the k-th non-null point replaces the choice with probability
            // 1/k, so each non-null point is equally likely in one pass. With three points, the
            // third wins with 1/3 and the second with 1/2 × 2/3 = 1/3. With only null entries the
            // result is null.
            if (point != null && Random.Range(0, ++valid) == 0)
            {
                selected = point;
            }
        }
        return selected;
    }

    public void CloseApp()
    {
        pC_Main.UnregisterAppCancellation(this);
        // Skipped when the under-fade step already closed the PC.
        if (!_computerClosed)
        {
            pC_Main.CloseApp();
        }
        CatHubWindow.SetActive(false);
    }

    private void CancelApp()
    {
        if (_usageSequence.isAlive)
        {
            _usageSequence.Stop();
        }
        _usagePending = false;
        if (sinkSource != null)
        {
            sinkSource.Stop();
        }
        // Alpha is reset at once so a cancelled transition does not leave the screen black.
        var color = fadeUI.color;
        color.a = 0f;
        fadeUI.color = color;
        CatHubWindow.SetActive(false);
        if (pC_Main != null)
        {
            pC_Main.UnregisterAppCancellation(this);
        }
    }

    private void OnDisable()
    {
        // Disabling mid-transition cancels it; an idle disable does nothing.
        if (_usageSequence.isAlive)
        {
            CancelApp();
        }
    }
}
