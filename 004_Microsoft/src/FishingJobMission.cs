/*
 * Runs a fishing job on the server: while a player on the job is inside a rod's action, each fish
 * that rod catches near the fishing area is claimed. A claimed fish has its money moved off its
 * bag and kept on the server until the job ends. Once fishToCatchCount fish are claimed, the job
 * switches from catching to delivering, and each claimed fish that is cashed in counts as sold and
 * adds its kept value to the reward. When every claimed fish is gone after fishing is done, the
 * job completes if enough were sold and fails otherwise. Clients receive the job information and
 * switch objective text, minimap icons, arrows and a world icon at the hut between the two phases.
 */
using UnityEngine;
using UnityEngine.Localization;
using HawkNetworking;
using FMODUnity;
using System.Collections.Generic;

public class FishingJobMission : JobMission
{
    /// <summary>
    /// Byte ID returned by RegisterRPC for ClientDeliveredFish; the server passes it to SendRPC so
    /// that each client runs that handler.
    /// </summary>
    private byte RPC_CLIENT_DELIVERED_FISH;

    [SerializeField]
    private int fishToCatchCount = 5;

    [SerializeField]
    private float fishAreaRadius = 50.0f;

    [SerializeField]
    private int baseMoney = 20;

    [SerializeField]
    private MinimapIcon fishAreaMinimapIcon;

    [SerializeField]
    private MinimapIcon fishMinimapIcon;

    [SerializeField]
    private Sprite fishMinimapSprite;

    [SerializeField]
    [EventRef]
    private string deliverSound = "event:/UI/UI_DeliverFish";

    [SerializeField]
    private Transform fishHutAreaTransform;

    [SerializeField]
    private Sprite worldIconFishAreaSprite;

    [SerializeField]
    private LocalizedString objectiveString;

    [SerializeField]
    private LocalizedString objectiveDeliverString;

    /// <summary>
    /// Shared network message: caughtFishes holds the network IDs of claimed fish, bFishingDone
    /// flips once enough fish are claimed, and fishSoldCount counts cash-ins.
    /// GetJobInformationMessage returns this same instance.
    /// </summary>
    private FishingJobInformation jobInformation = new FishingJobInformation();
    /// <summary>
    /// Server-only sum of the kept values of fish that were cashed in; it is added to baseMoney for
    /// the final reward.
    /// </summary>
    private int serverTotalSoldFish;
    /// <summary>
    /// Server-only map from a claimed fish's network ID to the money taken off its bag when it was
    /// claimed; an entry is removed when the fish is destroyed or unhooked.
    /// </summary>
    private Dictionary<uint, int> serverCaughtFishesCost = new Dictionary<uint, int>();

    protected override void Awake()
    {
        base.Awake();

        if (fishAreaMinimapIcon)
        {
            fishAreaMinimapIcon.SetIconScaleToRadius(fishAreaRadius);
            // Both icons start hidden and are shown per player when the job starts on that client.
            fishAreaMinimapIcon.HideAll();
        }

        if (fishMinimapIcon)
        {
            // The catch-area icon covers the whole radius, while the fish icon uses 35% of it with
            // a minimum of 1: a radius of 50 gives 17.5 and a radius of 2 gives 1.
            fishMinimapIcon.SetIconScaleToRadius(Mathf.Max(1.0f, fishAreaRadius * 0.35f));
            fishMinimapIcon.HideAll();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DELIVERED_FISH = networkObject.RegisterRPC(ClientDeliveredFish);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (HawkNetworkManager.InstanceExists)
        {
            // Unhooks every claimed fish so that its later destruction or cash-in no longer calls
            // into this destroyed mission; only the server destroys the fish, after 0.1 s.
            for (int i = 0; i < jobInformation.caughtFishes.Count; ++i)
            {
                HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(jobInformation.caughtFishes[i]);
                if(networkBehaviour)
                {
                    FishingFish fishingFish = networkBehaviour.GetComponent<FishingFish>();
                    if (fishingFish)
                    {
                        UnhookFishCallbacks(fishingFish);
                    }

                    if(networkBehaviour.networkObject.IsServer())
                    {
                        networkBehaviour.networkObject.Destroy(0.1f);
                    }
                }
            }
        }
    }

    public override void ServerJobStarted(PlayerController playerController)
    {
        base.ServerJobStarted(playerController);

        if(playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if(playerControllerInteractor)
            {
                // The rod subscription follows the player's action: entering a rod's action hooks
                // that rod's catch event, and exiting unhooks it.
                playerControllerInteractor.onEnteredAction += OnServerEnteredAction;
                playerControllerInteractor.onExitedAction += OnServerExitedAction;
            }
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        base.ServerJobFinished(playerController);

        if (playerController)
        {
            PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
            if (playerControllerInteractor)
            {
                // The handlers are removed first; then, if the player is still inside an action,
                // the exit handler is called by hand so the rod stops reporting catches to this
                // job.
                playerControllerInteractor.onEnteredAction -= OnServerEnteredAction;
                playerControllerInteractor.onExitedAction -= OnServerExitedAction;

                if(playerControllerInteractor.HasEnteredAction())
                {
                    OnServerExitedAction(playerController, playerControllerInteractor.GetEnteredAction());
                }
            }

            // When no fish were sold there is no reward at all. Otherwise, for example, baseMoney
            // 20 plus two sold fish that held 8 and 12 gives a money bag of 40.
            if(serverTotalSoldFish > 0)
            {
                int moneyTotal = baseMoney + serverTotalSoldFish;
                UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, moneyTotal);
            }
        }
    }

    private void OnServerEnteredAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
    {
        // The rod is looked up from the action's object upward through its parents; an action with
        // no rod is ignored.
        FishingRod fishingRod = actionEnterExit.GetGameObject().GetComponentInParent<FishingRod>();
        if(fishingRod)
        {
            fishingRod.onServerFishCaught += OnServerFishCaught;
        }
    }

    private void OnServerExitedAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
    {
        FishingRod fishingRod = actionEnterExit.GetGameObject().GetComponentInParent<FishingRod>();
        if(fishingRod)
        {
            fishingRod.onServerFishCaught -= OnServerFishCaught;
        }
    }

    private void OnServerFishCaught(PlayerController playerController, FishingFish fishingFish)
    {
        // Once enough fish are claimed, further catches are not added to the job.
        if (jobInformation.bFishingDone)
        {
            return;
        }

        HawkNetworkBehaviour networkBehaviour = fishingFish.GetComponent<HawkNetworkBehaviour>();
        if(networkBehaviour)
        {
            // Only fish that pass HookFishCallbacks are recorded; each claim resends the job
            // information and can set bFishingDone.
            if(HookFishCallbacks(fishingFish))
            {
                jobInformation.caughtFishes.Add(networkBehaviour.networkObject.GetNetworkID());
                ServerUpdateJobInformation_Pre();
            }
        }
    }

    protected override void OnClientJobStarted(PlayerController playerController, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(playerController, jobStartedTimeStep);

        if(fishAreaMinimapIcon)
        {
            fishAreaMinimapIcon.Show(playerController);
        }

        if(fishMinimapIcon)
        {
            fishMinimapIcon.Show(playerController);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (fishAreaMinimapIcon)
        {
            fishAreaMinimapIcon.Hide(playerController);
        }

        if (fishMinimapIcon)
        {
            fishMinimapIcon.Hide(playerController);
        }

        ShowFishOnMinimap(playerController, false);
        ShowFishAreaWorldIcon(playerController, false);
    }

    private void OnFishDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        // A claimed fish leaving the world is dropped from both lists. After fishing is done, the
        // last fish to go decides the outcome: with fishToCatchCount 5, four sold and one lost
        // fails, while five sold completes.
        if (networkObject.IsServer())
        {
            uint networkID = networkBehaviour.networkObject.GetNetworkID();
            jobInformation.caughtFishes.Remove(networkID);
            serverCaughtFishesCost.Remove(networkID);

            ServerUpdateJobInformation_Pre();

            if(jobInformation.bFishingDone)
            {
                if(jobInformation.caughtFishes.Count == 0)
                {
                    if (jobInformation.fishSoldCount >= fishToCatchCount)
                    {
                        ServerJobCompleted();
                    }
                    else
                    {
                        ServerJobFailed("You didn't deliver enough fish");
                    }
                }
            }
        }
    }

    private void ServerUpdateJobInformation_Pre()
    {
        // Claiming, not selling, ends the fishing phase. The flag is only ever set here, so later
        // destructions that lower the count do not reopen fishing.
        if (jobInformation.caughtFishes.Count >= fishToCatchCount)
        {
            jobInformation.bFishingDone = true;
        }

        ServerSendJobInformation();
    }

    private bool HookFishCallbacks(FishingFish fishingFish)
    {
        HawkNetworkBehaviour networkBehaviour = fishingFish.GetComponent<HawkNetworkBehaviour>();
        MoneyBag moneyBag = fishingFish.GetComponent<MoneyBag>();
        if (moneyBag && networkBehaviour)
        {
            if(fishAreaMinimapIcon)
            {
                // A catch counts only within fishAreaRadius of the area icon's position; without
                // that icon, no fish is ever claimed.
                if(Vector3.Distance(networkBehaviour.transform.position, fishAreaMinimapIcon.transform.position) <= fishAreaRadius)
                {
                    int moneyNotCashed = moneyBag.GetMoney();
                    // The bag must hold money and carry the Fish flag. Its money is moved into
                    // serverCaughtFishesCost and the bag is set to 0, so cashing it in pays
                    // nothing directly; the value reaches the player through the end reward.
                    if (moneyNotCashed > 0 && (moneyBag.GetMoneyType() & MoneyType.Fish) != 0)
                    {
                        serverCaughtFishesCost.Add(networkBehaviour.networkObject.GetNetworkID(), moneyNotCashed);
                        moneyBag.SetMoney(0);
                        moneyBag.onMoneyBagCashedIn += OnFishCashedIn;

                        // This destroy callback removes the fish from the job's lists when the
                        // fish disappears.
                        networkBehaviour.onDestroy.AddCallback(OnFishDestroyed);

                        return true;
                    }
                }
            }
        }

        return false;
    }

    private void UnhookFishCallbacks(FishingFish fishingFish)
    {
        HawkNetworkBehaviour networkBehaviour = fishingFish.GetComponent<HawkNetworkBehaviour>();
        MoneyBag moneyBag = fishingFish.GetComponent<MoneyBag>();
        if (moneyBag && networkBehaviour)
        {
            // Reverses HookFishCallbacks so that no handler on the fish still points at this
            // mission.
            serverCaughtFishesCost.Remove(networkBehaviour.networkObject.GetNetworkID());

            moneyBag.onMoneyBagCashedIn -= OnFishCashedIn;

            networkBehaviour.onDestroy.RemoveCallback(OnFishDestroyed);
        }
    }

    private void OnFishCashedIn(PlayerController playerController, MoneyBag moneyBag)
    {
        if (networkObject.IsServer())
        {
            // Every cash-in counts toward fishSoldCount, even when no cost is stored for it; only
            // fish with a stored cost add money to serverTotalSoldFish.
            ++jobInformation.fishSoldCount;

            HawkNetworkBehaviour networkBehaviour = moneyBag.GetComponent<HawkNetworkBehaviour>();
            if(networkBehaviour)
            {
                if(serverCaughtFishesCost.TryGetValue(networkBehaviour.networkObject.GetNetworkID(), out int fishCost))
                {
                    serverTotalSoldFish += fishCost;
                }
            }

            // Each player on the job gets the delivery sound on its own client through the RPC.
            IterateControllersOnJob((PlayerController x) =>
            {
                networkObject.SendRPC(RPC_CLIENT_DELIVERED_FISH, x.networkObject.GetOwner());
            });

            ServerSendJobInformation();
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (objective)
        {
            if (!jobInformation.bFishingDone)
            {
                // Fishing phase: the objective shows the fish still to catch (with 5 to catch and
                // 2 claimed, it shows 3), and the area icons are shown.
                int fishesLeft = fishToCatchCount - jobInformation.caughtFishes.Count;
                objective.SetJobObjective(objectiveString.GetLocalizedString(fishesLeft), playerController);
                if (fishAreaMinimapIcon)
                {
                    fishAreaMinimapIcon.Show(playerController);
                }

                if (fishMinimapIcon)
                {
                    fishMinimapIcon.Show(playerController);
                }
            }
            else
            {
                // Delivery phase: the objective shows how many claimed fish remain, the hut gets a
                // world icon, and the area icons are hidden.
                int fishInNet = jobInformation.caughtFishes.Count;
                objective.SetJobObjective(objectiveDeliverString.GetLocalizedString(fishInNet), playerController);
                ShowFishAreaWorldIcon(playerController, true);

                if (fishAreaMinimapIcon)
                {
                    fishAreaMinimapIcon.Hide(playerController);
                }

                if (fishMinimapIcon)
                {
                    fishMinimapIcon.Hide(playerController);
                }
            }
        }

        // This runs whether or not an objective is set, so each claimed fish gets its marker and
        // arrow.
        ShowFishOnMinimap(playerController, true);
    }

    private void ShowFishAreaWorldIcon(PlayerController playerController, bool bVisible)
    {
        if (fishHutAreaTransform)
        {
            WorldIcon worldIcon = fishHutAreaTransform.GetComponent<WorldIcon>();
            // A world icon is added to the hut only when it is first needed for showing; hiding
            // when no icon exists does nothing.
            if (!worldIcon && bVisible)
            {
                worldIcon = fishHutAreaTransform.gameObject.AddComponent<WorldIcon>();
                worldIcon.SetSprite(worldIconFishAreaSprite);
            }

            if (worldIcon)
            {
                if (bVisible)
                {
                    worldIcon.Show(playerController);
                }
                else
                {
                    worldIcon.Hide(playerController);
                }
            }
        }
    }

    private void ShowFishOnMinimap(PlayerController playerController, bool bVisible)
    {
        // Markers go on each fish's world transform, found through its WorldDynamicObject, rather
        // than on the network object itself.
        for (int i = 0; i < jobInformation.caughtFishes.Count; ++i)
        {
            HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(jobInformation.caughtFishes[i]);
            if (networkBehaviour)
            {
                WorldDynamicObject worldDynamicObject = networkBehaviour.GetComponent<WorldDynamicObject>();
                if(worldDynamicObject)
                {
                    Transform worldTransform = worldDynamicObject.GetWorldTransform();
                    if(worldTransform)
                    {
                        MinimapIcon minimapIcon = worldTransform.gameObject.GetComponent<MinimapIcon>();
                        // A new icon is created only when showing, and HideAll is called on it
                        // before the per-player Show.
                        if(!minimapIcon && bVisible)
                        {
                            minimapIcon = worldTransform.gameObject.AddComponent<MinimapIcon>();
                            minimapIcon.SetIcon(fishMinimapSprite, MinimapCategory.ActiveJob);
                            minimapIcon.HideAll();
                        }

                        if(minimapIcon)
                        {
                            if (bVisible)
                            {
                                minimapIcon.Show(playerController);
                            }
                            else
                            {
                                minimapIcon.Hide(playerController);
                            }
                        }

                        PointingArrow pointingArrow = worldTransform.GetComponentInChildren<PointingArrow>();
                        // An arrow is attached whenever none exists, including when hiding.
                        if(!pointingArrow)
                        {
                            pointingArrow = PointingArrow.AttachCreateInstance(worldTransform, 1.0f, true);
                            pointingArrow.HideAll();
                        }

                        if(pointingArrow)
                        {
                            if(bVisible)
                            {
                                pointingArrow.Show(playerController);
                            }
                            else
                            {
                                pointingArrow.Hide(playerController);
                            }

                        }
                    }
                }
            }
        }
    }

    private void ClientDeliveredFish(HawkNetReader reader, HawkRPCInfo info)
    {
        // Playback is skipped when no sound event is set.
        if(!string.IsNullOrEmpty(deliverSound))
        {
            RuntimeManager.PlayOneShot(deliverSound);
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        // Returns the live instance that the server methods mutate, not a copy.
        return jobInformation;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        if (fishAreaMinimapIcon)
        {
            Gizmos.color = Color.blue;
            // Draws the catch radius around the area icon so that it can be checked in the editor.
            Gizmos.DrawWireSphere(fishAreaMinimapIcon.transform.position, fishAreaRadius);
        }
    }
}
