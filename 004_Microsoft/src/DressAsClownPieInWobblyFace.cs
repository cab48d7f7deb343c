using FMODUnity;
using HawkNetworking;
using UnityEngine.AddressableAssets;
using UnityEngine;

#if MOD_SUPPORT
using ModWobblyLife;
#endif

public class DressAsClownPieInWobblyFace : HawkNetworkSubBehaviour
{
    byte RPC_CLIENT_PIE_HIT;

    [SerializeField]
    ColliderTriggerEvent colliderTriggerEvent = null;
    [SerializeField]
    AssetReference piePrefab = null;

    [SerializeField]
    WobblyPlayerCharacterTrigger roomCharacterTrigger = null;
    [SerializeField]
    MissionCommonVarSetter varSetter = null;

    [SerializeField]
    CharacterCustomize wobblyToChange = null;
    [SerializeField]
    ClothingHat pieHatPrefab = null;

    [SerializeField]
    BaseParticleInstance pieParticleInstance = null;

    [SerializeField]
    SoundRoom soundRoom = default;

    [SerializeField]
    PlayerNPCDialog wobblyNPCDialog = null;
    [SerializeField]
    NPCDialogScriptableObject smashedWithPieDialog = null;

    [SerializeField]
    DressAsClownKidsRandomTalking kidsRandomTalking = null;

    bool bPieHit = false;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PIE_HIT = networkObject.RegisterRPC(ClientPieHit);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        colliderTriggerEvent.onTriggerEnter.AddListener(OnColliderTriggerEnter);

        //Check if the local wobbly entered the room
        roomCharacterTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
    }

    void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        MissionCheck();
    }

    void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        if (bPieHit)
        {
            return;
        }

        HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour && networkBehaviour.GetAssetIdRaw() == piePrefab.AssetGUID)
        {
            //Destroy the pie
            networkBehaviour.networkObject.Destroy();

            //Server says that the pie hit
            networkObject.SendRPC(RPC_CLIENT_PIE_HIT, true, RPCRecievers.All);

            //Give a hat
            if (wobblyToChange)
            {
                wobblyToChange.SetClothingPiece(ClothingSelectionType.Hat, pieHatPrefab);
            }

            if (kidsRandomTalking)
            {
                kidsRandomTalking.ServerPlayApplause();
            }
        }
    }

    void MissionCheck()
    {
        if (bPieHit
            && roomCharacterTrigger
            && roomCharacterTrigger.ContainsLocalPlayers()
            && varSetter.IsMissionActive())
        {
            varSetter.Apply(true);
        }
    }

    void ClientPieHit(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        //Set the flag
        bPieHit = true;

        //Play the particles and sound
        pieParticleInstance.PopPlayPush(soundRoom);

        //Play a dialog if possible
        if (wobblyNPCDialog)
        {
            wobblyNPCDialog.PlayDialog(smashedWithPieDialog, NPCDialogType.Interrupt);
        }

        MissionCheck();
    }
}
