/*
 * Gives each dynamic object one randomly chosen move and impact sound pair and keeps it the same
 * on every machine. At network start, the server picks an index and sends it to the other clients,
 * which apply it without sending it on. Applying an index sets the move sound on PlaySoundOnMove
 * and the impact sound on DynamicObject. When the world object is replaced, the index is copied to
 * the replacement so its sounds do not change.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[System.Serializable]
struct ImpactMovementSoundData
{
    [EventRef]
    public string moveSound;
    [EventRef]
    public string impactSound;
}

[RequireComponent(typeof(DynamicObject))]
[RequireComponent(typeof(PlaySoundOnMove))]
[DisallowMultipleComponent]
public class DynamicObjectImpactMovementSound : HawkNetworkSubBehaviour
{
    byte RPC_CLIENT_SET_SELECTED_SOUND_INDEX;

    [SerializeField]
    ImpactMovementSoundData[] sounds = null;

    byte selectedSoundIndex = 0;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SELECTED_SOUND_INDEX = networkObject.RegisterRPC(ClientSetSelectedSoundIndex);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        //Automatic selection
        if (networkObject.IsServer() && sounds != null)
        {
            // Random.Range with ints excludes the maximum, so the index is 0 to Length − 1; an
            // empty array gives 0, which fails the length check below and leaves the sounds
            // unchanged.
            SetSelectedSoundIndex((byte)Random.Range(0, sounds.Length));
        }

        GetComponent<WorldDynamicObject>().onReplacement += OnReplacement;
    }

    //For when the world object is moved, for example when pushing an object to another floor
    void OnReplacement(HawkNetworkObject replacementObject)
    {
        // Copies the current index onto the replacement, which then sends it out again if this
        // machine is the server.
        DynamicObjectImpactMovementSound componentSound = replacementObject.GetNetworkBehaviour().GetComponent<DynamicObjectImpactMovementSound>();
        if (componentSound)
        {
            componentSound.SetSelectedSoundIndex(selectedSoundIndex);
        }
    }

    void SetSelectedSoundIndex(byte selectedSoundIndex)
    {
        this.selectedSoundIndex = selectedSoundIndex;

        // Only the server sends the index; clients that receive it call this method too, but skip
        // sending.
        if(networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_SOUND_INDEX, true, RPCRecievers.Others, selectedSoundIndex);
        }

        // An index outside the array stores the value but changes no sounds.
        if (sounds != null && sounds.Length > selectedSoundIndex)
        {
            PlaySoundOnMove componentPlaySound = GetComponent<PlaySoundOnMove>();
            if (componentPlaySound)
            {
                componentPlaySound.SetSound(sounds[selectedSoundIndex].moveSound);
            }

            DynamicObject dynamicObject = GetComponent<DynamicObject>();
            if (dynamicObject)
            {
                dynamicObject.SetImpactSound(sounds[selectedSoundIndex].impactSound);
            }
        }
    }

    void ClientSetSelectedSoundIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the index when it sent it, so any copy it receives is
        // ignored.
        if (networkObject.IsServer())
        {
            return;
        }

        SetSelectedSoundIndex(reader.ReadByte());
    }
}
