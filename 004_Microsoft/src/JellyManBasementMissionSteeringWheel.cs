/*
 * Links a trigger volume to the jelly-man basement mission so that dropping the steering wheel
 * into it places the wheel and finishes the mission. When an object with the wheel prefab's asset
 * id enters the trigger, a check RPC goes to the owner of each player controller in the cutscene
 * radius. The receiving client checks the mission state, plays the placement cutscene and then the
 * jelly car cutscene, camera, dialog and mission completion. It then sends a confirm RPC so the
 * server hides and destroys the dropped wheel. The mission reference comes from the mission
 * manager's start callback, and mission events toggle the wheel and deposit objects.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class JellyManBasementMissionSteeringWheel : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Both RPC ids come from RegisterRPC in RegisterRPCs and stay zero until it runs, so nothing
    /// may be sent before that.
    /// </summary>
    private byte RPC_CLIENT_CHECK_STEERING_WHEEL;
    private byte RPC_SERVER_CONFIRM_STEERING_WHEEL;

    [SerializeField]
    [WorldMission]
    private string jellyManBasementMissionGuidStr;
    [SerializeField]
    private ColliderTriggerEvent triggerEvent;
    [SerializeField]
    private PlayerControllersRadius cutsceneRadius;
    [SerializeField]
    private DynamicObject steeringWheelPrefab;
    [SerializeField]
    private CameraFocusTransition jellyManCamera;
    [SerializeField]
    private GameObject steerWheelGameObject;
    [SerializeField]
    private MissionDialogScriptableObject completedDialog;
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private GameObject depositRenderer;

    /// <summary>
    /// Non-null while either cutscene coroutine runs; both coroutines clear it when they finish,
    /// and both entry points check it, so only one cutscene runs at a time.
    /// </summary>
    private Coroutine cutsceneCoroutine;
    private System.Guid missionGUID;
    private WorldMissionWobblyIslandJellyManBasement mission;
    /// <summary>
    /// Remember the last wheel object sent and when it was sent, so repeated trigger enters from
    /// one body are debounced.
    /// </summary>
    private HawkNetworkBehaviour previousBehaviour;
    private float previousTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CHECK_STEERING_WHEEL = networkObject.RegisterRPC(ClientCheckSteeringWheel);
        RPC_SERVER_CONFIRM_STEERING_WHEEL = networkObject.RegisterRPC(ServerConfirmSteeringWheel);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEntered);
        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;

        // If the GUID string does not parse, no mission is linked and the wheel and deposit
        // objects are left untouched.
        if (System.Guid.TryParse(jellyManBasementMissionGuidStr, out missionGUID))
        {
            WorldMission activeMission = WorldMissionManager.Instance.GetActiveMission(missionGUID);
            // A mission already running when this object spawns is linked at once, as if its start
            // callback had fired.
            if (activeMission)
            {
                OnMissionStarted(activeMission);
            }
            else if (WorldMissionManager.Instance.IsMissionCompleted(missionGUID))
            {
                if (steerWheelGameObject)
                {
                    steerWheelGameObject.SetActive(true);
                }
            }
            // Registered in every branch so a mission that starts later still reaches
            // OnMissionStarted.
            WorldMissionManager.Instance.AddStartCallback(missionGUID, OnMissionStarted);
        }
    }

    private void OnDestroy()
    {
        // Skips the manager when it no longer exists, so teardown order does not matter.
        if (WorldMissionManager.InstanceExists)
        {
            WorldMissionManager.Instance.RemoveStartCallback(missionGUID, OnMissionStarted);
        }
        UnhookMissionCallbacks();
    }

    private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        // Re-entering after the wheel is placed but before the mission is completed replays only
        // the post-placement part of the cutscene.
        if (mission)
        {
            if (!mission.IsCompleted())
            {
                if (mission.HasPlacedSteeringWheel())
                {
                    if (cutsceneCoroutine == null)
                    {
                        List<PlayerController> playerList = cutsceneRadius.GetPlayerControllers(true);
                        cutsceneCoroutine = StartCoroutine(CutscenePlacedWheelPost(playerList));
                    }
                }
            }
        }
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        // The mission's current state is applied to the wheel and deposit objects before events
        // are hooked, so changes made earlier are not missed.
        mission = worldMission as WorldMissionWobblyIslandJellyManBasement;

        if (steerWheelGameObject)
        {
            steerWheelGameObject.SetActive(mission.HasPlacedSteeringWheel());
        }
        if (mission.IsJellyCarBuilt())
        {
            OnJellyCarBuilt();
        }
        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (mission)
        {
            mission.onJellyCarBuilt += OnJellyCarBuilt;
            mission.onSteeringWheelPlaced += OnSteeringWheelPlaced;
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onJellyCarBuilt -= OnJellyCarBuilt;
            mission.onSteeringWheelPlaced -= OnSteeringWheelPlaced;
        }
    }

    private void OnSteeringWheelPlaced()
    {
        if (depositRenderer)
        {
            depositRenderer.SetActive(false);
        }
    }

    private void OnJellyCarBuilt()
    {
        if (depositRenderer)
        {
            if (mission)
            {
                // The deposit object shows only in the window where the car is built and no wheel
                // is placed yet.
                depositRenderer.SetActive(!mission.HasPlacedSteeringWheel() && mission.IsJellyCarBuilt());
            }
        }
    }

    private void OnTriggerEventEntered(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // The collider may sit on a child, so the network behaviour is also looked up on its
        // parents.
        HawkNetworkBehaviour hawkNetworkBehaviour = collider.GetComponentElseParent<HawkNetworkBehaviour>();
        if (hawkNetworkBehaviour)
        {
            if (steeringWheelPrefab.GetAssetId() == hawkNetworkBehaviour.GetAssetId())
            {
                // Example: the same wheel entering again 0.1 s later is ignored, 0.35 s later is
                // sent again; a different object is always sent.
                if (previousBehaviour != hawkNetworkBehaviour || Time.time - previousTime >= 0.3f)
                {
                    previousBehaviour = hawkNetworkBehaviour;
                    previousTime = Time.time;
                    List<PlayerController> playerList = cutsceneRadius.GetPlayerControllers(false);
                    for (int i = 0; i < playerList.Count; i++)
                    {
                        // The network id of the dropped object goes to each owner, and that client
                        // decides whether the placement is valid.
                        networkObject.SendRPC(RPC_CLIENT_CHECK_STEERING_WHEEL, playerList[i].networkObject.GetOwner(), hawkNetworkBehaviour.networkObject.GetNetworkID());
                    }
                }
            }
        }
    }

    private IEnumerator CutscenePlacedWheel(List<PlayerController> localPlayers)
    {
        // The first cutscene block only records placement and shows the wheel, then ends before
        // the post cutscene starts its own.
        WorldMissionManager.Instance.StartCutscene(this, localPlayers, false, false);

        if (mission)
        {
            mission.PlacedSteeringWheel();
            if (steerWheelGameObject)
            {
                steerWheelGameObject.SetActive(true);
            }
        }

        WorldMissionManager.Instance.EndCutscene(this, localPlayers);

        yield return CutscenePlacedWheelPost(localPlayers);
        // CutscenePlacedWheelPost has already cleared this field; it is cleared again here after
        // the nested coroutine returns.
        cutsceneCoroutine = null;
    }

    private IEnumerator CutscenePlacedWheelPost(List<PlayerController> localPlayers)
    {
        WorldMissionManager.Instance.StartCutscene(this, localPlayers, false, false);

        if (mission)
        {
            mission.PlayJellyCarCutscene();
        }

        if (jellyManCamera)
        {
            // The camera transition is awaited before the wait on the car cutscene below.
            yield return jellyManCamera.SetToCamera(localPlayers, true);
        }

        // Dialog and completion wait until the mission reports that the jelly car cutscene has
        // stopped.
        yield return new WaitUntil(() =>
        {
            return mission && !mission.IsPlayingJellyCarCutscene();
        });

        if (completedDialog)
        {
            yield return completedDialog.PlayDialogLocally(localPlayers, null);
        }

        if (mission)
        {
            mission.CompleteMission(false);
        }

        WorldMissionManager.Instance.EndCutscene(this, localPlayers);
        cutsceneCoroutine = null;
    }

    private void ClientCheckSteeringWheel(HawkNetReader reader, HawkRPCInfo info)
    {
        // A cutscene already running on this client ignores further check requests.
        if (cutsceneCoroutine != null)
        {
            return;
        }

        List<PlayerController> playerList = cutsceneRadius.GetPlayerControllers(true);
        if (playerList.Count > 0)
        {
            if (mission)
            {
                if (mission.IsJellyCarBuilt())
                {
                    if (!mission.HasPlacedSteeringWheel())
                    {
                        // The object id is read only after all checks pass; rejected requests
                        // never read the payload.
                        uint networkId = reader.ReadUInt32();

                        // The cutscene starts before the wheel is hidden and the server told, so
                        // the mission state changes on this client first.
                        cutsceneCoroutine = StartCoroutine(CutscenePlacedWheel(playerList));

                        HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkId);
                        if (hawkNetworkBehaviour)
                        {
                            // Hides the local copy at once so the wheel disappears before the
                            // server's destroy arrives.
                            hawkNetworkBehaviour.gameObject.SetActive(false);
                        }
                        networkObject.SendRPC(RPC_SERVER_CONFIRM_STEERING_WHEEL, RPCRecievers.Server, networkId);
                    }
                }
            }
        }
    }

    private void ServerConfirmSteeringWheel(HawkNetReader reader, HawkRPCInfo info)
    {
        HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
        // The asset id is checked again here, so only steering wheel objects can be destroyed by
        // this RPC.
        if (hawkNetworkBehaviour && steeringWheelPrefab && steeringWheelPrefab.GetAssetId() == hawkNetworkBehaviour.GetAssetId())
        {
            hawkNetworkBehaviour.gameObject.SetActive(false);
            // The object is already hidden; the network destroy follows after a one-second delay.
            hawkNetworkBehaviour.networkObject.Destroy(1f);
        }
    }
}
