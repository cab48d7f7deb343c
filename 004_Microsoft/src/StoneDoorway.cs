/*
 * Stone door whose open or closed state is animated only on the server through the Animator bool
 * "bOpened"; clients disable their Animator. A player trigger opens the door when the first player
 * enters and closes it when the last one leaves. SetDoorMoving starts or ends a looping door sound
 * locally, and on the server also relays the same flag to other peers, whose RPC handler applies
 * it.
 */
using HawkNetworking;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class StoneDoorway : HawkNetworkBehaviour, IWobblySetBool
{
    private byte RPC_CLIENT_SET_DOOR_MOVING;

    [SerializeField] private Transform doorTransform;
    [SerializeField] private Rigidbody doorRigidbody;
    [SerializeField] [EventRef] private string doorSound = "event:/Objects/Objects_JungleCaveDoor";
    [SerializeField] private SoundRoomData soundRoom;
    [SerializeField] private WobblyPlayerCharacterTrigger colliderTrigger;

    private Animator animator;
    /// <summary>
    /// Tracked on every peer, but only drives the animator on the server.
    /// </summary>
    private bool bDoorOpen;

    /// <summary>
    /// Stays invalid until the sound is first started. It is cleared after release so the next
    /// start creates a fresh instance.
    /// </summary>
    private EventInstance doorSoundInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    { 
	    base.RegisterRPCs(networkObject);

	    RPC_CLIENT_SET_DOOR_MOVING = networkObject.RegisterRPC(ClientSetDoorMoving); 
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        animator = GetComponent<Animator>();
        if (!networkObject.IsServer())
        {
	        if (animator)
	        {
		        // Clients do not run the door animation themselves.
		        animator.enabled = false;
	        }
        }
        
        if (colliderTrigger)
        {
	        // These are the trigger's server-side events, so the door opens and closes from server
	        // logic.
	        colliderTrigger.onServerFirstPlayerEnter += x => SetDoorOpen(true);
	        colliderTrigger.onServerLastPlayerExit += x => SetDoorOpen(false);
        }
    }

    protected override void OnDestroy()
    {
	    base.OnDestroy();
	    // Stops at once and releases through the sound room manager, matching how SetDoorMoving
	    // created the instance.
	    if (doorSoundInstance.isValid())
	    {
		    doorSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
		    WobblySoundRoomManager.ReleaseInstance(soundRoom, doorSoundInstance);
	    }
    }

    #region Public Functions

    public void ToggleDoor()
    {
		// On a client this flips only the local flag, because SetDoorOpen touches the animator
		// only on the server.
		SetDoorOpen(!bDoorOpen);
    }

    public void Toggle()
    {
	    ToggleDoor();
    }

    public void Set(bool bValue)
    {
        // Unlike ToggleDoor and SetDoorOpen, this ignores calls on clients and before network
        // start.
        if (networkObject == null || !networkObject.IsServer())
            return;
        
        SetDoorOpen(bValue);
    }

    public void SetDoorOpen(bool bDoorOpen)
    {
	    // An unchanged value returns early, so repeated trigger events don't re-set the animator.
	    if (this.bDoorOpen == bDoorOpen)
            return;
        this.bDoorOpen = bDoorOpen;

        if (networkObject != null && networkObject.IsServer())
	    {
		    if (animator)
		    {
			    animator.SetBool("bOpened", bDoorOpen);
		    }
	    }
    }
    
    public void PlayDoorMoving()
    {
	    SetDoorMoving(true);
    }
    
    public void StopDoorMoving()
    {
	    SetDoorMoving(false);
    }
    
    public void SetDoorMoving(bool bDoorMoving)
    {
	    if (!doorTransform)
            return;
        
        if (bDoorMoving)
	    {
		    // An already playing instance is kept, so repeated start calls don't stack sounds.
		    if (!doorSoundInstance.isValid())
		    {
			    doorSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, doorSound, 1.0f);
			    RuntimeManager.AttachInstanceToGameObject(doorSoundInstance, doorTransform, doorRigidbody);
			    doorSoundInstance.start();
		    }
	    }
	    else
	    {
		    if (doorSoundInstance.isValid())
		    {
			    // triggerCue lets the FMOD event play past its sustain point instead of cutting
			    // off. The handle is then released and cleared so a later start makes a new
			    // instance.
			    doorSoundInstance.triggerCue();
			    WobblySoundRoomManager.ReleaseInstance(soundRoom, doorSoundInstance);
			    doorSoundInstance.clearHandle();
		    }
	    }
	    
	    if (networkObject != null && networkObject.IsServer())
	    {
		    // Sent to Others after the local change, so the server doesn't receive its own relay.
		    networkObject.SendRPC(RPC_CLIENT_SET_DOOR_MOVING, RPCRecievers.Others, bDoorMoving);
	    }
    }

    #endregion

    #region RPCs

    private void ClientSetDoorMoving(HawkNetReader reader, HawkRPCInfo info)
    {
	    // The server already applied the change locally before sending.
	    if (networkObject.IsServer())
            return;
	    
	    SetDoorMoving(reader.ReadBoolean());
    }

    #endregion
}
