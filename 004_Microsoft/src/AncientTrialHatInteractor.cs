/*
 * Marks a target that a trial hat can aim at and activate. GetClosestFacingInteractor picks the
 * nearest allowed, unobstructed interactor in front of a position. ServerSetAsInteractor runs on
 * the server and checks isAllowedToActivate. It then sends the character's network ID to the
 * server receiver, so ClientSetTrialHatInteractor can hand this interactor to that character's
 * ClothingAncientTrialHat, and after a delay it raises onServerActivated.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AncientTrialHatInteractor : HawkNetworkSubBehaviour
{
    [SerializeField] private Transform hatBeamTransform;

    private byte RPC_CLIENT_SET_TRIAL_HAT_INTERACTOR;

    /// <summary>
    /// Raised on the server once the activation delay has passed; subscribers receive this
    /// interactor.
    /// </summary>
    public Action<AncientTrialHatInteractor> onServerActivated;
    /// <summary>
    /// Gate read by IsAllowedToBeActivated, and so by both ServerSetAsInteractor and
    /// GetClosestFacingInteractor.
    /// </summary>
    public HawkFuncBool<AncientTrialHatInteractor> isAllowedToActivate = new HawkFuncBool<AncientTrialHatInteractor>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_TRIAL_HAT_INTERACTOR = networkObject.RegisterRPC(ClientSetTrialHatInteractor);
    }

    private void OnServerActivated()
    {
        onServerActivated?.Invoke(this);
    }

    /// <summary>
    /// Requires the character's network object to be the server and this one to exist. The RPC is
    /// addressed to the server receiver only. The allowed check is made once here and not again
    /// when the delayed activation fires.
    /// </summary>
    public void ServerSetAsInteractor(CharacterCustomize characterCustomize, float delayActivationSeconds)
    {
        if (!characterCustomize || characterCustomize.networkObject == null || !characterCustomize.networkObject.IsServer())
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        if (!IsAllowedToBeActivated())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_TRIAL_HAT_INTERACTOR, HawkNetworking.RPCRecievers.Server, characterCustomize.networkObject.GetNetworkID());

        StartCoroutine(DelayForActivation());

        IEnumerator DelayForActivation()
        {
            yield return new WaitForSeconds(delayActivationSeconds);

            OnServerActivated();
        }
    }

    /// <summary>
    /// Host only. It resolves the sent UInt32 ID to a behaviour, then walks CharacterCustomize, its
    /// hat piece and ClothingAncientTrialHat, stopping quietly at any missing link.
    /// </summary>
    private void ClientSetTrialHatInteractor(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        HawkNetworkBehaviour findBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());

        if (findBehaviour)
        {
            CharacterCustomize characterCustomize = findBehaviour.GetComponent<CharacterCustomize>();

            if (characterCustomize)
            {
                ClothingPiece hatClothingPiece = characterCustomize.GetClothingHat();

                if (hatClothingPiece)
                {
                    ClothingAncientTrialHat ancientTrialHat = hatClothingPiece.GetComponent<ClothingAncientTrialHat>();

                    if (ancientTrialHat)
                    {
                        ancientTrialHat.SetInteractor(this);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Scans every loaded interactor on each call and returns null when none qualifies.
    /// </summary>
    public static AncientTrialHatInteractor GetClosestFacingInteractor(Vector3 position, Vector3 forward, float maxDistance = 200f)
    {
        AncientTrialHatInteractor[] interactors = FindObjectsOfType<AncientTrialHatInteractor>();

        AncientTrialHatInteractor closestInteractor = null;
        float closestDistance = float.MaxValue;

        for (int i = 0; i < interactors.Length; i++)
        {
            AncientTrialHatInteractor interactor = interactors[i];

            if (interactor.GetHatBeamTarget() && interactor.IsAllowedToBeActivated())
            {
                Vector3 differenceVector = interactor.GetHatBeamTarget().position - position;

                Vector3 differenceDirection = differenceVector.normalized;

                // For a unit-length forward, dot > 0.9 keeps targets within about 25.8 degrees of
                // it; forward is not normalized here.
                float dot = Vector3.Dot(forward, differenceDirection);

                if (dot > 0.9f)
                {
                    // Despite its name, this holds the plain distance, so it is compared with
                    // maxDistance in world units. Because the test is <=, a later interactor at
                    // equal distance replaces an earlier one.
                    float distanceSquared = differenceVector.magnitude;

                    if (distanceSquared <= closestDistance)
                    {
                        if (distanceSquared <= maxDistance)
                        {
                            // The mask Int32.MaxValue covers layers 0 to 30, and triggers are
                            // ignored; any collider hit along that distance rejects the
                            // interactor.
                            if (!Physics.Raycast(position, differenceDirection, distanceSquared, Int32.MaxValue, QueryTriggerInteraction.Ignore))
                            {
                                closestDistance = distanceSquared;
                                closestInteractor = interactor;
                            }
                        }
                    }
                }
            }
        }

        return closestInteractor;
    }

    public Transform GetHatBeamTarget()
    {
        return hatBeamTransform;
    }

    public bool IsAllowedToBeActivated()
    {
        return isAllowedToActivate.Invoke(this);
    }
}
