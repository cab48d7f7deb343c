/*
 * Runs the end-of-race podium. On the server, ServerShowWinners sorts the finish times fastest
 * first and starts a coroutine. The coroutine despawns every character and fixes every player on a
 * shared camera focus with respawning, spectating and movement input off. Every two seconds it
 * then reveals the next time and respawns that player on the matching podium spawn point, or on
 * the stairs once the spawn points run out, and players with no time follow onto the stairs.
 * Clients receive the times as a growing list through an unreliable RPC checked by timestep, and
 * IsWinningStageDone reports when the sequence has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using ModWobblyLife;
using ModWobblyLife.Network;
using TMPro;
using UnityEngine;

public class WobbleRunWinningStage : ModNetworkBehaviour
{
    [SerializeField]
    [FMODUnity.EventRef]
    private string playerFailSound = "event:/UI/UI_Arcade_WobbleRun_PodiumFail";

    [SerializeField]
    [FMODUnity.EventRef]
    private string timerShownSound = "event:/UI/UI_Arcade_WobbleRun_PodiumTiming";

    [SerializeField]
    [FMODUnity.EventRef]
    private string completeSound = "event:/UI/UI_Arcade_GameMode_Complete";

    /// <summary>
    /// RPC identifiers are assigned in ModRegisterRPCs and hold no useful value before it has run.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_STAGE_DATA;

    private byte RPC_CLIENT_PLAY_PLAYER_FAIL_SOUND;

    private byte RPC_CLIENT_PLAY_SHOW_TIME_SOUND;

    private byte RPC_CLIENT_PLAY_COMPLETE_SOUND;

    [SerializeField]
    private ModPlayerCharacterSpawnPoint[] spawnPoints;
    [SerializeField]
    private TextMeshPro[] timersText;

    [SerializeField]
    private ModPlayerCharacterSpawnPoint stairsSpawnPoint;

    [SerializeField]
    private ModCameraFocus cameraFocus;

    private WobbleRunWinnerStageData stageData = new WobbleRunWinnerStageData();

    private Coroutine showWinnersCoroutine;

    private ulong previousStageDataTimestep;

    protected override void ModAwake()
    {
        base.ModAwake();

        // Every podium timer text starts hidden; ClientUpdateStageData shows them as times arrive.
        if (timersText != null)
        {
            for (int i = 0; i < timersText.Length; i++)
            {
                if (timersText[i])
                {
                    timersText[i].gameObject.SetActive(false);
                }
            }
        }
    }

    protected override void ModRegisterRPCs(ModNetworkObject modNetworkObject)
    {
        base.ModRegisterRPCs(modNetworkObject);

        // Each RPC is registered with ValidateOwner, and the returned byte is what the send calls
        // use.
        RPC_CLIENT_UPDATE_STAGE_DATA = modNetworkObject.RegisterRPC(ClientUpdateStageData, ModRPCValidateMask.ValidateOwner);
        RPC_CLIENT_PLAY_PLAYER_FAIL_SOUND = modNetworkObject.RegisterRPC(ClientPlayPlayerFailSound, ModRPCValidateMask.ValidateOwner);
        RPC_CLIENT_PLAY_SHOW_TIME_SOUND = modNetworkObject.RegisterRPC(ClientPlayShowTimeSound, ModRPCValidateMask.ValidateOwner);
        RPC_CLIENT_PLAY_COMPLETE_SOUND = modNetworkObject.RegisterRPC(ClientPlayCompleteSound, ModRPCValidateMask.ValidateOwner);
    }

    protected override void ModNetworkStart(ModNetworkObject modNetworkObject)
    {
        base.ModNetworkStart(modNetworkObject);

        ModGameplayCamera[] array = FindObjectsOfType<ModGameplayCamera>();

        // Disable other cameras
        for (int i = 1; i < array.Length; i++)
        {
            // The loop starts at index 1, so only the first camera found stays active.
            array[i].gameObject.SetActive(false);
        }
    }

    public void ServerShowWinners(ModBaseGamemode gamemode, string bannerText, Dictionary<WobbleRunPlayerController, ulong> winningTimersDic)
    {
        // Only the server drives the sequence; clients get its results through the RPCs.
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        modNetworkObject.SendRPC(RPC_CLIENT_PLAY_COMPLETE_SOUND, ModRPCRecievers.Everyone);

        // Sorted ascending by time, so index 0 is the fastest: times of 65000 and 59000 put the
        // 59000 player first, on spawnPoints[0].
        KeyValuePair<WobbleRunPlayerController, ulong>[] winningTimers = winningTimersDic.ToArray();
        Array.Sort(winningTimers, delegate (KeyValuePair<WobbleRunPlayerController, ulong> lhs, KeyValuePair<WobbleRunPlayerController, ulong> rhs)
        {
            return lhs.Value.CompareTo(rhs.Value);
        });

        stageData.bannerText = bannerText;
        // The list starts empty here, so each reveal appends one time and clients see the list
        // grow.
        stageData.timers.Clear();

        // Kept so IsWinningStageDone can report completion; the coroutine sets it back to null
        // when it ends.
        showWinnersCoroutine = StartCoroutine(ShowWinnersCoroutine(gamemode, winningTimers));
    }

    private IEnumerator ShowWinnersCoroutine(ModBaseGamemode gamemode, KeyValuePair<WobbleRunPlayerController, ulong>[] timers)
    {
        // Working list of all controllers; podium players are removed as they are placed, so the
        // ones left over go to the stairs.
        List<ModPlayerController> controllers = new List<ModPlayerController>();
        ModInstance.Instance.GetModPlayerControllers(controllers);

        foreach (ModPlayerController controller in controllers)
        {
            // Each current character is removed first, so the podium starts empty and each player
            // reappears only on their turn.
            gamemode.DestroyPlayerCharacter(controller, false);
            if (cameraFocus)
            {
                controller.SetOwnerCameraFocus(cameraFocus);
            }

            controller.SetAllowedToRespawn(value: false);

            ModPlayerControllerSpectate controllerSpectate = controller.GetModPlayerControllerSpectate();
            if (controllerSpectate)
            {
                controllerSpectate.ServerSetSpectating(spectate: false);
            }

            ModPlayerControllerInputManager playerControllerModInput = controller.GetModPlayerControllerInputManager();
            if (playerControllerModInput)
            {
                playerControllerModInput.DisablePlayerTransformInput(this);
            }
        }

        // One wait object is reused for every two-second step.
        WaitForSeconds nextPlayerSeconds = new WaitForSeconds(2);

        for (int i = 0; i < timers.Length; i++)
        {
            // The wait comes before each reveal, so the first time appears two seconds after the
            // sequence starts.
            yield return nextPlayerSeconds;

            // The list sent is cumulative: after the third reveal it holds the three fastest
            // times.
            stageData.timers.Add(timers[i].Value);
            modNetworkObject.SendRPC(RPC_CLIENT_PLAY_SHOW_TIME_SOUND, ModRPCRecievers.Everyone);

            ServerSendStageData();

            WobbleRunPlayerController playerController = timers[i].Key;
            if (playerController)
            {
                // Removing the placed player keeps them out of the stairs loop that follows.
                controllers.Remove(playerController);
                // Finishers beyond the podium spots go to the stairs: with three spawn points, the
                // times at indices 3 and 4 end up there.
                if (spawnPoints.Length <= i)
                {
                    // Put on the end stairs
                    SpawnCharacterOnStairs(gamemode, playerController);
                }
                else
                {
                    // A copy for the spawn callback, which may run after the loop has moved on.
                    ModPlayerCharacterSpawnPoint spawnPoint = spawnPoints[i];
                    gamemode.SpawnPlayerCharacter(playerController, delegate (ModPlayerCharacter x)
                    {
                        // Podium characters are woken two seconds after they spawn.
                        StartCoroutine(WakeupPlayerAfterTime(x, spawnPoint));
                    },
                    spawnPoint);
                }
            }
        }

        // Position any players in the stairs
        foreach (ModPlayerController controller in controllers)
        {
            // Each leftover player also waits two seconds, so two players without a time add four
            // seconds before completion.
            yield return nextPlayerSeconds;
            SpawnCharacterOnStairs(gamemode, controller);
        }

        controllers.Clear();

        // Null tells IsWinningStageDone that the sequence is over.
        showWinnersCoroutine = null;
    }

    private IEnumerator WakeupPlayerAfterTime(ModPlayerCharacter playerCharacter, ModPlayerCharacterSpawnPoint spawnPoint)
    {
        yield return new WaitForSeconds(2);

        if (playerCharacter)
        {
            ModRagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Wakeup(true);
            }
        }
    }

    private void SpawnCharacterOnStairs(ModBaseGamemode gamemode, ModPlayerController playerController)
    {
        // Stairs players are put into ragdoll and pushed with an impulse of 100 along the stairs
        // spawn point's forward direction, and the fail sound plays for everyone.
        gamemode.SpawnPlayerCharacter(playerController, delegate (ModPlayerCharacter x)
        {
            if (x)
            {
                modNetworkObject.SendRPC(RPC_CLIENT_PLAY_PLAYER_FAIL_SOUND, ModRPCRecievers.Everyone);

                ModRagdollController ragdollController = x.GetRagdollController();
                if (ragdollController)
                {
                    ragdollController.Ragdoll();
                }

                ModPlayerCharacterMovement playerCharacterMovement = x.GetCharacterMovement();
                if (playerCharacterMovement)
                {
                    playerCharacterMovement.AddForceToBody(stairsSpawnPoint.transform.forward * 100f, ForceMode.Impulse);
                }
            }
        },
        stairsSpawnPoint);
    }

    private void ServerSendStageData()
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        // The server timestep is sent ahead of the serialized data, so receivers can discard older
        // copies that arrive out of order on the unreliable channel.
        modNetworkObject.SendRPC(RPC_CLIENT_UPDATE_STAGE_DATA,
            true,
            ModRPCRecievers.AllUnreliable,
            HawkNetworkManager.DefaultInstance.GetTimestep(),
            stageData.Serialize());
    }

    private void ClientPlayCompleteSound(ModNetworkReader reader, ModRPCInfo info)
    {
        if (!string.IsNullOrEmpty(completeSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(completeSound);
        }
    }

    private void ClientPlayShowTimeSound(ModNetworkReader reader, ModRPCInfo info)
    {
        if (!string.IsNullOrEmpty(timerShownSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(timerShownSound);
        }
    }

    private void ClientPlayPlayerFailSound(ModNetworkReader reader, ModRPCInfo info)
    {
        if (!string.IsNullOrEmpty(playerFailSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(playerFailSound);
        }
    }

    private void ClientUpdateStageData(ModNetworkReader reader, ModRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();
        // Equal timesteps are still accepted; only strictly older ones are dropped.
        if (timestep < previousStageDataTimestep)
        {
            // Drop this message, there is a newer one we've already read.
            return;
        }

        previousStageDataTimestep = timestep;

        // Reads into the existing stageData, replacing the client's copy.
        reader.ReadNetworkMessage(stageData);

        // Display the timers 
        int stageDataTimerCount = Mathf.Min(stageData.timers.Count, timersText.Length);

        int i = 0;
        for (; i < stageDataTimerCount; ++i)
        {
            if (timersText[i])
            {
                TimeSpan ts = TimeSpan.FromMilliseconds(stageData.timers[i]);
                // Same minutes:seconds.milliseconds layout as the in-race stopwatch, with the
                // milliseconds at 60% size.
                string timerString = string.Format("{0}:{1:D2}.", ts.Minutes, ts.Seconds, ts.Milliseconds) + "<size=60%>" + string.Format("{0:D3}", ts.Milliseconds) + "</size>";
                timersText[i].text = timerString;
                timersText[i].gameObject.SetActive(true);
            }
        }

        // Hide extra
        for (; i < timersText.Length; ++i)
        {
            // This loop continues from where the display loop stopped, so every slot without a
            // received time is hidden.
            if (timersText[i])
            {
                timersText[i].gameObject.SetActive(false);
            }
        }
    }

    public bool IsWinningStageDone()
    {
        // True both before any sequence has started and after one ends.
        return showWinnersCoroutine == null;
    }
}
