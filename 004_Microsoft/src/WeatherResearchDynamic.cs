/*
 * Controls a research item that the server removes when a drone collects it or once it has come to
 * rest. On the server, a fixed-step coroutine tracks how long the speed stays at or below 0.1.
 * After one second at rest, it tells all peers to play the destroy effect and hide the item, and
 * it destroys the network object half a second later. Collection fires onServerCollected and hands
 * the object to VanishComponent.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WeatherResearchDynamic : HawkNetworkSubBehaviour
{
    [SerializeField]
    private Rigidbody rigidbody;

    [SerializeField]
    private BaseParticleInstance destroyParticleInstance;

    public Action<PlayerWeatherDrone, WeatherResearchDynamic> onServerCollected;

    private byte RPC_CLIENT_DESTROYED;


    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DESTROYED = networkObject.RegisterRPC(ClientDestroyed, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Unity cannot start a coroutine on an inactive object, so the rest check starts only when
        // the object is active.
        if(networkObject.IsServer() && gameObject.activeInHierarchy)
        {
            StartCoroutine(ServerCheckIfNotMoving());
        }
    }

    public void ServerCollected(PlayerWeatherDrone weatherDrone)
    {
        // An inactive object is ignored, e.g. one already hidden by the destroy RPC.
        if(networkObject == null || !networkObject.IsServer() || !gameObject.activeInHierarchy)
        {
            return;
        }

        onServerCollected?.Invoke(weatherDrone, this);

        VanishComponent.VanishAndDestroy(gameObject);
    }

    private IEnumerator ServerCheckIfNotMoving()
    {
        WaitForFixedUpdate waitForFixedUpdate = new WaitForFixedUpdate();

        float timeSinceNotMoving = Time.time;
        bool bNotMoving = false;

        while (true)
        {
            yield return waitForFixedUpdate;

            // Moving faster than 0.1 resets the rest state.
            if(rigidbody.velocity.magnitude > 0.1f)
            {
                bNotMoving = false;
            }
            else
            {
                // The first slow step records the time, and later slow steps measure from it. For
                // example, slow from 2.0 s means that at 3.0 s the elapsed 1.0 triggers the
                // destroy. The timer then resets, so the check repeats each second while the item
                // stays at rest.
                if(bNotMoving)
                {
                    if(Time.time - timeSinceNotMoving >= 1.0f)
                    {
                        timeSinceNotMoving = Time.time;

                        networkObject.SendRPC(RPC_CLIENT_DESTROYED, RPCRecievers.All);
                        networkObject.Destroy(0.5f);
                    }
                }
                else
                {
                    bNotMoving = true;
                    timeSinceNotMoving = Time.time;
                }
            }
        }
    }

    private void ClientDestroyed(HawkNetReader reader, HawkRPCInfo info)
    {
        destroyParticleInstance.PopPlayPush(SoundRoom.None);
        gameObject.SetActive(false);
    }
}
