/*
 * Runs a delivery job in which each joining player is seated in a cannon and fires objects at a
 * set of trigger volumes. Objects fired from these cannons are tracked in a list. When a tracked
 * object enters an active trigger, the trigger is switched off, the object is destroyed, the
 * counters rise and the players' clients are told by RPC. When the train reaches the last track
 * node, the job completes if every trigger was hit and fails otherwise. Finishing waits half a
 * second, ejects the player, moves them to an exit spawn and pays the accumulated money.
 */
using FMODUnity;
using HawkNetworking;
using Rewired.ComponentControls;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;

public class NewsRoundJobMission : JobMission
{
    /// <summary>
    /// Sets the size of both inspector arrays, is passed to SetMaxPlayers, and is the limit
    /// StartJob checks before seating anyone.
    /// </summary>
    private const int MaxPlayers = 4;

    [SerializeField]
    private PlayerControlledCannon[] playerCannons = new PlayerControlledCannon[MaxPlayers];
    
    [SerializeField]
    private Transform[] playerExitSpawns = new Transform[MaxPlayers];

    [SerializeField]
    private string paperDeliveredSound = "event:/UI/UI_PaperDelivered";

    private NewsRoundJobInformation jobInformation = new NewsRoundJobInformation();
    /// <summary>
    /// The hit RPC carries an index into this list, so clients resolve the trigger by the same
    /// position; the list order from GetComponentsInChildren must match on every peer.
    /// </summary>
    private List<ColliderTriggerEvent> triggers = new List<ColliderTriggerEvent>();
    /// <summary>
    /// Only objects in this list count as deliveries. Each is added when a cannon fires it and
    /// removed when its network object is destroyed.
    /// </summary>
    private List<HawkNetworkBehaviour> firedObjects = new List<HawkNetworkBehaviour>();

    [SerializeField]
    private GameObject trainGameObject;
    [SerializeField]
    private TrainTrackNode lastTrackNode;
    [SerializeField]
    private Transform triggerParent;
    [SerializeField]
    private Sprite triggerSprite;

    [SerializeField]
    private LocalizedString objectiveString;

    /// <summary>
    /// Each delivery adds this to every player's payout; for example, 3 deliveries give 6 per
    /// player.
    /// </summary>
    private const int MoneyPerDeliver = 2;

    private int currentMoneyPerPlayer = 0;
    private int deilveredCount = 0;

    private byte RPC_CLIENT_TRIGGER_HIT;
    private byte RPC_CLIENT_UPDATE_STATS;
    private byte RPC_CLIENT_PAPER_DELIVERED;

    protected override void Awake()
    {
        base.Awake();

        SetMaxPlayers(MaxPlayers);

        if (lastTrackNode) lastTrackNode.onTrainPartReachedNode += OnTrainFinishedTrack;

        if (triggerParent)
        {
            // Called with no includeInactive argument, so triggers already inactive at Awake are
            // not collected and never count toward the total.
            ColliderTriggerEvent[] childTriggers = triggerParent.GetComponentsInChildren<ColliderTriggerEvent>();
            foreach (var childTrigger in childTriggers)
            {
                childTrigger.onTriggerEnter.AddListener(OnTriggerEvent);
                triggers.Add(childTrigger);
            }
        }
        
        // Only the server despawns objects around the train.
        if (HawkNetworkManager.DefaultInstance.IsServer()) NetworkPrefab.DespawnObjectsAround(trainGameObject);

        if (playerCannons != null)
        {
            foreach (var playerCannon in playerCannons)
            {
                if (playerCannon) playerCannon.onCannonFired += OnCannonFired;
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TRIGGER_HIT = networkObject.RegisterRPC(ClientTriggerHit);
        RPC_CLIENT_UPDATE_STATS = networkObject.RegisterRPC(ClientUpdateStats);
        RPC_CLIENT_PAPER_DELIVERED = networkObject.RegisterRPC(ClientPaperDelivered);
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        // Array.Resize truncates or pads with null, keeping both arrays exactly MaxPlayers long in
        // the inspector.
        if (playerCannons != null) System.Array.Resize(ref playerCannons, MaxPlayers);
        if (playerExitSpawns != null) System.Array.Resize(ref playerExitSpawns, MaxPlayers);
    }

    public  override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
    {
        currentMoneyPerPlayer = 0;
        deilveredCount = 0;
        foreach (var trigger in triggers)
        {
            if (trigger) trigger.gameObject.SetActive(true);
        }

        base.StartJob(jobDispensor, controllers);

        // These checks run after base.StartJob, so a failure here ends a job that has already
        // started.
        if (controllers.Count > MaxPlayers)
        {
            ServerJobFailed("Something went wrong - There is more then " + MaxPlayers.ToString() + " players");
            return;
        }

        if (playerCannons == null || controllers.Count > playerCannons.Length)
        {
            ServerJobFailed("Something went wrong");
            return;
        }

        // Cannons are handed out from the end of the array. With 4 cannons, controller 0 gets
        // cannon 3 and controller 1 gets cannon 2. The exit spawn later uses the controller's own
        // index, so controller 0 exits at playerExitSpawns[0].
        int cannonIndex = playerCannons.Length - 1;
        for (int i = 0; i < controllers.Count; i++)
        {
            var player = controllers[i];
            var cannon = playerCannons[cannonIndex--];

            if (player && cannon)
            {
                if (player.GetPlayerCharacter())
                {
                    // Losing the character fails the job. The handler is removed again in
                    // ServerJobFinished and ServerJobFailed.
                    player.onServerPlayerDestroyed += OnPlayerCharacterDestroyed;

                    var interactor = player.GetPlayerControllerInteractor();
                    if (interactor)
                    {
                        // Leaves any seat or vehicle the player is in, so that entering the cannon
                        // can succeed.
                        var playerCharacter = interactor.GetEnteredAction() as ActionEnterExitInteract;
                        if (playerCharacter) playerCharacter.RequestExit(player);
                    }
                    var cannonActionInteract = cannon.GetActionInteract();
                    if (cannonActionInteract && cannonActionInteract.IsAvaliableToEnter(player))
                    {
                        cannonActionInteract.RequestEnter(player);
                    }
                    else
                    {
                        ServerJobFailed(player, "Cannot enter cannon");
                    }
                }
                else
                {
                    ServerJobFailed(player, "No player character");
                }
            }
        }

        // Locks every cannon, including unused ones, so seated players cannot leave until
        // ServerJobFinished unlocks their seat.
        SetCannonsLocked(true);
    }

    private void SetCannonsLocked(bool bLocked)
    {
        if (playerCannons == null) return;

        foreach (var cannon in playerCannons)
        {
            if (cannon)
            {
                var actionInteract = cannon.GetActionInteract();
                if (actionInteract) actionInteract.SetLocked(bLocked);
            }
        }
    }


    protected override void OnClientJobStarted(PlayerController controller, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(controller, jobStartedTimeStep);

        // The server already reset these counters in StartJob.
        if (!networkObject.IsServer())
        {
            currentMoneyPerPlayer = 0;
            deilveredCount = 0;
        }

        foreach (var trigger in triggers)
        {
            if (trigger)
            {
                trigger.gameObject.SetActive(true);
                var minimapIcon = trigger.gameObject.GetComponent<MinimapIcon>();
                // The icon is added once and kept as a component, so later job starts reuse it
                // instead of adding another.
                if (!minimapIcon)
                {
                    minimapIcon = trigger.gameObject.AddComponent<MinimapIcon>();
                    minimapIcon.HideAll();
                    minimapIcon.SetIcon(triggerSprite, MinimapCategory.ActiveJob);
                }

                if (minimapIcon) minimapIcon.Show(controller);
            }
        }
        UpdateObjective(controller);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        foreach (var trigger in triggers)
        {
            if (trigger)
            {
                var minimapIcon = trigger.gameObject.GetComponent<MinimapIcon>();
                if (minimapIcon) minimapIcon.Hide(playerController);
            }
        }
        UpdateObjective(playerController);
        base.OnClientJobFinished(playerController);
    }

    protected override void ServerJobFinished(PlayerController playerController)
    {
        if (playerController) playerController.onServerPlayerDestroyed -= OnPlayerCharacterDestroyed;

        // The half-second delay runs the ejection, teleport and reward before
        // base.ServerJobFinished is called.
        StartCoroutine(NetworkCoroutine.Wait(0.5f, () =>
        {
            var interactor = playerController.GetPlayerControllerInteractor();
            if (interactor)
            {
                var enteredAction = interactor.GetEnteredAction() as ActionEnterExitInteract;
                if (enteredAction)
                {
                    // The seat is unlocked only for the moment of exit and then locked again, so
                    // it stays closed to other players.
                    enteredAction.SetLocked(false);
                    enteredAction.RequestExit(playerController);
                    enteredAction.SetLocked(true);
                }
            }

            // The seat index is the controller's position in controllersOnJob and selects the
            // matching exit spawn.
            int seatIndex = controllersOnJob.FindIndex(x => x == playerController);

            if (seatIndex >= 0 && seatIndex < playerExitSpawns.Length)
            {
                var playerExitPosition = playerExitSpawns[seatIndex];
                var playerCharacter = playerController.GetPlayerCharacter();

                if (playerCharacter && playerExitPosition)
                {
                    playerCharacter.SetPlayerPositionAndRotation(playerExitPosition.position, playerExitPosition.rotation);
                    // The reward is paid only when both the character and the exit spawn exist.
                    // The amount is the shared running total, not a count of this player's own
                    // hits.
                    UnitySingleton<RewardManager>.Instance?.ServerReward(playerController, RewardType.MoneyBag, currentMoneyPerPlayer);
                }
            }

            base.ServerJobFinished(playerController);
        }));
    }

    private void UpdateObjective(PlayerController playerController)
    {
        if (objective)
        {
            // The localized string receives money per player, deliveries so far and the total
            // trigger count as its format arguments.
            objective.SetJobObjective(objectiveString.GetLocalizedString(currentMoneyPerPlayer, deilveredCount, triggers.Count), playerController);
        }
    }

    public override void ServerJobFailed(PlayerController playerController, string failedMessage)
    {
        base.ServerJobFailed(playerController, failedMessage);
        playerController.onServerPlayerDestroyed -= OnPlayerCharacterDestroyed;
    }

    private void OnPlayerCharacterDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        ServerJobFailed(playerController, "No player character");
    }

    private void OnTrainFinishedTrack(PlayerTrain playerTrain, TrainPart trainPart)
    {
        // Completes only when every collected trigger was hit; for example, 5 of 6 fails the job.
        if (deilveredCount == triggers.Count) ServerJobCompleted();
        else ServerJobFailed("Failed");
    }

    private void OnServerPaperDelivered()
    {
        currentMoneyPerPlayer += MoneyPerDeliver;
        deilveredCount += 1;
        ServerUpdateObjective();

        IterateControllersOnJob(x =>
        {
            networkObject.SendRPC(RPC_CLIENT_PAPER_DELIVERED, x.networkObject.GetOwner());
        });
    }

    private void ServerUpdateObjective()
    {
        IterateControllersOnJob(x =>
        {
            // Sends the controller's network ID so the client can find it, with both counters
            // narrowed to short to match the ReadInt16 calls.
            networkObject.SendRPC(RPC_CLIENT_UPDATE_STATS, x.networkObject.GetOwner(), x.networkObject.GetNetworkID(), (short)currentMoneyPerPlayer, (short)deilveredCount);
        });
    }

    private void OnTriggerEvent(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
    {
        HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        // Counts only objects fired from these cannons. The activeInHierarchy check stops a
        // trigger that was already hit from counting twice.
        if (hawkNetworkBehaviour && firedObjects.Contains(hawkNetworkBehaviour) && colliderTriggerEvent.gameObject.activeInHierarchy)
        {
            int index = triggers.FindIndex(x => x == colliderTriggerEvent);
            if (index >= 0)
            {
                var trigger = triggers[index];
                if (trigger) trigger.gameObject.SetActive(false);

                if (hawkNetworkBehaviour.networkObject != null)
                {
                    // Only a networked DynamicObject is destroyed here; other fired objects stay
                    // in the world.
                    DynamicObject dynamicObject = hawkNetworkBehaviour as DynamicObject;
                    if (dynamicObject) dynamicObject.DestroyGameObject();
                }

                IterateControllersOnJob(x =>
                {
                    // The index is sent as a short so it matches ReadInt16 in ClientTriggerHit.
                    networkObject.SendRPC(RPC_CLIENT_TRIGGER_HIT, x.networkObject.GetOwner(), (short)index);
                });

                OnServerPaperDelivered();
            }
        }
    }

    private void OnCannonFired(HawkNetworkBehaviour networkBehaviour)
    {
        firedObjects.Add(networkBehaviour);

        // The destroy callback keeps firedObjects from holding on to objects that no longer exist.
        networkBehaviour.networkObject.onDestroy.AddCallback(OnFiredObjectDestroyed);
    }

    private void OnFiredObjectDestroyed(HawkNetworkObject networkObject)
    {
        var networkBehaviour = networkObject.GetNetworkBehaviour();

        firedObjects.Remove(networkBehaviour);
    }

    private void ClientTriggerHit(HawkNetReader reader, HawkRPCInfo info)
    {
        int index = reader.ReadInt16();
        if (index >= 0)
        {
            ColliderTriggerEvent triggerEvent = triggers[index];
            if(triggerEvent) triggerEvent.gameObject.SetActive(false); 
        }
    }

    private void ClientUpdateStats(HawkNetReader reader, HawkRPCInfo info)
    {
        var playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // On the server the two counters are not read, because its own values are the source. The
        // objective is still refreshed from them.
        if (!networkObject.IsServer()) 
        {
            currentMoneyPerPlayer = reader.ReadInt16();
            deilveredCount = reader.ReadInt16();
        }

        if (playerController) UpdateObjective(playerController);
    }

    private void ClientPaperDelivered(HawkNetReader reader, HawkRPCInfo info)
    {
        // Played as a one-shot at the world origin rather than at the trigger's position.
        RuntimeManager.PlayOneShot(paperDeliveredSound, Vector3.zero);
    }

    public override IHawkMessage GetJobInformationMessage() => jobInformation;

    protected override void OnDrawGizmos()
    {  
        base.OnDrawGizmos();

        Gizmos.color = Color.cyan;
        if(playerExitSpawns != null)
        {
            foreach (var spawn in playerExitSpawns)
            {
                // Raising the cube by 0.5 makes its base sit on the spawn point.
                if(spawn) Gizmos.DrawWireCube(spawn.position + Vector3.up * 0.5f, Vector3.one);
            }
        }
    }
}
