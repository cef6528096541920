/*
 * Sends Animator-driven or scripted expressions to SideCharacterAppearance's animated-face
 * channel, re-sending the current cell on enable, every LateUpdate and after animation properties
 * are applied. A face set by HoldFace overrides the serialized faceColumn and faceLine until
 * ReleaseFace. Outside play mode values are sent only while an Animation window preview runs;
 * otherwise the animated face is cleared.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>
/// Lets Animator clips drive the selected face through _CurrentRow/_CurrentLine.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(SideCharacterAppearance))]
public sealed class SideCharacterFaceController : MonoBehaviour, IAnimationWindowPreview
{
    [Tooltip("Atlas column, starting at 0. -1 keeps the character's randomized/authored column.")]
    [SerializeField, Min(-1)] private int faceColumn = -1;
    [Tooltip("Atlas row, starting at 0. -1 keeps the character's randomized/authored row.")]
    [SerializeField, Min(-1)] private int faceLine = -1;

    private SideCharacterAppearance appearance;
    private Vector2Int? heldFace;
    private bool previewing;

    private void OnEnable() => ApplyFace();
    private void LateUpdate() => ApplyFace();
    private void OnDidApplyAnimationProperties() => ApplyFace();
    public void HoldFace(int column, int line)
    {
        heldFace = new Vector2Int(Mathf.Max(0, column), Mathf.Max(0, line));
        ApplyFace();
    }
    public void ReleaseFace() { heldFace = null; ApplyFace(); }
    private void ApplyFace()
    {
        if (!isActiveAndEnabled) return;
        if (appearance == null) appearance = GetComponent<SideCharacterAppearance>();
        if (appearance == null) return;
        // Clearing in edit mode keeps serialized clip values from sticking on the appearance when
        // no preview is running.
        if (!Application.IsPlaying(gameObject) && !previewing) { appearance.ClearAnimatedFace(); return; }
        appearance.SetAnimatedFace(heldFace?.x ?? faceColumn, heldFace?.y ?? faceLine);
    }
    public void StartPreview() { previewing = true; ApplyFace(); }
    public void StopPreview() { previewing = false; if (appearance != null) appearance.ClearAnimatedFace(); }
    public Playable BuildPreviewGraph(PlayableGraph graph, Playable inputPlayable) => inputPlayable;
    public void UpdatePreviewGraph(PlayableGraph graph) { }
    /// <summary>
    /// Disabling drops any held face and clears the animated channel, so the character returns to
    /// its base expression.
    /// </summary>
    private void OnDisable() { heldFace = null; StopPreview(); }
}
