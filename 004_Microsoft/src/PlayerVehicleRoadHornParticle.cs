/*
 * Plays every listed particle effect when the road vehicle's horn turns on and stops them all when
 * it turns off, driven by the horn state callback registered in NetworkStart.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerVehicleRoadHornParticle : HawkNetworkSubBehaviour
{
    [SerializeField]
    private BaseParticle[] playOnHornOnParticles;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The GetComponent result is used directly, so a PlayerVehicleRoad must be on the same
        // object.
        GetComponent<PlayerVehicleRoad>().onHornStateChanged.AddCallback(OnHornStateChanged);
    }

    private void OnHornStateChanged(bool bHornOn)
    {
        if (bHornOn)
        {
            if (playOnHornOnParticles != null)
            {
                for (int i = 0; i < playOnHornOnParticles.Length; i++)
                {
                    playOnHornOnParticles[i].Play();
                }
            }
        }
        else if (playOnHornOnParticles != null)
        {
            for (int j = 0; j < playOnHornOnParticles.Length; j++)
            {
                playOnHornOnParticles[j].Stop();
            }
        }
    }
}
