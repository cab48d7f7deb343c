/*
 * Runs a two-phase farm job: players first harvest the crops placed under this object, then carry
 * the harvested crop objects into a delivery trigger for money. The server tracks crops still to
 * harvest and harvested crop objects by network ID in one job information message. That message is
 * sent to clients, where OnClientJobInformation turns it into objective text, minimap icons and
 * pointing arrows. A harvest moves a crop from the first list to the second. Delivery, or any
 * other destruction of a harvested object, removes it from the second list, and the job completes
 * or fails when that list empties.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

public class FarmHarvestingJobMission : FarmDisplacementJobMission
{
    /// <summary>
    /// RPC id assigned in RegisterRPCs; used to send each player on the job the new delivery total.
    /// </summary>
    private byte RPC_CLIENT_DELIVERED_COUNT;

    /// <summary>
    /// Shared job state: the server edits these lists, GetJobInformationMessage hands out this same
    /// instance, and the objective display reads it.
    /// </summary>
    private FarmHavestingJobInformation jobInformation = new FarmHavestingJobInformation();
    [SerializeField]
    private int moneyPerDelivery = 5;

    [SerializeField]
    private Sprite havestedCropMinimapSprite;
    [SerializeField]
    private ColliderTriggerEvent cropDeliveryTrigger;
    [SerializeField]
    private Sprite cropDeliveryMinimapSprite;
    [SerializeField]
    private LocalizedString objectiveString;
    [SerializeField]
    private LocalizedString objectiveDeliverString;

    [SerializeField]
    [FMODUnity.EventRef]
    private string deliverSound = "event:/UI/UI_DeliverHarvest";

    private FarmCrop[] farmCrops;
    /// <summary>
    /// deliveredCount and cropsReadyToDeliver are server counters compared when the last harvested
    /// object is gone; clientDeliveredCount is the last total this client received.
    /// </summary>
    private int deliveredCount = 0;
    private int cropsReadyToDeliver = 0;
    private int clientDeliveredCount = 0;


    protected override void Awake()
    {
        base.Awake();

        farmCrops = GetComponentsInChildren<FarmCrop>();
        foreach (FarmCrop farmCrop in farmCrops)
        {
            // don't want the crops to get destroyed now as soon as the player walks away as we need to ensure the crops remain as delieverable
            farmCrop.SetDontDestroyHarvestedCropsOnChunkUnload(true);
            farmCrop.onCropHarvested += OnCropHarvested;

            // The network ID can only be read once the crop's network object has started, so
            // registration waits for that callback; a crop without a network object is never
            // tracked.
            farmCrop.networkStart.AddCallback((x) =>
            {
                if (farmCrop.networkObject != null)
                {
                    jobInformation.cropsLeftToHarvest.Add(farmCrop.networkObject.GetNetworkID());
                }
            });
        }

        if (cropDeliveryTrigger)
        {
            cropDeliveryTrigger.onTriggerEnter.AddListener(OnCropDeliveryTrigger);

            // The delivery area starts hidden for every player; OnClientJobInformation shows it to
            // each player once harvesting is done.
            PlayerVisibilityRenderer playerVisibilityRenderer = cropDeliveryTrigger.gameObject.GetOrAddComponent<PlayerVisibilityRenderer>();
            if (playerVisibilityRenderer)
            {
                playerVisibilityRenderer.HideAll();
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DELIVERED_COUNT = networkObject.RegisterRPC(ClientDeliveredCount);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Only the server tears down crops; any crop not yet harvested is destroyed outright.
        if (networkObject != null && networkObject.IsServer())
        {
            for (int i = 0; i < jobInformation.cropsLeftToHarvest.Count; i++)
            {
                HawkNetworkObject cropNetworkObject = HawkNetworkManager.DefaultInstance.FindNetworkObject(jobInformation.cropsLeftToHarvest[i]);
                if (cropNetworkObject != null)
                {
                    cropNetworkObject.Destroy();
                }
            }

            for (int i = 0; i < jobInformation.harvestedCropBehaviours.Count; i++)
            {
                HawkNetworkObject cropNetworkObject = HawkNetworkManager.DefaultInstance.FindNetworkObject(jobInformation.harvestedCropBehaviours[i]);
                if (cropNetworkObject != null)
                {
                    // The callback is removed first so that destroying leftover harvested crops
                    // here does not run OnCropDestroyed and report a completion or failure.
                    cropNetworkObject.onDestroy.RemoveCallback(OnCropDestroyed);
                    cropNetworkObject.Destroy();
                }
            }
        }
    }

    private void OnCropHarvested(FarmCrop farmCrop, HawkNetworkBehaviour cropBehaviour)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            // Remove returns false for a crop that is no longer tracked, so job information is
            // resent only when the remaining count actually drops.
            if (jobInformation.cropsLeftToHarvest.Remove(farmCrop.networkObject.GetNetworkID()))
            {
                ServerSendJobInformation();
            }

            // A harvest without a crop object still counts toward cropsLeftToHarvest but adds
            // nothing to deliver.
            if (cropBehaviour != null)
            {
                cropsReadyToDeliver++;
                jobInformation.harvestedCropBehaviours.Add(cropBehaviour.networkObject.GetNetworkID());

                // The crop object's transform sync priority is raised to Medium once it becomes
                // part of the job.
                HawkTransformSync transformSync = cropBehaviour.GetComponent<HawkTransformSync>();
                if (transformSync)
                {
                    transformSync.SetNetworkPriory(NetworkPriory.Medium);
                }

                // Every later destruction of this crop object, whether by delivery or by anything
                // else, is handled by OnCropDestroyed.
                cropBehaviour.networkObject.onDestroy.AddCallback(OnCropDestroyed);
            }
        }
    }

    private void OnCropDestroyed(HawkNetworkObject cropNetworkObject)
    {
        // The job result is decided when the last tracked object disappears. For example, with 3
        // harvested and 2 delivered, a third crop destroyed elsewhere leaves deliveredCount 2
        // against cropsReadyToDeliver 3, so the job fails; if all 3 were delivered the counts
        // match and the job completes.
        if (jobInformation.harvestedCropBehaviours.Remove(cropNetworkObject.GetNetworkID()))
        {
            if (jobInformation.harvestedCropBehaviours.Count == 0)
            {
                if (deliveredCount == cropsReadyToDeliver)
                {
                    ServerJobCompleted();
                }
                else
                {
                    ServerJobFailed("Did not deliver all crops");
                }
            }
            else
            {
                ServerSendJobInformation();
            }
        }
    }

    /// <summary>
    /// Does nothing without a parent. Otherwise it clones every child crop as a network object at
    /// the same position and rotation. Each clone is made unharvestable, appended to the caller's
    /// spawnedCrops list and started growing. The parameterless FarmSetup_PreJobStart then runs.
    /// </summary>
    public void FarmSetup_PreJobStart(JobDispensorBehaviour parent, List<FarmCrop> spawnedCrops)
    {
        if (!parent)
        {
            return;
        }

        FarmCrop[] crops = GetComponentsInChildren<FarmCrop>();
        for (int i = 0; i < crops.Length; i++)
        {
            FarmCrop jobCrop = crops[i];
            if (jobCrop)
            {
                NetworkPrefab.DuplicateNetworkPrefab(jobCrop, (spawnedCrop) =>
                {
                    FarmCrop c = spawnedCrop as FarmCrop;
                    if (c)
                    {
                        c.SetAllowedToHarvest(false); // I can't think of a nice way to ensure that the player is on the job before allowing harvest, let this crop replace allowed to harvest status
                        // i'm on the fence about disabling harvest such that a) we should care less now as the crops are destroyed after each job or b) It is more jarring to get to the end of the job and discover you can't harvest the crop
                        spawnedCrops.Add(c);

                        c.Grow(0f, 1f, 15f);
                    }
                },  // call the onSpawned method
                    jobCrop.transform.position,
                    jobCrop.transform.rotation,
                    null,
                    false,
                    true); // force a network update
            }
        }

        FarmSetup_PreJobStart();
    }

    protected override void OnGroundPercentageUpdated(float raisedPercent, float flatternedPercent)
    {
    }

    private void OnCropDeliveryTrigger(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
    {
        // Only the server counts deliveries; on clients the trigger does nothing.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // No delivery is accepted until every crop has been harvested; objects brought in earlier
        // are neither counted nor destroyed.
        if (jobInformation.cropsLeftToHarvest.Count != 0)
        {
            return;
        }

        // The collider may sit on a child of the crop object, so the behaviour is looked up on it
        // or its parents; only IDs in harvestedCropBehaviours count.
        HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (hawkNetworkBehaviour && hawkNetworkBehaviour.networkObject != null &&
            jobInformation.harvestedCropBehaviours.Contains(hawkNetworkBehaviour.networkObject.GetNetworkID()))
        {
            // With moneyPerDelivery 5, three deliveries make money 15; money is sent as a 16-bit
            // unsigned value.
            jobInformation.money += moneyPerDelivery;
            deliveredCount++;

            // Destroying the object runs OnCropDestroyed through the callback registered at
            // harvest, which drops its ID from harvestedCropBehaviours.
            hawkNetworkBehaviour.networkObject.Destroy();

            // Each player on the job receives the new total as one byte; the client only uses it
            // to decide whether to play the deliver sound.
            IterateControllersOnJob((controller) =>
            {
                networkObject.SendRPC(RPC_CLIENT_DELIVERED_COUNT, controller.networkObject.GetOwner(),
                    (byte)deliveredCount);
            });

            if (jobInformation.harvestedCropBehaviours.Count == 0)
            {
                ServerJobCompleted();
            }
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        Transform playerTransform = playerController.GetPlayerTransform();
        if (playerTransform)
        {
            // The money bag carries everything collected so far and spawns 5 units above the
            // player with the player's rotation.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, jobInformation.money, playerTransform.position + Vector3.up * 5f, playerTransform.rotation);
        }
    }
    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (jobInformation == null)
        {
            return;
        }

        // While any crop is unharvested, only the harvest objective with the remaining count is
        // shown, and the delivery markers stay hidden.
        if (jobInformation.cropsLeftToHarvest.Count > 0)
        {
            objective.SetJobObjective(objectiveString.GetLocalizedString(jobInformation.cropsLeftToHarvest.Count),
                playerController, true);
            return;
        }

        if (groundMinimapIcon)
        {
            groundMinimapIcon.HideAll(); // remove the indicator of the nearby ground which originally spawned the crops to the world
        }

        objective.SetJobIcon(cropDeliveryMinimapSprite, playerController);

        // Markers are shown per player; GetOrAddComponent and the existence checks mean repeated
        // information updates reuse the same components.
        PlayerVisibilityRenderer cropDeliveryVisibilityRenderer = cropDeliveryTrigger.gameObject.GetOrAddComponent<PlayerVisibilityRenderer>();
        if (cropDeliveryVisibilityRenderer)
        {
            cropDeliveryVisibilityRenderer.Show(playerController);
        }

        if (!cropDeliveryTrigger.GetComponentInChildren<PointingArrow>())
        {
            PointingArrow.AttachCreateInstance(cropDeliveryTrigger.gameObject.transform, 1.5f);
        }

        // A newly added minimap icon is hidden from everyone and is then shown only to this player
        // further down.
        MinimapIcon cropDeliveryMinimapIcon = cropDeliveryTrigger.GetComponent<MinimapIcon>();
        if (!cropDeliveryMinimapIcon)
        {
            cropDeliveryMinimapIcon = cropDeliveryTrigger.gameObject.AddComponent<MinimapIcon>();
            cropDeliveryMinimapIcon.SetIcon(cropDeliveryMinimapSprite, MinimapCategory.ActiveJob);
            cropDeliveryMinimapIcon.SetClampToMinimap(true);

            cropDeliveryMinimapIcon.HideAll();
        }

        WorldIcon cropDeliveryWorldIcon = cropDeliveryTrigger.gameObject.GetOrAddComponent<WorldIcon>();
        if (cropDeliveryWorldIcon)
        {
            cropDeliveryWorldIcon.SetSprite(cropDeliveryMinimapSprite);
            cropDeliveryWorldIcon.Show(playerController);
        }

        if (cropDeliveryMinimapIcon)
        {
            cropDeliveryMinimapIcon.Show(playerController);
        }

        // The delivery objective shows how many harvested crops are left to deliver and the money
        // earned so far.
        objective.SetJobObjective(objectiveDeliverString.GetLocalizedString(jobInformation.harvestedCropBehaviours.Count, jobInformation.money), playerController, true);
        // Crops not yet found on this client are skipped on this update.
        for (int i = 0; i < jobInformation.harvestedCropBehaviours.Count; i++)
        {
            HawkNetworkBehaviour cropNetworkBehaviour =
                HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(jobInformation.harvestedCropBehaviours[i]);
            if (!cropNetworkBehaviour)
            {
                continue;
            }

            // but needs a minimap icon like all of the others
            MinimapIcon minimapIcon = cropNetworkBehaviour.gameObject.GetComponent<MinimapIcon>();
            if (!minimapIcon)
            {
                minimapIcon = cropNetworkBehaviour.gameObject.AddComponent<MinimapIcon>();
                minimapIcon.HideAll();
            }

            if (minimapIcon)
            {
                minimapIcon.Show(playerController);
                minimapIcon.SetIcon(havestedCropMinimapSprite, MinimapCategory.ActiveJob);
                minimapIcon.SetClampToMinimap(true);
            }

            // the arrow needs to match the other arrows
            PointingArrow pointingArrow = cropNetworkBehaviour.GetComponentInChildren<PointingArrow>();
            if (!pointingArrow)
            {
                pointingArrow = PointingArrow.AttachCreateInstance(cropNetworkBehaviour.gameObject.transform, 1.5f);
            }

            if (pointingArrow)
            {
                pointingArrow.Show(playerController);
            }
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    private void ClientDeliveredCount(HawkNetReader reader, HawkRPCInfo info)
    {
        // The sound plays only when the received total differs from the last one, so a repeated
        // value plays nothing.
        int count = (int)reader.ReadByte();
        if (count != clientDeliveredCount)
        {
            clientDeliveredCount = count;

            FMODUnity.RuntimeManager.PlayOneShot(deliverSound);
        }
    }
}
