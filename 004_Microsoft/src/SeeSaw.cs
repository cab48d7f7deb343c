/*
 * Drives a seesaw on the server by pushing its hinge rigidbody upward under whichever chair's
 * rider holds the push-up input. The component disables itself at NetworkStart, and the chairs'
 * driver-changed events re-enable it while a chair has a driver, so FixedUpdate applies forces
 * only when someone is seated. Clients return early from FixedUpdate.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkTransformSync))]
[RequireComponent(typeof(ToolChunkSorter))]
public class SeeSaw : HawkNetworkBehaviour
{
    [SerializeField] private SeeSawChair leftChair = null;
    [SerializeField] private SeeSawChair rightChair = null;
    [SerializeField] private Rigidbody hingRigidbody = null;

    private HawkTransformSync transformSync;
    /// <summary>
    /// Applied with ForceMode.Force on every physics step, so the push continues as long as the
    /// input is held.
    /// </summary>
    private const float Force = 5000f;
    
    protected override void Awake()
    {
        base.Awake();
        transformSync = GetComponent<HawkTransformSync>();
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Disabling stops FixedUpdate until a chair gains a driver.
        this.enabled = false;
        if (leftChair && rightChair)
        {
            leftChair.onDriverChanged += OnDriverChanged;
            rightChair.onDriverChanged += OnDriverChanged;
        }
    }

    private void FixedUpdate()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;
        
        if (!leftChair || !rightChair || !hingRigidbody)
            return;
        
        if (leftChair.GetPlayerSeeSawInput() && leftChair.GetPlayerSeeSawInput().GetLatestInput().bPushup)
        {
            // Applying the force at the chair's position rather than at the centre produces torque
            // about the hinge.
            hingRigidbody.AddForceAtPosition(Vector3.up * Force, leftChair.transform.position, ForceMode.Force);
        }

        if (rightChair.GetPlayerSeeSawInput() && rightChair.GetPlayerSeeSawInput().GetLatestInput().bPushup)
        {
            hingRigidbody.AddForceAtPosition(Vector3.up * Force, rightChair.transform.position, ForceMode.Force);
        }
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (leftChair && rightChair)
        {
            // Stays enabled if either chair reports a driver or the event carries a new one; it
            // turns off only when both are empty and the change leaves no driver.
            this.enabled = leftChair.HasDriver() || rightChair.HasDriver() || currentDriver;
        }
    }
}
