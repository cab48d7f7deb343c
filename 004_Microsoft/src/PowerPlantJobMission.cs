/*
 * Runs a delivery job in which barrels from the power plant's dispensers are carried into a
 * monster's mouth and counted toward a target. On the server, starting the job turns on the belts,
 * dispensers, pipes and lights found through two GUIDs, and each prop a dispenser spawns is
 * tracked. Players on the job are told each prop's network ID so their client can mark it with an
 * arrow. Bodies entering the delivery trigger are pulled to the mouth in FixedUpdate; tracked
 * props count as deliveries and others make the monster puke. Destroying the job first sends the
 * monster away, and the base teardown runs once it has left or the dispenser starts another job.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using Random = UnityEngine.Random;

public class PowerPlantJobMission : JobMission
{
    /// <summary>
    /// Thresholds on the ToxicWasteBarrelsFed stat checked in ClientToxicWasteBarrelEaten; reaching
    /// 50 also grants the pet reward.
    /// </summary>
    public const int Stat_FeedMonster_25_Barrels = 25;
    public const int Stat_FeedMonster_50_Barrels = 50;

    /// <summary>
    /// Target number of tracked barrels; once propDeliveredCount reaches it, OnPropDelivered
    /// completes the job and ignores any later barrels.
    /// </summary>
    [SerializeField]
    private int propDeliveryCount = 5;
    /// <summary>
    /// Payout per delivered barrel; ServerJobFinished pays propDeliveredCount times this, so 5
    /// barrels at 10 give a 50 money bag.
    /// </summary>
    [SerializeField]
    private int perBarrelMoney = 10;

    /// <summary>
    /// Read with Guid.Parse in OnEnable and OnDisable, so it must hold valid GUID text;
    /// ServerSetPowerPlantState uses it to find the plant's machines.
    /// </summary>
    [SerializeField]
    private string powerPlantGUID;
    [SerializeField]
    private Sprite propDeliveryPointIconSprite;

    /// <summary>
    /// Its enter event feeds toMouthBodies, and its object carries the delivery point's minimap and
    /// world icons.
    /// </summary>
    [SerializeField]
    private ColliderTriggerEvent deliveryEndpointTrigger;
    /// <summary>
    /// Bodies pulled within 0.1 units of this point count as swallowed.
    /// </summary>
    [SerializeField]
    private Transform insideMouthTransform;

    [SerializeField]
    private string monsterConveyorBeltGUID;

    [SerializeField]
    private PowerPlantJobToxicMonsterAnimation toxicMonsterAnimation;

    [SerializeField]
    private BaseParticle pukeParticle;

    [SerializeField]
    private LocalizedString objectiveString;

    /// <summary>
    /// Holds the delivered count and is sent to clients as the job information message.
    /// </summary>
    PowerPlantJobInformation jobInformation = new PowerPlantJobInformation();

    /// <summary>
    /// Last machine state set on the server; reapplied when the plant or the monster belt registers
    /// after the state was set.
    /// </summary>
    bool bPowerPlantOn = false;

    /// <summary>
    /// Set once by DestoryJob; it blocks finishing and rewards, stops repeated teardown, and lets
    /// the two callbacks run the base teardown.
    /// </summary>
    bool bDestroyMission = false;

    /// <summary>
    /// Time.time of the last puke RPC, which limits pukes to one per second.
    /// </summary>
    private float lastPukeTime;

    /// <summary>
    /// Props spawned by the dispensers during this job; a swallowed body counts only if it is
    /// removed from here, and any left are destroyed when the job finishes.
    /// </summary>
    private List<HawkNetworkBehaviour> spawnedBehaviours = new List<HawkNetworkBehaviour>();
    /// <summary>
    /// Bodies being pulled toward the mouth; loops walk it backwards so RemoveAt inside the loop
    /// skips nothing.
    /// </summary>
    List<Rigidbody> toMouthBodies = new List<Rigidbody>();

    /// <summary>
    /// RPC IDs returned by RegisterRPCs; SendRPC needs them, so RegisterRPCs must have run first.
    /// </summary>
    private byte RPC_CLIENT_PROP_SPAWNED;
    private byte RPC_CLIENT_PLAY_EAT_ANIMATION;
    private byte RPC_CLIENT_MONSTER_LEAVE;
    private byte RPC_CLIENT_TOXIC_WASTE_BARREL_EATEN;
    private byte RPC_CLIENT_PUKE;

    /// <summary>
    /// Units per second; each physics step moves a body fixedDeltaTime times this, e.g. 0.02 * 2 =
    /// 0.04 units.
    /// </summary>
    private const float ToMouthSpeed = 2.0f;

    protected override void Awake()
    {
        base.Awake();

        if (deliveryEndpointTrigger)
        {
            deliveryEndpointTrigger.onTriggerEnter.AddListener(OnDeliveryTriggerEnter);
        }

        if (toxicMonsterAnimation)
        {
            toxicMonsterAnimation.onMonsterExited += OnMonsterExited;
            // The monster starts walking in on every peer as soon as the mission object wakes, not
            // when the job starts.
            toxicMonsterAnimation.MonsterEnter();
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            // The callbacks fire when a GUID component with that ID is assigned; OnDisable removes
            // the same delegates, so disabling the mission also ends them.
            UnitySingleton<GUIDComponentManager>.GetRawInstance().AddAssignedCallback(Guid.Parse(powerPlantGUID), OnPowerPlantAssigned);
            UnitySingleton<GUIDComponentManager>.GetRawInstance().AddAssignedCallback(Guid.Parse(monsterConveyorBeltGUID), OnMonsterConveyorBeltAssigned);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(Guid.Parse(powerPlantGUID), OnPowerPlantAssigned);
            UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(Guid.Parse(monsterConveyorBeltGUID), OnMonsterConveyorBeltAssigned);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (jobDispensor)
        {
            jobDispensor.onServerJobStarted -= OnServerJobStarted;
        }

        // Bodies still being pulled are left kinematic by FixedUpdate, so physics is restored and
        // their network objects are destroyed before this mission goes.
        for (int i = toMouthBodies.Count - 1; i >= 0; i--)
        {
            Rigidbody rigidbody = toMouthBodies[i];
            if (rigidbody)
            {
                rigidbody.isKinematic = false;

                DynamicObject dynamicObject = rigidbody.GetComponent<DynamicObject>();
                if (dynamicObject && dynamicObject.networkObject != null)
                {
                    dynamicObject.networkObject.Destroy();
                }
            }
        }
    }

    /// <summary>
    /// Raised by the monster animation on every peer; on the server, if the mission is being
    /// destroyed, the real teardown runs once the monster has left.
    /// </summary>
    private void OnMonsterExited()
    {
        if (toxicMonsterAnimation)
        {
            toxicMonsterAnimation.gameObject.SetActive(false);
        }

        if (networkObject != null && networkObject.IsServer() && bDestroyMission)
        {
            base.DestoryJob();
        }
    }

    /// <summary>
    /// Defers the base teardown: it marks the mission as leaving and disables it, which stops
    /// FixedUpdate and through OnDisable drops the GUID callbacks. The server then waits for the
    /// dispenser's next job, and all receivers play the exit. OnMonsterExited or OnServerJobStarted
    /// later calls base.DestoryJob. Later calls return at once.
    /// </summary>
    protected override void DestoryJob()
    {
        if (bDestroyMission)
        {
            return;
        }

        bDestroyMission = true;
        this.enabled = false;

        if (networkObject != null && networkObject.IsServer())
        {
            jobDispensor.onServerJobStarted += OnServerJobStarted;
        }

        this.networkObject.SendRPC(RPC_CLIENT_MONSTER_LEAVE, RPCRecievers.All);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Each handler gets a byte ID that the matching SendRPC calls below use.
        RPC_CLIENT_PROP_SPAWNED = networkObject.RegisterRPC(ClientPropSpawned);
        RPC_CLIENT_PLAY_EAT_ANIMATION = networkObject.RegisterRPC(ClientPlayEatAnimation);
        RPC_CLIENT_MONSTER_LEAVE = networkObject.RegisterRPC(ClientMonsterLeave);
        RPC_CLIENT_TOXIC_WASTE_BARREL_EATEN = networkObject.RegisterRPC(ClientToxicWasteBarrelEaten);
        RPC_CLIENT_PUKE = networkObject.RegisterRPC(ClientPuke);
    }

    public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        base.StartJob(jobDispensor, controllers);

        // Switches the plant's machines on and hooks the dispensers; this does nothing unless it
        // runs on the server.
        ServerSetPowerPlantState(true);
    }

    /// <summary>
    /// Subscribed only in DestoryJob, so a new job from the dispenser finishes the teardown even if
    /// the monster's exit has not yet fired; OnDestroy unsubscribes.
    /// </summary>
    private void OnServerJobStarted(JobDispensorBehaviour jobDispensor, JobMission jobMission)
    {
        if (networkObject != null && networkObject.IsServer() && bDestroyMission)
        {
            base.DestoryJob();
        }
    }

    protected override void OnServerJobFinished()
    {
        if (bDestroyMission)
        {
            return;
        }

        // After the base work, the machines are switched off and tracked props that were never
        // delivered are destroyed over the network.
        base.OnServerJobFinished();

        ServerSetPowerPlantState(false);

        foreach (HawkNetworkBehaviour hawkBehaviour in spawnedBehaviours)
        {
            if (hawkBehaviour && hawkBehaviour.networkObject != null)
            {
                hawkBehaviour.networkObject.Destroy();
            }
        }
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        if (bDestroyMission)
        {
            return;
        }

        base.ServerJobFinished(playerController);

        Transform playerTransform = playerController.GetPlayerTransform();
        if (playerTransform)
        {
            // The bag spawns 3 units above the player, worth delivered count times perBarrelMoney,
            // e.g. 3 * 10 = 30.
            UnitySingleton<RewardManager>.Instance?.ServerReward(playerController, RewardType.MoneyBag, jobInformation.propDeliveredCount * perBarrelMoney, playerTransform.position + Vector3.up * 3.0f, Quaternion.identity);
        }
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        if (deliveryEndpointTrigger)
        {
            // Only existing icons are looked up here, while OnClientJobInformation adds them if
            // they are missing.
            MinimapIcon minimapIcon = deliveryEndpointTrigger.gameObject.GetComponent<MinimapIcon>();
            if (minimapIcon)
            {
                minimapIcon.Hide(playerController);
            }

            WorldIcon worldIcon = deliveryEndpointTrigger.gameObject.GetComponent<WorldIcon>();
            if (worldIcon)
            {
                worldIcon.Hide(playerController);
            }
        }
    }

    protected override void OnClientJobInformation(PlayerController playerController)
    {
        base.OnClientJobInformation(playerController);

        if (deliveryEndpointTrigger)
        {
            // GetOrAddComponent makes sure the delivery point has icons even if its object had
            // none.
            MinimapIcon minimapIcon = deliveryEndpointTrigger.gameObject.GetOrAddComponent<MinimapIcon>();
            if (minimapIcon)
            {
                minimapIcon.Show(playerController);
                minimapIcon.SetIcon(propDeliveryPointIconSprite, MinimapCategory.ActiveJob);
                minimapIcon.SetClampToMinimap(true);
            }

            WorldIcon worldIcon = deliveryEndpointTrigger.gameObject.GetOrAddComponent<WorldIcon>();
            if (worldIcon)
            {
                worldIcon.Show(playerController);
                worldIcon.SetSprite(propDeliveryPointIconSprite);
            }
        }

        if (objective && jobInformation != null)
        {
            // The localized string gets the delivered count and the target, e.g. 2 and 5 for two
            // of five barrels.
            objective.SetJobObjective(objectiveString.GetLocalizedString(jobInformation.propDeliveredCount, propDeliveryCount), playerController, true);
        }
    }

    /// <summary>
    /// On the server, a plant that registers after the state was set is given the current
    /// bPowerPlantOn so its machines match.
    /// </summary>
    private void OnPowerPlantAssigned(GUIDComponent guidComponent)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            ServerSetPowerPlantState(bPowerPlantOn);
        }
    }

    /// <summary>
    /// Runs on every peer and applies the local bPowerPlantOn, which only ServerSetPowerPlantState
    /// changes.
    /// </summary>
    private void OnMonsterConveyorBeltAssigned(GUIDComponent guidComponent)
    {
        ConveyorBeltPlatform conveyorBeltPlatform = guidComponent.GetComponent<ConveyorBeltPlatform>();
        if (conveyorBeltPlatform)
        {
            conveyorBeltPlatform.SetIsOn(bPowerPlantOn);
        }
    }

    /// <summary>
    /// Server only: stores the state, then walks every component registered under the plant GUID,
    /// including inactive children, and sets belts, dispensers, pipes and lights to match.
    /// </summary>
    private void ServerSetPowerPlantState(bool bOn)
    {
        if (powerPlantGUID == null)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        bPowerPlantOn = bOn;

        // GUIDComponentManager.Instance is used here without a null check, so the manager must
        // exist when this runs.
        List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(powerPlantGUID);
        if (guidComponents != null)
        {
            foreach (GUIDComponent guidComponent in guidComponents)
            {
                foreach (ConveyorBeltPlatform conveyorBeltPlatform in guidComponent.GetComponentsInChildren<ConveyorBeltPlatform>(true))
                {
                    if (conveyorBeltPlatform)
                    {
                        conveyorBeltPlatform.SetIsOn(bOn);
                    }
                }

                foreach (PropDispenser propDispenser in guidComponent.GetComponentsInChildren<PropDispenser>(true))
                {
                    if (propDispenser)
                    {
                        propDispenser.SetRunning(bOn);
                        if (bOn)
                        {
                            // Removing before adding leaves exactly one subscription even when the
                            // plant is switched on more than once.
                            propDispenser.onPropSpawned -= OnServerPropSpawned;
                            propDispenser.onPropSpawned += OnServerPropSpawned;
                        }
                        else
                        {
                            propDispenser.onPropSpawned -= OnServerPropSpawned;
                        }
                    }
                }

                foreach (PowerPlantPipes powerPlantPipes in guidComponent.GetComponentsInChildren<PowerPlantPipes>(true))
                {
                    if (powerPlantPipes)
                    {
                        powerPlantPipes.SetShaking(bOn);
                    }
                }

                foreach (FlashLightInterval flashLightInterval in guidComponent.GetComponentsInChildren<FlashLightInterval>(true))
                {
                    if (flashLightInterval)
                    {
                        flashLightInterval.SetRunning(bOn);
                    }
                }
            }
        }

        // For the monster belt only the component on the GUID object itself is set, not its
        // children.
        guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(monsterConveyorBeltGUID);
        if (guidComponents != null)
        {
            foreach (GUIDComponent guidComponent in guidComponents)
            {
                ConveyorBeltPlatform conveyorBeltPlatform = guidComponent.GetComponent<ConveyorBeltPlatform>();
                if (conveyorBeltPlatform)
                {
                    conveyorBeltPlatform.SetIsOn(bOn);
                }
            }
        }
    }

    /// <summary>
    /// Dispenser callback: each player on the job gets an RPC, sent to that player's owner,
    /// carrying the player's and the prop's network IDs. The prop is recorded for delivery checks
    /// even when its network object is null.
    /// </summary>
    private void OnServerPropSpawned(GameObject spawnedProp)
    {
        if (networkObject == null)
        {
            return;
        }

        HawkNetworkBehaviour behaviour = spawnedProp.GetComponent<HawkNetworkBehaviour>();
        if (behaviour)
        {
            HawkNetworkObject behaviourNetworkObject = behaviour.networkObject;
            if (behaviourNetworkObject != null)
            {
                IterateControllersOnJob(x =>
                {
                    networkObject.SendRPC(RPC_CLIENT_PROP_SPAWNED, x.networkObject.GetOwner(), x.networkObject.GetNetworkID(), behaviourNetworkObject.GetNetworkID());
                });
            }

            spawnedBehaviours.Add(behaviour);
        }
    }

    /// <summary>
    /// Server only and only while enabled: moves each pulled body a fixed step toward the mouth. At
    /// 0.1 units it leaves the list and its network object is destroyed. A tracked prop counts as a
    /// delivery; any other body makes the monster puke, at most once per second.
    /// </summary>
    void FixedUpdate()
    {
        if (networkObject != null && networkObject.IsServer() && insideMouthTransform)
        {
            Vector3 mouthPosition = insideMouthTransform.position;
            for (int i = toMouthBodies.Count - 1; i >= 0; i--)
            {
                Rigidbody toMouthBody = toMouthBodies[i];
                if (toMouthBody && toMouthBody)
                {
                    Vector3 nextPosition = Vector3.MoveTowards(toMouthBody.position, mouthPosition, Time.fixedDeltaTime * ToMouthSpeed);

                    // Kinematic so gravity and collisions do not fight MovePosition.
                    toMouthBody.isKinematic = true;
                    toMouthBody.MovePosition(nextPosition);

                    // Example: a body 1 unit away moving 0.04 per step covers the 0.9 units it
                    // needs in 23 steps; MoveTowards never overshoots the mouth.
                    if (Vector3.Distance(nextPosition, mouthPosition) <= 0.1f)
                    {
                        toMouthBodies.RemoveAt(i);

                        DynamicObject dynamicObject = toMouthBody.GetComponent<DynamicObject>();
                        if (dynamicObject)
                        {
                            // Remove both tests and removes, so the same prop can never count
                            // twice.
                            if (spawnedBehaviours.Remove(dynamicObject))
                            {
                                OnPropDelivered(dynamicObject);
                            }
                            else if (Time.time - lastPukeTime >= 1.0f)
                            {
                                lastPukeTime = Time.time;
                                this.networkObject.SendRPC(RPC_CLIENT_PUKE, RPCRecievers.All);
                            }

                            dynamicObject.networkObject.Destroy();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Accepts a DynamicObject on the collider or on a parent; Contains stops one body from being
    /// added twice and replaying the eat animation, which only the server sends.
    /// </summary>
    void OnDeliveryTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.gameObject.GetComponentElseParent<DynamicObject>();
        if (dynamicObject)
        {
            Rigidbody droppedBackBounds = dynamicObject.GetComponent<Rigidbody>();
            if (!toMouthBodies.Contains(droppedBackBounds))
            {
                toMouthBodies.Add(droppedBackBounds);
                ServerPlayEatAnimation();
            }
        }
    }

    /// <summary>
    /// Past the target, swallowed props are still destroyed but no longer counted. Each delivery
    /// raises the count, resends the job information and tells every player on the job that a
    /// barrel was eaten; when the count reaches the target, e.g. the 5th of 5, the job completes.
    /// </summary>
    private void OnPropDelivered(HawkNetworkBehaviour networkBehaviour)
    {
        if (jobInformation.propDeliveredCount >= propDeliveryCount)
        {
            return;
        }

        if (jobInformation != null)
        {
            int propDeliveredCount = ++jobInformation.propDeliveredCount;
            ServerSendJobInformation();

            // Every player on the job is credited for each barrel, not only the one who carried
            // it.
            IterateControllersOnJob(x =>
            {
                networkObject.SendRPC(RPC_CLIENT_TOXIC_WASTE_BARREL_EATEN, x.networkObject.GetOwner(), x.networkObject.GetNetworkID());
            });

            if (propDeliveredCount >= propDeliveryCount)
            {
                ServerJobCompleted();
            }
        }
    }

    public override IHawkMessage GetJobInformationMessage()
    {
        return jobInformation;
    }

    /// <summary>
    /// Does nothing on clients, so only the server starts the eat animation for everyone.
    /// </summary>
    public void ServerPlayEatAnimation()
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_PLAY_EAT_ANIMATION, RPCRecievers.All);
        }
    }

    void ClientMonsterLeave(HawkNetReader reader, HawkRPCInfo info)
    {
        if (toxicMonsterAnimation)
        {
            toxicMonsterAnimation.MonsterExit();
        }
    }

    void ClientPlayEatAnimation(HawkNetReader reader, HawkRPCInfo info)
    {
        if (toxicMonsterAnimation)
        {
            toxicMonsterAnimation.MonsterEat();
        }
    }

    /// <summary>
    /// Reads the player ID, then the prop ID, in the order OnServerPropSpawned writes them. Only
    /// that player's local client acts, waiting until the prop exists locally and reusing an arrow
    /// already on it rather than adding a second one.
    /// </summary>
    void ClientPropSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController otherPlayerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        uint propNetworkID = reader.ReadUInt32();

        if (otherPlayerController && otherPlayerController.IsLocal())
        {
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(propNetworkID, x =>
            {
                PointingArrow pointingArrow = x.GetComponentInChildren<PointingArrow>();
                if (!pointingArrow)
                {
                    pointingArrow = PointingArrow.AttachCreateInstance(x.gameObject.transform, 1.8f);
                }

                if (pointingArrow)
                {
                    pointingArrow.Show(otherPlayerController);
                }
            }));
        }
    }

    /// <summary>
    /// The local client of the named player raises its own stat by one, checks the thresholds and
    /// saves it; e.g. going from 24 to 25 unlocks the 25-barrel achievement. The checks use &gt;=,
    /// so they are met at the threshold and above.
    /// </summary>
    void ClientToxicWasteBarrelEaten(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController otherPlayerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (otherPlayerController && otherPlayerController.IsLocal())
        {
            PlayerControllerUnlocker unlocker = otherPlayerController.GetPlayerControllerUnlocker();
            if (unlocker)
            {
                ushort toxicWasteBarrelsFed = unlocker.GetWobblyStat(WobblyPlayerStat.ToxicWasteBarrelsFed);
                ++toxicWasteBarrelsFed;

                if (toxicWasteBarrelsFed >= Stat_FeedMonster_25_Barrels)
                {
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.FEED_MONSTER_25_TOXIC_BARRELS, otherPlayerController);
                }

                if (toxicWasteBarrelsFed >= Stat_FeedMonster_50_Barrels)
                {
                    AchievementManager.Instance.UnlockAchievement(WobblyAchievement.FEED_MONSTER_50_TOXIC_BARRELS, otherPlayerController);

                    StaticRewardData staticRewardData = UnitySingleton<PersistentContentManager>.Instance.GetStaticRewardData();
                    if (staticRewardData)
                    {
                        IRewardLocal rewardData = staticRewardData.GetToxicWasteMonsterPetRewardData();
                        rewardData?.RewardLocal(otherPlayerController);
                    }
                }

                unlocker.SetWobblyStat(WobblyPlayerStat.ToxicWasteBarrelsFed, toxicWasteBarrelsFed);
            }
        }
    }

    /// <summary>
    /// Plays the puke effect on every receiver of the RPC.
    /// </summary>
    void ClientPuke(HawkNetReader reader, HawkRPCInfo info)
    {
        if (pukeParticle)
        {
            pukeParticle.Play();
        }
    }
}
