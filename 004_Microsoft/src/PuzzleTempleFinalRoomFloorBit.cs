/*
 * Raises or lowers one floor platform and plays its rise or fall sound. The server's animator
 * moves the platform. SetFloorRaised sets the animator parameters and, on the server, forwards the
 * value to the other peers. There ClientSetRaising calls SetFloorRaised again, so every peer
 * records the state and starts the sound. OnFloorFin, on the server, tells all peers to end the
 * sound with a cue and free the handle.
 */
using UnityEngine;
using FMOD.Studio;
using HawkNetworking;
using FMODUnity;

[RequireComponent(typeof(Animator))]
public class PuzzleTempleFinalRoomFloorBit : HawkNetworkBehaviour
{
    //In the editor:
    [SerializeField, FMODUnity.EventRef]
    private string soundRaise = "event:/Objects/Temple/Objects_SimonSays_PlatformRise";
    [SerializeField, FMODUnity.EventRef]
    private string soundFall = "event:/Objects/Temple/Objects_SimonSays_PlatformFall";

    //Rpcs
    private byte RPC_CLIENT_SET_RAISING;
    private byte RPC_CLIENT_FIN_RAISING;
    //Components
    private Animator animator;
    //Runtime:
    private bool bRaised;
    /// <summary>
    /// Holds one rise or fall sound at a time. A new SetFloorRaised call plays no new sound while a
    /// handle is still held, until ClientFinRaising clears it.
    /// </summary>
    private EventInstance soundInstance;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_RAISING = networkObject.RegisterRPC(ClientSetRaising);
        RPC_CLIENT_FIN_RAISING = networkObject.RegisterRPC(ClientFinRaising);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (soundInstance.isValid())
        {
            // Stopped at once and released, so the instance does not outlive the platform.
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        //set animations on server only
        if (animator)
        {
            animator.enabled = networkObject.IsServer();
        }
    }

    public void SetFloorRaised(bool bValue)
    {
        bRaised = bValue;

        if (animator)
        {
            animator.SetBool("bUp", bValue);
            // bUp picks the direction and tMoving starts the move. On clients, NetworkStart leaves
            // the animator disabled.
            animator.SetTrigger("tMoving");
        }

        //send rpc
        if(networkObject != null && networkObject.IsServer())
        {
            // Others, not All: the server has already run this method and must not get the value
            // back.
            networkObject.SendRPC(RPC_CLIENT_SET_RAISING, RPCRecievers.Others, bValue);
        }

        if (!soundInstance.isValid())
        {
            // The direction picks the event: true gives the rise sound, false the fall sound.
            soundInstance = RuntimeManager.CreateInstance(bValue ? soundRaise : soundFall);
            RuntimeManager.AttachInstanceToGameObject(soundInstance, transform);
            soundInstance.start();
        }
    }

    public void OnFloorFin()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_FIN_RAISING, RPCRecievers.All);
        }
    }

    private void ClientSetRaising(HawkNetReader reader, HawkRPCInfo info)
    {
        //serve does not have to recieve
        if (networkObject.IsServer())
        {
            // Keeps the server from applying its own value again, which would re-send the RPC from
            // inside SetFloorRaised.
            return;
        }

        bool bValue = reader.ReadBoolean();
        SetFloorRaised(bValue);
    }

    private void ClientFinRaising(HawkNetReader reader, HawkRPCInfo info)
    {
        if (soundInstance.isValid())
        {
            // After the cue, release lets the event finish by itself, and clearHandle lets the
            // next SetFloorRaised create a new sound.
            soundInstance.triggerCue();
            soundInstance.release();
            soundInstance.clearHandle();
        }
    }

    public bool IsFloorRaised()
    {
        return bRaised;
    }
}
