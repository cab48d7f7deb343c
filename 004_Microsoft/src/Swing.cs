/*
 * Drives a seat swing physically on the server. The component is enabled only while
 * ActionEnterExitInteract reports a driver. While enabled and on the server, each physics step
 * applies an impulse at the driver's seat, scaled by the vertical input. The network object comes
 * from a networkStart callback on the nearest HawkNetworkBehaviour on this object or a parent;
 * until then FixedUpdate does nothing. When a player exits while the swing spins fast, the server
 * ragdolls that player.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(PlayerSwingInput))]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class Swing : MonoBehaviour
{
    /// <summary>
    /// Impulse per physics step at full input.
    /// </summary>
    private const float Player_SwingForce_Push = 10f;

    private new Rigidbody rigidbody;
    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;
    private PlayerSwingInput playerSwingInput;
    private ActionEnterExitInteract actionInteract;
    private PlayerSeat driversSeat;
    private HawkTransformSync transformSync;
    
    private void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        playerSwingInput = GetComponent<PlayerSwingInput>();
        actionInteract = GetComponent<ActionEnterExitInteract>();
        transformSync = GetComponent<HawkTransformSync>();

        if (actionInteract)
        {
	        actionInteract.onDriverChanged += OnDriverChanged;
	        actionInteract.onPlayerExited += OnPlayerExited;
            // Applies the driver state that exists at Awake.
            OnDriverChanged(actionInteract, null, actionInteract.GetDriverController());
        }
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
        }

        // This runs after the OnDriverChanged call above, so the swing starts disabled even when a
        // driver is already set. Only a later driver change re-enables it.
        enabled = false;
    }

    private void Start()
    {
        // The seat is resolved once here; later seat changes aren't picked up.
        driversSeat = actionInteract.GetDriversSeat();
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void FixedUpdate()
    {
        // Skips simulation until the network callback has arrived.
        if (networkObject == null)
            return;

        if (networkObject.IsServer())
        {
            if(actionInteract.GetDriverController())
            {
                SimulateSwing(playerSwingInput.GetLatestInput());
            }
        }
    }

    private void SimulateSwing(SwingInput input)
    {
        if (!rigidbody)
            return;

        if (driversSeat)
        {
            var seatPoint = driversSeat.GetSeatTransform();
            if (seatPoint)
            {
                // Example: input 0.5 gives an impulse of 5, and input 3 clamps to 1 and gives 10,
                // along the seat's forward axis.
                float force = Mathf.Clamp(input.vertical, -1f, 1f);
                force *= Player_SwingForce_Push;
                rigidbody.AddForceAtPosition(seatPoint.forward * force, seatPoint.position, ForceMode.Impulse);
            }
        }
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Uses Unity object truthiness, so a null or destroyed driver disables the component.
        enabled = currentDriver;
    }

    private void OnPlayerExited(PlayerController playerController)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            if (playerController && rigidbody)
            {
                // Angular velocity is in radians per second; slower spins let players leave
                // normally.
                if (rigidbody.angularVelocity.magnitude >= 5f)
                {
	                var playerCharacter = playerController.GetPlayerCharacter();
	                if (playerCharacter)
                    {
                        var ragdollController = playerCharacter.GetRagdollController();
                        if (ragdollController)
                        {
                            ragdollController.Ragdoll();
                        }
                    }
                }
            }
        }
    }
}
