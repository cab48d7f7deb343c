/*
 * On the server only, gives the required colour component a random primary colour at Start, which
 * is then replicated or queued for replication.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleCustomizeColour))]
public class PlayerVehicleCustomizeColourRnd : MonoBehaviour
{
    void Start()
    {
        if(HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            PlayerVehicleCustomizeColour vehicleCustomizeRnd = GetComponent<PlayerVehicleCustomizeColour>();
            if(vehicleCustomizeRnd)
            {
                vehicleCustomizeRnd.RndPrimaryColour();
            }
        }
    }
}
