/*
 * Drives the end of a dream mission once an alarm clock is delivered. The server watches a trigger
 * collider for an active clock with time left, destroys it, and broadcasts a delivered RPC. Each
 * client then plays a chain of cutscenes for the players in a radius, completes the mission if it
 * is not already completed, and asks the server to return its players to the normal world. The
 * server returns only sender-owned players inside the dream-world trigger: it puts them to sleep,
 * waits, then respawns them at spawn points taken in turn. completeCoroutine allows one completion
 * sequence per client at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class DreamMissionCastleComplete : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids assigned in RegisterRPCs and passed to SendRPC below, so RegisterRPCs must run
    /// before any send.
    /// </summary>
    private byte RPC_CLIENT_CLOCK_DELIVERED;//CLIENT
    private byte RPC_SERVER_GO_BACK_TO_NORMAL_WORLD;//SERVER

    [SerializeField] private ColliderTriggerEvent alarmTriggerCollider;
    /// <summary>
    /// GUID of the dream-world player trigger. ServerGoBackToNormalWorld returns only players that
    /// this trigger contains.
    /// </summary>
    [SerializeField] private string dreamWorldPlayerTriggerGUIDStr = "d04c2d99-f8d5-46cd-9e0b-b5e82687af24";//Dream world trigger enter/exit

    [SerializeField, WorldMission] private string dreamMissionGUIDStr;
    [SerializeField] private string uiCutsceneKey = "Dream";
    [SerializeField] private PlayerControllersRadius cutsceneRadius;
    [SerializeField] private MissionCommonComponentCutscene firstCutscene;
    [SerializeField] private MissionCommonComponentCutscene lastCutscene;
    [SerializeField] private MissionCommonVarSetter completedVarSetter;//Set completed var after cutscene

    [SerializeField] private PlayerCharacterSpawnPoint[] worldSpawnPoints;
    [SerializeField] private GameObject[] showWhenDay;
    [SerializeField] private GameObject[] showWhenNight;

    [SerializeField] [EventRef] private string deliveredSound2D;

    [SerializeField] private DreamPuzzleSystem puzzleSystem;

    private Coroutine completeCoroutine;
    /// <summary>
    /// Next index into worldSpawnPoints. It is shared by every player the server returns, so
    /// successive players get successive points.
    /// </summary>
    private int lastSpawnPointIndex = 0;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // The delivered RPC is registered with the Server validate mask. The go-back RPC has no
        // mask because clients send it, and its handler checks for the server itself.
        RPC_CLIENT_CLOCK_DELIVERED = networkObject.RegisterRPC(ClientClockDelivered, RPCValidateMask.Server);
        RPC_SERVER_GO_BACK_TO_NORMAL_WORLD = networkObject.RegisterRPC(ServerGoBackToNormalWorld);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server listens to the trigger, so only the server destroys clocks and
        // broadcasts the delivered RPC.
        if (networkObject.IsServer())
        {
            //Listen for alarm trigger now
            alarmTriggerCollider.onTriggerEnter.AddListener(OnAlarmTriggerEnter);
        }
    }

    private void OnAlarmTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DreamAlarmClock alarmClock = collider.GetComponentInParent<DreamAlarmClock>();
        // Only a clock with time remaining that is active in the hierarchy counts. A collider with
        // no DreamAlarmClock parent does nothing.
        if (alarmClock && alarmClock.GetSecondsLeft() > 0 && alarmClock.gameObject.activeInHierarchy)
        {
            if (networkObject != null && networkObject.IsServer())
            {
                VanishComponent.VanishAndDestroy(alarmClock.gameObject);
                // Broadcast so every machine runs ClientClockDelivered and plays its own sequence.
                networkObject.SendRPC(RPC_CLIENT_CLOCK_DELIVERED, RPCRecievers.All);

                if (puzzleSystem)
                {
                    // The puzzle is refreshed on the server right after the clock is removed.
                    puzzleSystem.ServerRefreshPuzzle();
                }
            }
        }
    }

    private IEnumerator Complete(List<PlayerController> localControllers)
    {
        // With an empty list the sequence is skipped and only completeCoroutine is cleared.
        if (localControllers.Count > 0)
        {
            if (firstCutscene)
            {
                yield return firstCutscene.Cutscene(localControllers);
            }

            Guid guid;
            // The mission steps run only when the GUID parses and the mission is not yet
            // completed: the UI cutscene, the day objects, the last cutscene and the completed
            // variable. The go-back request and the return wait below happen either way.
            if (Guid.TryParse(dreamMissionGUIDStr, out guid) && !UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guid))
            {
                WorldMission mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(guid);
                if (mission)
                {
                    WorldMissionUICutscene uiCutscene = mission.GetComponent<WorldMissionUICutscene>();
                    if (uiCutscene)
                    {
                        // StartCutscene and EndCutscene bracket the UI cutscene with the same
                        // controller list.
                        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers, false, false);
                        yield return uiCutscene.PlayCutscene(uiCutsceneKey);
                        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, localControllers);
                    }
                }

                // Day objects are shown and night objects hidden for the rest of a first-time
                // completion. They are reversed after the return wait below.
                if (showWhenDay != null)
                {
                    foreach (GameObject go in showWhenDay)
                    {
                        if (go)
                        {
                            go.SetActive(true);
                        }
                    }
                }
                if (showWhenNight != null)
                {
                    foreach (GameObject go in showWhenNight)
                    {
                        if (go)
                        {
                            go.SetActive(false);
                        }
                    }
                }

                if(lastCutscene)
                {
                    yield return lastCutscene.Cutscene(localControllers);
                }

                // Applied after lastCutscene, so the completed variable is set only once the final
                // cutscene has been awaited.
                completedVarSetter.Apply();
            }

            // Sent after the cutscenes finish. The server decides whether the sender is actually
            // in the dream world.
            networkObject.SendRPC(RPC_SERVER_GO_BACK_TO_NORMAL_WORLD, RPCRecievers.Server);

            //Wait until back in normal world
            yield return new WaitForSeconds(UIPlayerBasedEffectsSleep.WaitTime + 0.3f);

            // The wait before this uses the same delay as ServerBackToNormalWorld, so night
            // objects return around the time the server respawns the players.
            if (showWhenDay != null)
            {
                foreach (GameObject go in showWhenDay)
                {
                    if (go)
                    {
                        go.SetActive(false);
                    }
                }
            }
            if (showWhenNight != null)
            {
                foreach (GameObject go in showWhenNight)
                {
                    if (go)
                    {
                        go.SetActive(true);
                    }
                }
            }
        }

        // Cleared at the end so a later delivered RPC can start a new sequence on this client.
        completeCoroutine = null;
    }

    //SERVER: Go back to normal world, SERVER Only. Move PlayerController to world
    private IEnumerator ServerBackToNormalWorld(PlayerController playerController)
    {
        // Respawn is blocked and the character is put in bed, asleep, without controls and
        // ragdolled for the sleep transition. Respawning is allowed again after the wait.
        if (playerController)
        {
            playerController.SetAllowedToRespawn(this, false);

            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                playerCharacter.SetIsInBed(true, CharacterBedMode.None);
                playerCharacter.SetIsSleeping(true);
                PlayerCharacterInput input = playerCharacter.GetPlayerCharacterInput();
                if(input)
                {
                    input.DisableControls(playerController);
                }

                RagdollController ragdoll = playerCharacter.GetRagdollController();
                if(ragdoll)
                {
                    ragdoll.Ragdoll();
                }
            }
        }

        //Wait until back in normal world
        yield return new WaitForSeconds(UIPlayerBasedEffectsSleep.WaitTime + 0.3f);

        if (playerController)
        {
            playerController.SetAllowedToRespawn(this, true);
        }

        BaseGamemode gameMode = UnitySingleton<GameInstance>.Instance.GetGamemode();
        // A controller destroyed during the wait, a missing gamemode, or an empty spawn array all
        // skip the respawn.
        if (gameMode && worldSpawnPoints != null && worldSpawnPoints.Length > 0 && playerController)
        {
            // Round-robin example: with three spawn points the index goes 0, 1, 2, then the modulo
            // wraps it to 0, so the fourth returned player reuses the first point.
            PlayerCharacterSpawnPoint spawnPoint = worldSpawnPoints[lastSpawnPointIndex];
            ++lastSpawnPointIndex;
            lastSpawnPointIndex %= worldSpawnPoints.Length;

            gameMode.RespawnPlayerCharacter(playerController, spawnPoint, true);
        }
    }

    private void ServerGoBackToNormalWorld(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the server moves players, so the call is ignored elsewhere.
        if (!networkObject.IsServer())
        {
            return;
        }

        Guid guid;
        if (Guid.TryParse(dreamWorldPlayerTriggerGUIDStr, out guid))
        {
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if (component)
            {
                WobblyPlayerCharacterTrigger characterTrigger = component.GetComponent<WobblyPlayerCharacterTrigger>();
                if (characterTrigger)
                {
                    UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(
                        delegate (PlayerController playerController)
                        {
                            // Only controllers owned by the RPC sender are considered, and only if
                            // their character is inside the dream-world trigger. A request
                            // therefore moves only the sender's own players who are in the dream.
                            if (playerController.networkObject.GetOwner() == info.sender)
                            {
                                //This is the player sending the RPC, check overlap for this player
                                if (characterTrigger.ContainsPlayer(playerController.GetPlayerCharacter()))
                                {
                                    StartCoroutine(ServerBackToNormalWorld(playerController));
                                }
                            }
                        }
                    );
                }
            }
        }
    }

    //CLIENT: Do a cutscene, then once cutscene is complete, SERVERONLY: go back to world
    private void ClientClockDelivered(HawkNetReader reader, HawkRPCInfo info)
    {
        // Players within cutsceneRadius become the list given to Complete. A client with none in
        // range plays no sound, runs no sequence, and never sends the go-back request.
        List<PlayerController> playerControllers = cutsceneRadius.GetPlayerControllers(true);
        // A non-null completeCoroutine means a sequence is running, so a second delivery during it
        // is ignored.
        if (playerControllers.Count > 0 && completeCoroutine == null)
        {
            if(!string.IsNullOrEmpty(deliveredSound2D))
            {
                RuntimeManager.PlayOneShot(deliveredSound2D);
            }

            completeCoroutine = StartCoroutine(Complete(playerControllers));
        }
    }
}
