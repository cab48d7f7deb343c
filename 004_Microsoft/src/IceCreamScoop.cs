/*
 * Ice cream scoop that reacts to collisions. In its first two seconds after network start, hitting
 * a player's ragdoll head turns it into a hat tinted with the scoop colour: it grants the hat
 * reward, updates the player's clothes and destroys the scoop. Otherwise, landing on a nearly
 * level surface in allowedMask spawns a squashed copy with the same ice cream data. Receivers then
 * hide the scoop and play a splat once the copy exists. Players cannot grab it, because
 * IsGrabbable returns false.
 */
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using System.Collections.Generic;
using UnityEngine;

public class IceCreamScoop : HawkNetworkSubBehaviour, IGrabInteract, IModGrabbable
{
    [SerializeField]
    private GameObject iceCreamSquashedPrefab;
    [SerializeField]
    [EventRef]
    private string squashedSound = "event:/Impacts/Impacts_IceCream_Splat";

    [SerializeField]
    private LayerMask allowedMask;

    [SerializeField]
    private ClothingHat iceCreamHatPrefab;
    [SerializeField]
    private RewardClothesData iceCreamHatReward;

    /// <summary>
    /// Set before the squashed copy spawns, so further collisions in the same fall do not spawn
    /// more copies.
    /// </summary>
    private bool bReplaced = false;
    /// <summary>
    /// Holds the time of network start, not elapsed time. The hat check subtracts it from
    /// Time.time.
    /// </summary>
    private float timeSinceSpawn;
    private byte RPC_CLIENT_REPLACE;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        timeSinceSpawn = Time.time;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
    }

    void OnCollisionEnter(Collision collision)
    {
        if (bReplaced)
            return;

        // The collider must carry RagdollHead itself. The character lookup may also go through its
        // parents.
        if (collision.collider.GetComponent<RagdollHead>() && Time.time - timeSinceSpawn < 2f)
        {
            var characterCustomize = collision.collider.GetComponentElseParent<CharacterCustomize>();
            if (characterCustomize)
            {
                var character = characterCustomize.GetComponent<PlayerCharacter>();

                if (character)
                {
                    var iceCreamScoopRenderer = GetComponent<IceCreamScoopRenderer>();
                    if (iceCreamScoopRenderer)
                    {
                        ClothingPieceData clothingPieceData = new ClothingPieceData()
                        {
                            clothingPrimaryColor = (SerializableColor)iceCreamScoopRenderer.GetIceCreamData().iceCreamColor
                        };

                        // The reward goes to the hit player's controller before the hat is put on.
                        iceCreamHatReward.Reward(new List<PlayerController>() { character.GetPlayerController() });

                        characterCustomize.SetClothingPiece(ClothingSelectionType.Hat, iceCreamHatPrefab, clothingPieceData);

                        var controller = character.GetPlayerController();
                        if (controller)
                        {
                            // Sends the updated clothes data through the controller after the hat
                            // is set locally.
                            controller.ServerUpdateClothes(characterCustomize.GetClothesData());
                        }

                        // Returning here skips the squash path, so a head hit never also leaves a
                        // splat.
                        networkObject.Destroy();
                        return;
                    }
                }
            }
        }

        // Shifts 1 by the layer index to test membership in allowedMask. Example: layer 8 gives
        // 256, so the mask must include bit 8.
        if ((1 << collision.gameObject.layer & allowedMask) == 0)
            return;

        if (collision.contactCount > 0)
        {
            var contact = collision.GetContact(0);

            // A dot product above 0.9 means the contact normal is within about 25.8 degrees of
            // straight up, so walls and steep slopes do not squash the scoop.
            if (Vector3.Dot(Vector3.up, contact.normal) > 0.9f && iceCreamSquashedPrefab)
            {
                bReplaced = true;
                // Aligns the scoop to the surface first, so the squashed copy spawns with the
                // surface-aligned rotation.
                gameObject.transform.up = contact.normal;

                NetworkPrefab.SpawnNetworkPrefab(iceCreamSquashedPrefab, networkBehaviour =>
                {
                    if (networkBehaviour)
                    {
                        IceCreamScoopRenderer newRenderer = networkBehaviour.GetComponent<IceCreamScoopRenderer>();

                        var renderer = GetComponent<IceCreamScoopRenderer>();
                        if (renderer && newRenderer)
                        {
                            newRenderer.SetIceCreamData(renderer, false);
                        }

                        // Sends the new object's id so receivers wait for it to exist. The scoop
                        // is destroyed one second later, leaving time for the RPC to act.
                        networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.All, networkBehaviour.networkObject.GetNetworkID());
                        networkObject.Destroy(1f);
                    }
                }, gameObject.transform.position, gameObject.transform.rotation);
            }
        }
    }

    private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        // Hides the scoop and plays the splat only once the squashed copy exists locally, so the
        // swap shows no gap.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, x =>
        {
            gameObject.SetActive(false);

            if (!string.IsNullOrEmpty(squashedSound))
            {
                RuntimeManager.PlayOneShot(squashedSound, transform.position);
            }
        }));
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public bool IsGrabbable()
    {
        return false;
    }
}
