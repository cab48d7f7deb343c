/*
 * Plays space hopper bounce sounds on every peer. This component is not a network behaviour, so
 * Awake hooks its RPC registration and network start into PlayerSpaceHopper's callbacks. Bounce
 * plays a one-shot attached to the body and, on the server, relays the big-or-small choice to all
 * peers. ClientBounce replays the sound on peers other than the server.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;

public class PlayerSpaceHopperSound : MonoBehaviour
{
    [SerializeField, EventRef] private string bounceSound = "event:/Objects/Objects_SpaceHopper_Bounce";
    [SerializeField, EventRef] private string bounceSoundBig = "event:/Objects/Objects_SpaceHopper_BigBounce";

    private byte RPC_CLIENT_BOUNCE;
    private PlayerSpaceHopper playerSpaceHopper;
    private HawkNetworkObject networkObject;
    private Rigidbody rigidbody;

    private void Awake()
    {
        playerSpaceHopper = GetComponent<PlayerSpaceHopper>();
        if(playerSpaceHopper)
        {
            playerSpaceHopper.networkStart.AddCallback(this.NetworkStart);
            playerSpaceHopper.registerRPCs.AddCallback(this.RegisterRPCs);
        }
        rigidbody = GetComponent<Rigidbody>();
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_BOUNCE = networkObject.RegisterRPC(ClientBounce);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void Bounce(bool bBigBounce = false)
    {
        // Without a rigidbody, neither the sound nor the relay happens.
        if (!rigidbody)
        {
            return;
        }

        EventInstance instance = RuntimeManager.CreateInstance(bBigBounce ? bounceSoundBig : bounceSound);
        RuntimeManager.AttachInstanceToGameObject(instance, transform, rigidbody);
        instance.start();
        // Releasing right after start lets FMOD free the instance once it has finished playing.
        instance.release();

        // Only the server relays, so a client calling Bounce from ClientBounce does not resend.
        if(networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPCUnreliable(RPC_CLIENT_BOUNCE, RPCRecievers.All, bBigBounce);
        }
    }

    private void ClientBounce(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already played this sound locally in Bounce.
        if (networkObject.IsServer())
        {
            return;
        }

        Bounce(reader.ReadBoolean());
    }
}
