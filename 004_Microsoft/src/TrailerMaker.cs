/*
 * Gives a seat a separately animated camera focus. Awake creates a new GameObject holding a
 * look-at camera focus and an Animator driven by controller, and registers the focus with the
 * seat's interaction. While the local player is seated, pressing Space plays the animator's "Play"
 * state, and the focus object is destroyed along with this component.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class TrailerMaker : HawkNetworkBehaviour
{

    [SerializeField]
    private RuntimeAnimatorController controller;

    private ActionEnterExitInteract actionInteract;

    private Animator animator;
    private CameraFocus cameraFocus;

    protected override void Awake()
    {
        base.Awake();

        GameObject cameraFocusGameObject = new GameObject("CameraFocus(" + gameObject.name + ")");

        cameraFocus = cameraFocusGameObject.AddComponent<CameraFocusLookAt>();
        animator = cameraFocusGameObject.AddComponent<Animator>();

        // Parenting it to this object's parent makes it a sibling, so destroying this object does
        // not take it along; OnDestroy removes it instead.
        cameraFocusGameObject.transform.parent = transform.parent;

        if(animator)
            animator.runtimeAnimatorController = controller;
        
        actionInteract = GetComponent<ActionEnterExitInteract>();
        if (actionInteract)
            actionInteract.SetCameraFocus(cameraFocus);

    }

    protected override void OnDestroy()
    {

        base.OnDestroy();

        if (cameraFocus)
            Destroy(cameraFocus.gameObject);
    }

    private void Update()
    {

        if (networkObject == null || !actionInteract)
            return;

        if (actionInteract.GetDriverController() && actionInteract.GetDriverController().IsLocal())
        {
            if (Input.GetKeyDown(KeyCode.Space))
            {
                animator?.Play("Play");
            }
        }

    }
}
