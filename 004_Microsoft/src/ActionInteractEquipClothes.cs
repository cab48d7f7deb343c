#if UNITY_EDITOR
using Rewired.UI.ControlMapper;
#endif
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.AddressableAssets;

public class ActionInteractEquipClothes : ActionInteract, IHawkNetworkSubBehaviour
{
    private byte RPC_SERVER_INTERACT;
    private byte RPC_CLIENT_EQUIP_CLOTHES;
    [SerializeField] private AssetReference[] clothingPrefabs;
    [SerializeField, FMODUnity.EventRef] private string equipClothes3DOneshot;
    [SerializeField] private bool bAttachSound;
    [SerializeField] private PredicateComponent[] localPredicates;

    private HawkNetworkObject networkObject;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_INTERACT = networkObject.RegisterRPC(ServerInteract);
        RPC_CLIENT_EQUIP_CLOTHES = networkObject.RegisterRPC(ClientEquipClothes, RPCValidateMask.Server);
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }
    
    protected override void OnInteract(PlayerController playerController)
    {
        if (networkObject == null)
            return;
        
        networkObject.SendRPC(RPC_SERVER_INTERACT, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
    }

    private void ClientEquipClothes(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerCharacter playerCharacter = GameInstance.Instance.GetPlayerCharacterByNetworkID(reader.ReadUInt32());
        if (playerCharacter)
        {
            if (!string.IsNullOrEmpty(equipClothes3DOneshot) && playerCharacter.GetHipRigidbody())
            {
                if (bAttachSound)
                {
                    RuntimeManager.PlayOneShotAttached(equipClothes3DOneshot, playerCharacter.GetHipRigidbody().gameObject);
                }
                else
                {
                    RuntimeManager.PlayOneShot(equipClothes3DOneshot, playerCharacter.GetHipRigidbody().transform.position);
                }
            }
        }
    }
    // Runs on the server to make sure clients can't run this action at will
    private void ServerInteract(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            if (!IsAvaliableToEnter(playerController))
                return;
            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
            if (playerControllerUnlocker)
            {
                PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
                if (playerCharacter)
                {
                    CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
                    if (characterCustomize)
                    {
                        foreach (AssetReference clothingPrefab in clothingPrefabs)
                        {
                            ClothingAssetReference clothingAssetRef = ClothingManager.Instance.GetClothingReference(clothingPrefab);
                            if (clothingAssetRef != null)
                            {
                                ClothingPieceData? clothingPieceData = playerControllerUnlocker.GetClothingData(clothingAssetRef.selectionType, clothingAssetRef.clothingGuid);
                                characterCustomize.SetClothingPiece(clothingPrefab, clothingAssetRef.selectionType, null, clothingPieceData);
                            }
                        }

                        networkObject.SendRPC(RPC_CLIENT_EQUIP_CLOTHES, RPCRecievers.All, playerCharacter.networkObject.GetNetworkID());
                    }
                }
            }
        }
    }
    
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
            return false;

        // Check any local predicates, these are not networked
        if (playerController.IsLocal()) {
            if (localPredicates != null) {
                for (int i = 0; i < localPredicates.Length; i++) {
                    if (!localPredicates[i].IsTrue()) {
                        return false;
                    }
                }
            }
        }
        
        PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
        if (playerCharacter)
        {
            CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
            if (characterCustomize)
            {
                bool bHasNeeded = true;
                foreach (AssetReference clothingPrefab in clothingPrefabs)
                {
                    ClothingAssetReference clothingAssetRef = ClothingManager.Instance.GetClothingReference(clothingPrefab);
                    if (clothingAssetRef != null && !characterCustomize.IsWearing(clothingAssetRef.clothingGuid))
                    {
                        bHasNeeded = false;
                        break;
                    }
                }
                
                return !bHasNeeded;
            }
        }
        
        return false;
    }
}
