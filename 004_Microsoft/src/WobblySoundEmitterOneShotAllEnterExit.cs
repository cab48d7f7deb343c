/*
 * Plays a positioned one-shot, with optional particles, on every client when the server sees a
 * player enter or leave this trigger. The server handlers rate-limit with a single lastPlayTime
 * shared by enter and exit, then broadcast an RPC. Each client handler plays the event in the
 * configured sound room at the override transform, or at this object, and pops each listed
 * particle into that room.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class WobblySoundEmitterOneShotAllEnterExit : WobblyPlayerCharacterTrigger
{
    private byte RPC_CLIENT_PLAY_ENTER;
    private byte RPC_CLIENT_PLAY_EXIT;
    
    [SerializeField] [Range(0.1f, 10f)] private float maxPlayIntervalSeconds = 0.5f; 
    
    [EventRef][SerializeField] private string soundEventEnter;
    [EventRef][SerializeField] private string soundEventExit;

    [SerializeField] private SoundRoomData soundRoom;
    [SerializeField] private Transform overridePositionTransform;
    
    [SerializeField] private BaseParticleInstance[] particlesOnEnter;
    [SerializeField] private BaseParticleInstance[] particlesOnExit;

    /// <summary>
    /// Shared by both directions. With the 0.5 s default, an enter at 10.0 s plays, an exit at 10.3
    /// s is dropped because 0.3 &lt; 0.5, and an enter at 10.6 s plays.
    /// </summary>
    private float lastPlayTime;
    
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_ENTER = networkObject.RegisterRPC(ClientPlayEnter);
        RPC_CLIENT_PLAY_EXIT = networkObject.RegisterRPC(ClientPlayExit);
    }

    private void Reset()
    {
        gameObject.layer = LayerMask.NameToLayer("Audio");
    }
    
    protected override void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerEnter(playerCharacter);

        if (Time.time - lastPlayTime >= maxPlayIntervalSeconds && !string.IsNullOrEmpty(soundEventEnter))
        {
            lastPlayTime = Time.time;
            // Sent to all receivers, so each client plays its own copy.
            networkObject.SendRPC(RPC_CLIENT_PLAY_ENTER, RPCRecievers.All);
        }
    }

    protected override void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerExit(playerCharacter);
        
        if (Time.time - lastPlayTime >= maxPlayIntervalSeconds && !string.IsNullOrEmpty(soundEventExit))
        {
            lastPlayTime = Time.time;
            networkObject.SendRPC(RPC_CLIENT_PLAY_EXIT, RPCRecievers.All);
        }
    }

    private void ClientPlayEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        // Falls back to this object's transform and stores it, so later calls skip the check.
        if (!overridePositionTransform)
            overridePositionTransform = transform;
        
        if (!string.IsNullOrEmpty(soundEventEnter))
            WobblySoundRoomManager.PlayOneShot(soundRoom, soundEventEnter, overridePositionTransform.position);

        // A null array means this direction has no particles.
        if (particlesOnEnter != null)
        {
            foreach (BaseParticleInstance particle in particlesOnEnter)
            {
                particle.PopPlayPush(soundRoom.soundRoom);
            }
        }
    }

    private void ClientPlayExit(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!overridePositionTransform)
            overridePositionTransform = transform;
        
        if (!string.IsNullOrEmpty(soundEventExit))
            WobblySoundRoomManager.PlayOneShot(soundRoom, soundEventExit, overridePositionTransform.position);
        
        if (particlesOnExit != null)
        {
            foreach (BaseParticleInstance particle in particlesOnExit)
            {
                particle.PopPlayPush(soundRoom.soundRoom);
            }
        }
    }
}
