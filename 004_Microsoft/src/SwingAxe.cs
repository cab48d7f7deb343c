/*
 * Swinging blade whose Animator runs only on the server and is set swinging at network start when
 * bSwingOnAwake is on. PlaySwingSound, called on the server, sends an unreliable RPC to all
 * receivers. Each receiver plays the sound attached to soundTransform through the sound room
 * manager. Any player whose body, or its parent, collides with the axe is killed.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class SwingAxe : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_PLAY_SWING_SOUND;
    
    [SerializeField] private bool bSwingOnAwake;
    [SerializeField] [EventRef] private string swingSound = "event:/Objects/Temple/Objects_SwingingBlade";
    [SerializeField] private SoundRoomData soundRoom;
    [SerializeField] private Transform soundTransform;
    
    private Animator animator;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    #region Network

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Clients always pass false here; the swing is driven from the server animator.
        SetSwinging(bSwingOnAwake && networkObject.IsServer());
        if (animator)
        {
            // Client animators are turned off and do not play the swing.
            animator.enabled = networkObject.IsServer();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
	    RPC_CLIENT_PLAY_SWING_SOUND = networkObject.RegisterRPC(ClientPlaySwingSound, RPCValidateMask.Server);
    }
    
    #endregion

    public void PlaySwingSound()
    {
	    if (networkObject != null && networkObject.IsServer() && !string.IsNullOrEmpty(swingSound))
	    {
		    // Unreliable delivery means a lost packet only drops one sound.
		    networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_SWING_SOUND, RPCRecievers.All);
	    }
    }
    
    public void SetSwinging(bool bSwinging)
    {
        if (animator)
        {
            animator.SetBool("bSwinging", bSwinging);
        }
    }

    public void OnAxeCollisionEnter(CollisionEvent collisionEvent, Collision collision)
    {
	    // The collider may be a child of the body, so the lookup also searches parents.
	    var playerBody = collision.gameObject.GetComponentElseParent<PlayerBody>();
	    if (playerBody)
	    {
		    var playerCharacter = playerBody.GetPlayerCharacter();
		    if (playerCharacter)
		    {
			    // This method has no server check and acts wherever the collision callback fires.
			    playerCharacter.Kill(2.0f);
		    }
	    }
    }

    private void ClientPlaySwingSound(HawkNetReader reader, HawkRPCInfo info)
    {
	    if(!string.IsNullOrEmpty(swingSound))
		    WobblySoundRoomManager.PlayOneShotAttached(soundRoom, swingSound, soundTransform.gameObject);
    }
}
