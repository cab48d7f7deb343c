/*
 * Plays a gong when a dynamic object strikes it and starts the linked snow blocker's cutscene.
 * NetworkStart subscribes the collision handler, and RegisterRPCs stores the id of the play RPC.
 * Each accepted hit sends that RPC to every peer, so all of them play the sound and particle. The
 * hit then resolves the configured GUID to a snow blocker and calls its ServerPlayCutscene.
 */
using System;
using HawkNetworking;
using UnityEngine;

public class IceCaveGong : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_PLAY_GONG;

    [SerializeField]
    private CollisionEvent gongCollision;
    [SerializeField]
    private string snowBlockerGUID;
    [SerializeField]
    private BaseParticle gongOneShotParticle;
    [SerializeField]
    [FMODUnity.EventRef]
    private string gongSound = "event:/Objects/IceCave/Objects_IceCave_Gong";

    /// <summary>
    /// Holds the Time.time of the last accepted hit, despite its name. It starts at 0, so hits in
    /// the first second of play are ignored.
    /// </summary>
    private float timeSinceLastGong;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_GONG = networkObject.RegisterRPC(ClientPlayGong);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        gongCollision.onCollisionEnter.AddListener(OnGongTriggerEntered);
    }

    private void OnGongTriggerEntered(CollisionEvent collisionEvent, Collision collision)
    {
        // Allows at most one gong per second. For example, with the last gong at 10.2, a hit at
        // 10.9 gives 0.7 and is dropped, while a hit at 11.2 passes. The collider, or a parent of
        // it, must carry a DynamicObject.
        if (Time.time - timeSinceLastGong >= 1f && collision.collider.GetComponentElseParent<DynamicObject>())
        {
            timeSinceLastGong = Time.time;
            networkObject.SendRPC(RPC_CLIENT_PLAY_GONG, RPCRecievers.All);
            Guid guid;
            // An empty or malformed GUID string still lets the gong play but skips the cutscene.
            if (Guid.TryParse(snowBlockerGUID, out guid))
            {
                GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
                if (guidComponent)
                {
                    IceCaveSnowBlocker snowBlocker = guidComponent.GetComponent<IceCaveSnowBlocker>();
                    if (snowBlocker)
                    {
                        snowBlocker.ServerPlayCutscene();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs on every peer, including the sender, because the RPC goes to All.
    /// </summary>
    private void ClientPlayGong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(gongSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(gongSound, transform.position);
        }
        if (gongOneShotParticle)
        {
            gongOneShotParticle.Play();
        }
    }
}
