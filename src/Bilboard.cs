/*
 * Keeps this object turned toward CameraManager's current camera every frame, and follows a camera
 * switch.
 */
using UnityEngine;

public class Bilboard : MonoBehaviour
{
    private GameObject curCamera;
    
    private void Start()
    {
        curCamera = CameraManager.Instance.currentCamera;
    }

    private void Update()
    {
        if (curCamera != CameraManager.Instance.currentCamera) curCamera = CameraManager.Instance.currentCamera;
        transform.LookAt(curCamera.transform.position);
        // LookAt points +Z at the camera, so a 180° yaw turns it to point away.
        transform.Rotate(new Vector3(0, 180, 0));
    }
    
}
