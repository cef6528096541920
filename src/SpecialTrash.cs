/*
 * Empty component with no behaviour; only its presence on a GameObject carries meaning.
 */
using UnityEngine;

[DisallowMultipleComponent]
[AddComponentMenu("Gameplay/Special Trash (No Cleanliness Penalty)")]
public sealed class SpecialTrash : MonoBehaviour { }
