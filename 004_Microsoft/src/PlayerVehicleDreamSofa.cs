/*
 * Mirrors a PlayerVehicleRoad's engine and horn state into the animator's bEngineOn and bHorn
 * booleans by subscribing at network start. It expects a PlayerVehicleRoad on the same object and
 * skips updates when no animator is assigned.
 */
using UnityEngine;

public class PlayerVehicleDreamSofa : HawkNetworking.HawkNetworkSubBehaviour
{
    [SerializeField] private Animator animator;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        PlayerVehicleRoad vehicle = GetComponent<PlayerVehicleRoad>();
        vehicle.onEngineStateChanged.AddCallback(OnEngineStateChanged);
        vehicle.onHornStateChanged.AddCallback(OnHornStateChanged);
    }

    private void OnHornStateChanged(bool bHorn)
    {
        if (animator)
        {
            animator.SetBool("bHorn", bHorn);
        }
    }

    private void OnEngineStateChanged(bool bEngineOn)
    {
        if (animator)
        {
            animator.SetBool("bEngineOn", bEngineOn);
        }
    }
}
