/*
 * Plays a fly-away animation on all clients when a player character enters the trigger, with the
 * server deciding. Awake hooks the nearest network behaviour on this object or a parent, which
 * registers the RPC and later supplies the network object. On the first player entry the server
 * sends the RPC to all receivers, and each receiver fires the animator trigger.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class SeagullFlyawayTrigger : ColliderTriggerEvent
{
    #region Variables
    /// <summary>
    /// RPC id set in RegisterRPCs and sent from OnTriggerEnter.
    /// </summary>
    private byte RPC_CLIENT_SEAGULL_TRIGGER;

    private HawkNetworkObject networkObject;

    private Animator animator;

    private bool bServerTriggered;
    #endregion

    #region Unity Functions
    private void Awake()
    {
        HawkNetworkBehaviour networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();

        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }

        animator = GetComponent<Animator>();
    }
    #endregion

    #region Functions
    void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SEAGULL_TRIGGER = networkObject.RegisterRPC(ClientSeagullTrigger);
    }

    void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected override void OnTriggerEnter(Collider other)
    {
        base.OnTriggerEnter(other);

        if (bServerTriggered)
            return;

        // networkObject stays null until NetworkStart, so before that, or off the server, only the
        // base handling runs.
        if (other.GetComponentInParent<PlayerCharacter>() && networkObject != null && networkObject.IsServer())
        {
            bServerTriggered = true;
            networkObject.SendRPC(RPC_CLIENT_SEAGULL_TRIGGER, true, RPCRecievers.All);
        }
    }

    void ClientSeagullTrigger(HawkNetReader reader, HawkRPCInfo info)
    {
        if(animator)
            animator.SetTrigger("tFlyaway");
    }
    #endregion
}
