/*
 * Switches the scene between free play and sitting at the computer. StartPC, called from the
 * interact point registered in Awake or from OpenPC, enables the PC camera and dummy, hides the
 * player mesh, fades the start point and calls pcMain.StartPC. ClosePC undoes the first four steps
 * but does not notify pcMain.
 */
using UnityEngine;

public class PC_Model : MonoBehaviour
{
    [SerializeField] private GameObject _startInteract;
    [SerializeField] private PC_Main pcMain;
    [SerializeField] private Transform playerSocket;
    [SerializeField] private PlayerVisual playerVisual;
    [SerializeField] private GameObject pcDummy;
    [SerializeField] private GameObject pcCamera;
    
    private InteractPoint startPoint;

    private void Awake()
    {
        // Awake must run before OpenPC or ClosePC, since both use startPoint.
        startPoint = _startInteract.GetComponent<InteractPoint>();
        startPoint.Setup(StartPC);
    }

    private InteractionResult StartPC()
    {
        pcCamera.SetActive(true);
        playerVisual.SetMeshVisibility(false);
        pcDummy.SetActive(true);
        startPoint.FadeInteract(true);
        pcMain.StartPC();

        return new InteractionResult();
    }

    public void OpenPC()
    {
        StartPC();
    }

    public void ClosePC()
    {
        pcCamera.SetActive(false);
        playerVisual.SetMeshVisibility(true);
        pcDummy.SetActive(false);
        startPoint.FadeInteract(false);
    }

}
