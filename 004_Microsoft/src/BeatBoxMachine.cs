/*
 * Plays music while a beat box is being held, and syncs that state across the network. A grab
 * starts an FMOD event attached to the object. On the server, each start or stop is also broadcast
 * to other peers as a buffered RPC, so clients, late joiners included, start or stop the same
 * music. The first grab of an object marked as original forces a replacement instead of playing.
 * The music stops with a fade on the last release, and stops at once when the object is disabled
 * or destroyed.
 */
using HawkNetworking;
using System;
using UnityEngine;
using FMODUnity;

[RequireComponent(typeof(HawkNetworkBehaviour))]
public class BeatBoxMachine : GrabStat, IHawkNetworkSubBehaviour {

    private byte RPC_CLIENT_MUSIC_STATE;

    [SerializeField, FMODUnity.EventRef]
    private string musicSound = "event:/Objects/Objects_BeatBoxMachine";

    /// <summary>
    /// The handle for the music that is playing. A valid handle means music is on, and both
    /// StartMusic and StopMusic use it as their guard.
    /// </summary>
    private FMOD.Studio.EventInstance eventInstance;

    private HawkNetworkBehaviour networkBehaviour;
    /// <summary>
    /// Set in NetworkStart. Until then StartMusic and StopMusic return early and nothing plays.
    /// </summary>
    private HawkNetworkObject networkObject;
    private WorldDynamicObject worldDynamicObject;

    public void RegisterRPCs(HawkNetworkObject networkObject) {
        this.RPC_CLIENT_MUSIC_STATE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientMusicState));
    }

    public void NetworkStart(HawkNetworkObject networkObject) {
        this.networkObject = networkObject;
        this.networkBehaviour = this.GetComponent<HawkNetworkBehaviour>();
        this.networkBehaviour.networkStart.AddCallback(this.NetworkStart);
        this.networkBehaviour.registerRPCs.AddCallback(this.RegisterRPCs);

        this.worldDynamicObject = this.GetComponent<WorldDynamicObject>();
    }

    public void NetworkPost(HawkNetworkObject networkObject) {

    }

    private void StartMusic() {
        if(this.eventInstance.isValid() || this.networkObject == null) return;
        this.eventInstance = RuntimeManager.CreateInstance(this.musicSound);
        // Attaches the event to this transform and Rigidbody, so the sound moves with the carried
        // object.
        RuntimeManager.AttachInstanceToGameObject(this.eventInstance, this.transform, this.GetComponent<Rigidbody>());
        this.eventInstance.start();

        if(this.networkObject.IsServer()) {
            // Only the server broadcasts. Clients that run StartMusic, from a grab or from this
            // RPC, play locally and send nothing.
            this.networkObject.SendRPC(this.RPC_CLIENT_MUSIC_STATE, true, RPCRecievers.OthersBuffered, new object[] { true });
        }
    }

    private void StopMusic() {
        if(!this.eventInstance.isValid() || this.networkObject == null) return;
        this.eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        this.eventInstance.release();
        this.eventInstance.clearHandle();

        if(this.networkObject.IsServer()) {
            this.networkObject.SendRPC(this.RPC_CLIENT_MUSIC_STATE, true, RPCRecievers.OthersBuffered, new object[] { false });
        }
    }

    protected override void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint) {
        base.OnFirstGrab(character, handJoint);

        // An original object is swapped for a replacement and plays no music.
        if(this.worldDynamicObject && this.worldDynamicObject.IsOrignalObject()) {
            this.worldDynamicObject.ForceReplacement();
        }
        else {
            this.StartMusic();
        }
    }

    protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint) {
        base.OnLastRelease(character, handJoint);
        this.StopMusic();
    }

    private void CleanUpMusic() {
        if(this.eventInstance.isValid()) {
            // Stops at once and sends no RPC, so disabling or destroying the object silences it
            // only on this peer.
            this.eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            this.eventInstance.release();
            this.eventInstance.clearHandle();
        }
    }

    private void OnDisable() {
        this.CleanUpMusic();
    }

    private void OnDestroy() {
        this.CleanUpMusic();
    }

    private void ClientMusicState(HawkNetReader reader, HawkRPCInfo info) {
        // The server already changed its own music when it sent the state, so it ignores the RPC.
        if(this.networkObject.IsServer()) return;

        if(reader.ReadBoolean()) {
            this.StartMusic();
        }
        else {
            this.StopMusic();
        }
    }

    public GameObject GetGameObject() {
        return this.gameObject;
    }
}
