/*
 * Tracks a set of delivery slots, each finished by dropping a matching prefab into its own
 * trigger. Each slot's completion sequence plays for nearby local players, and a final variable is
 * applied once all slots are done. A slot's trigger calls the owner, which, on the server only,
 * sets the slot's bit in an integer mask and sends the mask to everyone; each receiver then runs
 * the completion check. The check walks the mask in order. It finishes slots silently when no
 * local players are near or start requirements fail, and otherwise plays one slot's cutscene at a
 * time, checking again after each ends. A local player entering a trigger also reruns the check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using FMODUnity;

/// <summary>
/// One delivery slot: the prefabs it accepts, what it shows or hides when done, and its completion
/// sequence.
/// </summary>
[Serializable]
public class MissionCommonComponentPlaceItemsAllData
{
    [SerializeField]
    private AssetReference[] dynamicObjectPrefabs;
    [SerializeField]
    private GameObject[] showWhenComplete;
    [SerializeField]
    private GameObject[] hideWhenComplete;
    [SerializeField]
    private CameraFocusTransition deliveredCameraFocus;
    [SerializeField, EventRef]
    private string completeAnimationSound;
    [SerializeField]
    private Transform soundTransform;
    [SerializeField]
    private MissionCommonComponentAnimation preCompleteAnimation;
    [SerializeField]
    private MissionDialogScriptableObject dialogScriptableObject;
    [SerializeField]
    private MissionCommonComponentAnimation postCompleteAnimation;
    [SerializeField]
    private ColliderTriggerEvent objectDeliveryTrigger;

    // Local
    private bool bIsCompleteWorld;
    /// <summary>
    /// Whether the show and hide objects reflect completion on this machine; the owner uses it to
    /// find delivered slots whose sequence has not played.
    /// </summary>
    private bool bIsCompleteLocally;
    private MissionCommonComponentPlaceItemsAll placeItemsAll;

    public void Setup(MissionCommonComponentPlaceItemsAll placeItemsAll)
    {
        this.placeItemsAll = placeItemsAll;

        if (objectDeliveryTrigger)
        {
            objectDeliveryTrigger.onTriggerEnter.AddListener(OnTriggerEnter);
        }
    }

    private void OnTriggerEnter(ColliderTriggerEvent trigger, Collider collider)
    {
        if (bIsCompleteWorld)
            return;

        DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
        // The object must be active, so one that is already hidden is not delivered again.
        if (dynamicObject && dynamicObject.gameObject.activeInHierarchy && Check(dynamicObject))
        {
            // Without an owner set by Setup, nothing is marked or removed.
            if (placeItemsAll)
            {
                // Marked before calling the owner, so later entries into this slot are ignored
                // even when ServerComplete returns early on a client.
                bIsCompleteWorld = true;

                placeItemsAll.ServerComplete(this);

                RespawnPropWhenDestroyed respawnProp = dynamicObject.gameObject.GetComponent<RespawnPropWhenDestroyed>();
                if (respawnProp)
                    UnityEngine.Object.Destroy(respawnProp);

                VanishComponent.VanishAndDestroy(dynamicObject.gameObject);
            }
        }
    }

    public IEnumerator Complete(List<PlayerController> localControllers)
    {
        // The cutscene is skippable only when there is neither a camera focus nor a dialog.
        bool bCanSkip = !deliveredCameraFocus && !dialogScriptableObject;
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers, false, bCanSkip);

        // Shows the incomplete look first, so the show and hide objects switch partway through the
        // sequence, after the pre-complete animation.
        SetComplete(false);

        if (deliveredCameraFocus)
        {
            yield return deliveredCameraFocus.SetToCamera(localControllers, true);
        }

        if (preCompleteAnimation)
        {
            preCompleteAnimation.PlayState();
            // Also stops waiting if the animation component has been destroyed.
            yield return new WaitUntil(() => !preCompleteAnimation || !preCompleteAnimation.IsAnimationPlaying());
        }

        // The sound plays only when some local player is in range.
        if (localControllers.Count > 0 && !string.IsNullOrEmpty(completeAnimationSound) && soundTransform)
        {
            RuntimeManager.PlayOneShot(completeAnimationSound, soundTransform.position);
        }

        SetComplete(true);

        if (dialogScriptableObject)
        {
            yield return dialogScriptableObject.PlayDialogLocally(localControllers);
        }

        if (postCompleteAnimation)
        {
            postCompleteAnimation.PlayState();
            yield return new WaitUntil(() => !postCompleteAnimation || !postCompleteAnimation.IsAnimationPlaying());
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
    }

    /// <summary>
    /// When complete, every show object is activated and every hide object deactivated; when not
    /// complete, the reverse.
    /// </summary>
    public void SetComplete(bool bComplete)
    {
        bIsCompleteLocally = bComplete;

        if (showWhenComplete != null)
        {
            for (int i = 0; i < showWhenComplete.Length; i++)
            {
                showWhenComplete[i].SetActive(bComplete);
            }
        }

        if (hideWhenComplete != null)
        {
            for (int i = 0; i < hideWhenComplete.Length; i++)
            {
                hideWhenComplete[i].SetActive(!bComplete);
            }
        }
    }

    public bool IsCompleteLocally()
    {
        return bIsCompleteLocally;
    }

    /// <summary>
    /// A null prefab list accepts any object, while an empty list accepts none. Matching compares
    /// each prefab's asset GUID with the object's raw asset ID.
    /// </summary>
    public bool Check(DynamicObject dynamicObject)
    {
        if (bIsCompleteWorld)
            return false;

        if (dynamicObjectPrefabs != null)
        {
            bool bContainsPrefab = false;
            for (int j = 0; j < dynamicObjectPrefabs.Length; j++)
            {
                if (dynamicObjectPrefabs[j].AssetGUID == dynamicObject.GetAssetIdRaw())
                {
                    bContainsPrefab = true;
                    break;
                }
            }

            return bContainsPrefab;
        }

        return true;
    }
}

/// <summary>
/// Owner of the slots: keeps the networked completion mask and runs the completion check.
/// </summary>
public class MissionCommonComponentPlaceItemsAll : HawkNetworkSubBehaviour
{
    // RPC
    private byte RPC_CLIENT_COMPLETE_MASK_UPDATED;

    // Unity Inspector
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private WobblyPlayerCharacterTrigger checkCompleteTrigger;
    [SerializeField]
    private MissionCommonComponentPlaceItemsAllData[] placeItemsData;
    [SerializeField]
    private MissionCommonComponentRequirement[] startRequirements;
    [Tooltip("Ticking this will make it so that it is not complete no matter if it was already completed or not (Overrides completeRequirements)")]
    [SerializeField]
    private bool bOverrideStartComplete;
    [Tooltip("The requirements to make all placeitemsdata complete")]
    [SerializeField]
    private MissionCommonComponentRequirement[] completeRequirements;

    [Tooltip("The variable to set once all is complete")]
    [SerializeField]
    private MissionCommonVarSetter onCompleteVarSet;

    [SerializeField, EventRef]
    private string complete2DEvent;

    // Local
    private int completeMask;

    // Local
    private Coroutine cutsceneComplete;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Players already inside when the network starts raise no enter event, so they are handled
        // here before subscribing.
        var completedPlayers = checkCompleteTrigger.GetOverlappingLocalPlayers();
        foreach (var player in completedPlayers)
        {
            OnLocalPlayerEntered(player);
        }

        checkCompleteTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;

        // Initial look: complete only when every complete requirement is met (true when there are
        // none), and never when the override is ticked.
        bool bIsComplete = true;
        if (!bOverrideStartComplete)
        {
            if (completeRequirements != null)
            {
                for (int i = 0; i < completeRequirements.Length; i++)
                {
                    if (!completeRequirements[i].IsRequirementsMet())
                    {
                        bIsComplete = false;
                    }
                }
            }
        }
        else
        {
            bIsComplete = false;
        }

        if (placeItemsData != null)
        {
            for (int i = 0; i < placeItemsData.Length; i++)
            {
                var placeItemData = placeItemsData[i];
                // Setup has to run before any delivery, because the slot's trigger listener and
                // owner link are made there.
                placeItemData.Setup(this);
                placeItemData.SetComplete(bIsComplete);
            }
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        if (!gameObject.GetComponentElseParent<HawkNetworkBehaviour>())
        {
            Debug.LogError(gameObject.name + " requires " + typeof(HawkNetworkBehaviour));
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_COMPLETE_MASK_UPDATED = networkObject.RegisterRPC(ClientCompleteMaskUpdated);
    }

    private void OnLocalPlayerEntered(PlayerCharacter character)
    {
        CheckComplete();
    }

    public void ServerComplete(MissionCommonComponentPlaceItemsAllData data)
    {
        // Only the server changes the mask; clients reach this from their own trigger and stop
        // here.
        if (networkObject == null || !networkObject.IsServer())
            return;

        // A slot that is not in the array leaves the mask unchanged.
        int index = Array.IndexOf(placeItemsData, data);
        if (index < 0)
            return;

        // Setting a bit that is already set leaves the mask as it was.
        this.completeMask |= (1 << index);

        // The full mask is sent, not the single slot, so receivers replace their copy.
        networkObject.SendRPC(RPC_CLIENT_COMPLETE_MASK_UPDATED, true, RPCRecievers.All, this.completeMask);
        CheckComplete();
    }

    private IEnumerator PlayCompleteItemDataCutscene(List<PlayerController> localControllers, MissionCommonComponentPlaceItemsAllData placeItem)
    {
        // Waits for the slot's whole sequence, then clears the handle and checks again, so the
        // next delivered slot can play.
        yield return placeItem.Complete(localControllers);
        
        cutsceneComplete = null;

        CheckComplete();
    }

    private void CheckComplete()
    {
        if (this.placeItemsData == null)
            return;

        if (this.placeItemsData.Length >= 32)
        {
            Debug.LogError("Max of 32 place items data allowed!");
        }

        // The mask is an int, so only the first 32 slots are read.
        int length = Mathf.Min(this.placeItemsData.Length, 32);

        List<PlayerController> localControllers = cutsceneRadius.GetPlayerControllers(true);

        bool bStartRequirementsMet = HasStartRequirementsMet();
        // Example with three slots and mask 0b101: slot 1 makes all-complete false. Slots 0 and 2
        // are finished silently if no local player is in range or start requirements fail;
        // otherwise the first one not yet shown starts its cutscene and the method returns.
        bool bHasCompletedAllMask = true;
        for (int i = 0; i < length; i++)
        {
            if ((completeMask & (1 << i)) == 0)
            {
                bHasCompletedAllMask = false;
                continue;
            }

            if (!placeItemsData[i].IsCompleteLocally())
            {
                if (localControllers.Count == 0 || !bStartRequirementsMet)
                {
                    placeItemsData[i].SetComplete(true);
                    continue;
                }

                // Returns even while a cutscene is already running, so later slots wait for that
                // cutscene's recheck.
                if (cutsceneComplete == null)
                {
                    cutsceneComplete = StartCoroutine(PlayCompleteItemDataCutscene(localControllers, placeItemsData[i]));
                }
                return;
            }
        }

        // Reached only when no delivered slot is still waiting for its sequence, since that case
        // returns earlier.
        if (bHasCompletedAllMask && localControllers.Count > 0 && bStartRequirementsMet)
        {
            onCompleteVarSet.Apply(true);

            if(!string.IsNullOrEmpty(complete2DEvent))
                RuntimeManager.PlayOneShot(complete2DEvent);
        }
    }

    private void ClientCompleteMaskUpdated(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replaces the local mask entirely with the server's.
        completeMask = reader.ReadInt32();
        CheckComplete();
    }

    /// <summary>
    /// True when there are no start requirements.
    /// </summary>
    private bool HasStartRequirementsMet()
    {
        if (startRequirements != null)
        {
            for (int i = 0; i < startRequirements.Length; i++)
            {
                if (!startRequirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }
}
