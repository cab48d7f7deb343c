/*
 * Turns a jelly dropped into the deposit trigger into one delivery for the basement mission. The
 * trigger handler runs wherever the trigger fires. It keeps only objects made from the jelly
 * prefab and asks the owner of each nearby player controller to check the jelly. That client
 * checks the mission state, raises the delivered count, plays feedback, hides the jelly and asks
 * the server to confirm. The server then hides and destroys the networked jelly. Apart from this,
 * mission events show the deposit renderer once the engine is placed and hide it when all jellies
 * are delivered.
 */
using HawkNetworking;
using FMODUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionJellyDeposit : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Filled by RegisterRPCs, which has to run before any SendRPC in this class uses these ids.
    /// </summary>
    byte RPC_CLIENT_CHECK_JELLY;
    byte RPC_SERVER_CONFIRM_JELLY;
    [SerializeField] ColliderTriggerEvent triggerEvent;
    [SerializeField] HawkNetworkBehaviour jellyPrefab;
    [SerializeField] PlayerControllersRadius controllersRadius;
    [SerializeField][WorldMission] string jellyBasementGUIDStr;
    [SerializeField][EventRef] string deliveredSound = "event:/UI/UI_DeliverItem_JellyMission";
    [SerializeField] MissionDialogScriptableObject lastJellyDialog;
    [SerializeField] GameObject depositRendererGameObject;
    [SerializeField] BaseParticle deliveredParticlePrefab;

    /// <summary>
    /// Cached only for subscribing to and unsubscribing from mission events; ClientCheckJelly looks
    /// the mission up again each time.
    /// </summary>
    WorldMissionWobblyIslandJellyManBasement mission;
    Guid jellyBasementGUID;
    /// <summary>
    /// Non-null while the last-jelly cutscene runs, so a further delivery during it cannot start a
    /// second one; LastJellyCutscene clears it at the end.
    /// </summary>
    Coroutine lastJellyCutsceneCoroutine;
    /// <summary>
    /// Together with timeChecked this throttles trigger entries: the same object is checked again
    /// only after 0.5 seconds, while a different object is checked at once.
    /// </summary>
    HawkNetworkBehaviour previousCheck;
    float timeChecked;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_CHECK_JELLY = networkObject.RegisterRPC(ClientCheckJelly);
        RPC_SERVER_CONFIRM_JELLY = networkObject.RegisterRPC(ServerConfirmJelly);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEnter);
        
        // Covers both orders: a mission that is already active is wired up now, and the start
        // callback covers a later start. If the string does not parse, no mission wiring happens.
        if (Guid.TryParse(jellyBasementGUIDStr, out jellyBasementGUID))
        {
            WorldMission worldMission = WorldMissionManager.Instance.GetActiveMission(jellyBasementGUID);
            if (worldMission)
            {
                OnMissionStarted(worldMission);
            }
            
            WorldMissionManager.Instance.AddStartCallback(jellyBasementGUID, OnMissionStarted);
        }
    }
    /// <summary>
    /// Removes the start callback and the event subscriptions so the mission stops calling into
    /// this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (WorldMissionManager.InstanceExists)
        {
            WorldMissionManager.Instance.RemoveStartCallback(jellyBasementGUID, OnMissionStarted);
        }

        UnhookMissionCallbacks();
    }
    /// <summary>
    /// Restores the renderer for a mission already under way: if the engine was placed and jellies
    /// are still outstanding, the deposit is shown now instead of waiting for an event that has
    /// already fired.
    /// </summary>
    void OnMissionStarted(WorldMission worldMission)
    {
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
        if (mission.HasPlacedEngine() && !mission.HasDeliveredJellys())
        {
            OnEnginePlaced();
        }

        HookMissionCallbacks();
    }
    void HookMissionCallbacks()
    {
        if (mission)
        {
            mission.onEnginePlaced += OnEnginePlaced;
            mission.onJelliesDelivered += OnJelliesDelivered;
        }
    }
    void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onEnginePlaced -= OnEnginePlaced;
            mission.onJelliesDelivered -= OnJelliesDelivered;
        }
    }
    void OnJelliesDelivered()
    {
        if (depositRendererGameObject)
        {
            depositRendererGameObject.SetActive(false);
        }
    }
    void OnEnginePlaced()
    {
        if (depositRendererGameObject)
        {
            depositRendererGameObject.SetActive(true);
        }
    }
    void OnTriggerEventEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (hawkNetworkBehaviour)
        {
            // Example: the same jelly enters at Time.time 10.0 and again at 10.3. The second entry
            // is skipped because 0.3 is below 0.5, while an entry at 10.6 would be checked.
            if (previousCheck != hawkNetworkBehaviour || Time.time - timeChecked >= 0.5f)
            {
                previousCheck = hawkNetworkBehaviour;
                timeChecked = Time.time;

                if (hawkNetworkBehaviour.GetAssetId() == jellyPrefab.GetAssetId())
                {
                    if (controllersRadius)
                    {
                        // Takes every player in the radius, not only local ones, and sends the
                        // check to each one's owner, so a client with two nearby players gets the
                        // RPC twice.
                        List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(false);
                        for (int i = 0; i < playerControllers.Count; ++i)
                        {
                            PlayerController playerController = playerControllers[i];
                            if (playerController)
                            {
                                networkObject.SendRPC(RPC_CLIENT_CHECK_JELLY, playerController.networkObject.GetOwner(), hawkNetworkBehaviour.networkObject.GetNetworkID());
                            }
                        }
                    }
                }
            }
        }
    }
    IEnumerator LastJellyCutscene(List<PlayerController> controllers)
    {
        yield return WorldMissionManager.Instance.PlaySimpleCutscene(this, controllers,
                                                                     cameraFocus: null,
                                                                     lastJellyDialog,
                                                                     playedDialogIndex: null);

        lastJellyCutsceneCoroutine = null;
    }
    /// <summary>
    /// Runs on a player's owning client. Every nested check must pass: the jelly resolves, the
    /// intro is done, the engine is placed, the jellies are not all delivered and the jelly is
    /// still active. The jelly is deactivated at the end, so a repeated RPC for it on this client
    /// fails the active check and does not count twice.
    /// </summary>
    void ClientCheckJelly(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID);
        if (hawkNetworkBehaviour)
        {
            if (Guid.TryParse(jellyBasementGUIDStr, out Guid missionGuid))
            {
                WorldMission worldMission = WorldMissionManager.Instance.GetActiveMission(missionGuid);
                if (worldMission)
                {
                    WorldMissionWobblyIslandJellyManBasement mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
                    if (mission)
                    {
                        if (mission.HasCompletedBasementIntro())
                        {
                            if (!mission.HasDeliveredJellys() && mission.HasPlacedEngine() && hawkNetworkBehaviour.gameObject.activeInHierarchy)
                            {
                                // At least one local player must be near the deposit; the same
                                // list goes to the cutscene if this delivery is the last.
                                List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(bLocalOnly: true);

                                if (playerControllers.Count > 0)
                                {
                                    mission.IncrementJellyDeliveredCount();

                                    // Last
                                    if (mission.HasDeliveredJellys() && lastJellyCutsceneCoroutine == null)
                                    {
                                        lastJellyCutsceneCoroutine = StartCoroutine(LastJellyCutscene(playerControllers));
                                        if (depositRendererGameObject)
                                        {
                                            depositRendererGameObject.SetActive(false);
                                        }
                                    }

                                    // Sound
                                    if (!string.IsNullOrEmpty(deliveredSound))
                                    {
                                        FMODUnity.RuntimeManager.PlayOneShot(deliveredSound);
                                    }

                                    networkObject.SendRPC(RPC_SERVER_CONFIRM_JELLY, RPCRecievers.Server, hawkNetworkBehaviour.networkObject.GetNetworkID());

                                    // Particle
                                    if (deliveredParticlePrefab && triggerEvent)
                                    {
                                        UnitySingleton<ParticleManager>.Instance.PopPlayPush(deliveredParticlePrefab, triggerEvent.transform.position, triggerEvent.transform.rotation, 1f, SoundRoom.None);
                                    }

                                    hawkNetworkBehaviour.gameObject.SetActive(false);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Runs on the server. The asset id is checked against the jelly prefab again, so an ID that
    /// resolves to another object is ignored. A match is hidden at once and destroyed after 0.2
    /// seconds.
    /// </summary>
    void ServerConfirmJelly(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        HawkNetworkBehaviour netBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID);
        if (netBehaviour && jellyPrefab && netBehaviour.GetAssetId() == jellyPrefab.GetAssetId())
        {
            netBehaviour.gameObject.SetActive(false);
            netBehaviour.networkObject.Destroy(0.2f);
        }
    }
}
