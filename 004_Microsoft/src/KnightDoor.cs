/*
 * Animates a stone door through Animator triggers and plays a networked moving sound for it. Only
 * the server keeps its Animator enabled, and only the server may start or stop the sound, which
 * goes to all peers by RPC. Toggle and Set route through SetOpen, which records the state and
 * fires the open or close trigger.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class KnightDoor : HawkNetworkBehaviour, IWobblySetBool
{
    private byte RPC_CLIENT_SET_MOVING_SOUND;

    [SerializeField]
    private GameObject doorBaseObject;
    [SerializeField]
    [EventRef]
    private string doorSound = "event:/Objects/Objects_SwordCave_StoneDoor";

    /// <summary>
    /// Last requested state; Toggle flips this, not the Animator's actual pose.
    /// </summary>
    private bool bOpen;
    private FMOD.Studio.EventInstance soundInstance;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (!networkObject.IsServer())
        {
            Animator animator = GetComponent<Animator>();
            if (animator)
            {
                // Clients turn the Animator off, so the triggers below only drive the door on the
                // server.
                animator.enabled = false;
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_MOVING_SOUND = networkObject.RegisterRPC(ClientSetMovingSound);
    }

    public void StartMovingSound()
    {
        SetMovingSound(true);
    }

    public void StopMovingSound()
    {
        SetMovingSound(false);
    }

    public void SetMovingSound(bool bMoving)
    {
        // Ignored on clients and before the network object exists.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_MOVING_SOUND, RPCRecievers.All, bMoving);
        }
    }

    public void Toggle()
    {
        SetOpen(!bOpen);
    }

    public void Set(bool bValue)
    {
        SetOpen(bValue);
    }

    public void SetOpen(bool bOpen)
    {
        this.bOpen = bOpen;

        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            if (bOpen)
            {
                animator.SetTrigger("tOpen");
            }
            else
            {
                animator.SetTrigger("tClose");
            }
        }
    }

    private void ClientSetMovingSound(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bMoving = reader.ReadBoolean();
        if (bMoving)
        {
            // A running sound is not restarted, and nothing plays if no door base object is set.
            if (!soundInstance.isValid())
            {
                if (doorBaseObject)
                {
                    soundInstance = RuntimeManager.CreateInstance(doorSound);
                    RuntimeManager.AttachInstanceToGameObject(soundInstance, doorBaseObject.transform);
                    soundInstance.start();
                }
            }
        }
        else
        {
            if (soundInstance.isValid())
            {
                // The cue lets the FMOD event move past its sustain point and finish; release
                // frees it once it stops.
                soundInstance.triggerCue();
                soundInstance.release();
                // Clearing the handle lets the next start create a new instance.
                soundInstance.clearHandle();
            }
        }
    }
}
