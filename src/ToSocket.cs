using UnityEngine;

/// <summary>
/// Keeps this object on a socket (its position and rotation) every frame while enabled.
/// </summary>
public class ToSocket : MonoBehaviour
{
    [SerializeField] private Transform socket;

    private void LateUpdate()
    {
        if (socket != null) transform.SetPositionAndRotation(socket.position, socket.rotation);
    }
}
