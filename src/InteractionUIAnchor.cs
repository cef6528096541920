using UnityEngine;

/// <summary>
/// Optional marker for the world position used by <see cref="InteractPromptUI"/>
/// and post-interaction UI. Position-only by design: prompts simply face the
/// active camera, while rotation and scale never leak through. Without this
/// component an interactive/highlightable object still anchors at its pivot;
/// a missing prompt overlay is created lazily once per target.
/// </summary>
[DisallowMultipleComponent]
[AddComponentMenu("Interaction/Interaction UI Anchor")]
public sealed class InteractionUIAnchor : MonoBehaviour
{
    [Tooltip("World-space offset from this object's pivot. Replaces the default (0, 0.3, 0) offset; ignores the object's rotation and scale.")]
    [SerializeField] private Vector3 offset = new Vector3(0f, 0.3f, 0f);

    /// <summary>
    /// The offset is added in world space, so rotating or scaling the object never moves the
    /// prompt.
    /// </summary>
    public Vector3 WorldPosition => transform.position + offset;
}
