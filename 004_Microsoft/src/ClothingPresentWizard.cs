/*
 * Lets the local wearer release a networked frog from the character's chest. Pressing the hint
 * button hides the hint and sets custom bit 0. When a mask update on the server sees bit 0 with no
 * spawn pending, SpawnFrog spawns the frog prefab at the Chest bone, copies the hip velocity onto
 * it and hands it to this player controller. bPendSpawn is reset only in OnClothesReady, which
 * also clears bit 0 and so rearms the spawn.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.AddressableAssets;
using HawkNetworking;
using Random = UnityEngine.Random;

public class ClothingPresentWizard : ClothingCustom
{
    [SerializeField] private LocalizedString spawnFrogText;
    [SerializeField] private AssetReference frogPrefab;

    private RagdollController ragdollController;
    private bool bPendSpawn;

    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        // Once bit 0 is set the hint stays hidden until the bit is cleared again.
        bool bVisible = (IsAllowedCustom() && bInputEnabled && !bInEnteredAction && !GetCustomBit(0));
        // A character without a RagdollController keeps the computed visibility; with one, the
        // hint also needs the active-ragdoll state.
        if(ragdollController && !ragdollController.IsActiveRagdoll())
        {
            bVisible = false;
        }
        SetInputHintVisible(bVisible);
    }
	
	protected override void OnCustomMaskUpdated(byte customMask)
	{
		// bPendSpawn stops repeat spawns when further mask updates arrive while bit 0 stays set.
		if(GetCustomBit(0) && IsServer() && !bPendSpawn)
		{
			SpawnFrog();
		}
	}
    private void SpawnFrog()
    {
        CharacterCustomize customize = clothingPiece.GetCharacterCustomize();
        if(customize)
        {
            // This is set before the key and bone checks, so a failed attempt (an invalid key or
            // no Chest bone) is not retried on later mask updates.
            bPendSpawn = true;
            if(frogPrefab != null && frogPrefab.RuntimeKeyIsValid())
            {
                Transform parentBone = customize.GetBone("Chest");
                if(parentBone)
                {
                    NetworkPrefab.SpawnNetworkPrefab(frogPrefab, (x) =>
                    {
                        PlayerFrog spawnedFrog = x as PlayerFrog;
                        // The spawn completes later. If OnClothesReady cleared bPendSpawn in the
                        // meantime, or the result is not a PlayerFrog, the object is destroyed
                        // instead of kept.
                        if(spawnedFrog && bPendSpawn)
                        {
                            // A wearer deactivated while the spawn was pending gets no frog, and
                            // the spawned one is destroyed.
                            if(gameObject.activeInHierarchy)
                            {
                                if(playerController.GetPlayerCharacter())
                                {
                                    Rigidbody frogRigidBody = spawnedFrog.GetComponent<Rigidbody>();
                                    if(frogRigidBody)
                                    {
                                        // Starting at the hip velocity keeps the frog moving with
                                        // the character instead of starting from rest.
                                        frogRigidBody.velocity = playerController.GetPlayerCharacter().GetHipRigidbody().velocity;
                                    }
                                }
                            
                                spawnedFrog.ServerAssignPlayerController(playerController);
                            }
                            else
                            {
                                spawnedFrog.networkObject.Destroy();
                            }
                        }
                        else if(x)
                        {
                            x.networkObject.Destroy();
                        }
                    }, parentBone.position, parentBone.rotation, owner: (HawkConnection)null, bUseChunkSystem: true, bSendTransform: true, bCheckChunk: false);
                }
            }
        }
    }
    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);
        ragdollController = characterCustomize.GetComponent<RagdollController>();
        SetCustomBit(0, false);
        bPendSpawn = false;
        SetInputHintVisible(false);
    }
    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        SetInputHintVisible(false);
        // bPendSpawn is left set here, so no new spawn can happen until OnClothesReady.
        SetCustomBit(0, false);
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        SetInputHintVisible(false);
    }
    private void OnDisable()
    {
        SetInputHintVisible(false);
    }
    private void SetInputHintVisible(bool bVisible)
    {
        if(playerController && playerController.IsLocal())
        {
            PlayerControllerInputHint inputHints = playerController.GetPlayerControllerInputHint();
            if(inputHints)
            {
                if(bVisible)
                {
                    inputHints.AddHint(this, GetInputHintActionIDStr(), spawnFrogText.GetLocalizedString(), OnAction);
                }
                else
                {
                    inputHints.RemoveHint(this, GetInputHintActionIDStr());
                }
            }
        }
    }
    private void OnAction(InputHintData hintData, Rewired.Player player)
    {
        // GetButtonDown fires once per press, not on every held frame.
        if(player.GetButtonDown(GetInputHintActionID()))
        {
            SetInputHintVisible(false);
            SetCustomBit(0, true);
        }
    }
}
