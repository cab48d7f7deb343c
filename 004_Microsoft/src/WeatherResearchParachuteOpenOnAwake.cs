/*
 * Opens the chute from the server as soon as the networked object has been set up.
 */
using HawkNetworking;
using UnityEngine;

public class WeatherResearchParachuteOpenOnAwake : WeatherResearchParachute
{
    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if(networkObject.IsServer())
        {
            ServerSetChuteOpen(true);
        }
    }
}
