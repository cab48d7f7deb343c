/*
 * Runs each player's race state and client feedback over the network. Server methods check that
 * they run on the server, then send an RPC to observers. The matching client handlers registered
 * in ModRegisterRPCs apply it locally: they play FMOD sounds, show the countdown or change the
 * gameplay UI. Visibility and mode are kept in fields, so a UI built later in
 * OnPlayerBasedUIAssigned starts in the latest state. The stopwatch and countdown are required
 * sibling components fetched at network start, and the completion flag is set only through its
 * RPC.
 */
using FMODUnity;
using HawkNetworking;
using ModWobblyLife;
using ModWobblyLife.Network;
using ModWobblyLife.UI;
using UnityEngine;

[RequireComponent(typeof(WobbleRunPlayerControllerStopWatch))]
[RequireComponent(typeof(WobbleRunPlayerControllerCountdown))]
public class WobbleRunPlayerController : ModPlayerController
{
    public enum WobbleRunGameplayUIMode : int
    {
        None,
        StartCountdown,
        Game,
    }

    /// <summary>
    /// These ids come from RegisterRPC in ModRegisterRPCs and are passed as the first argument of
    /// each matching SendRPC.
    /// </summary>
    private byte RPC_CLIENT_SET_GAMEPLAY_UI_VISIBLE;
    private byte RPC_CLIENT_SET_GAMEPLAY_UI_MODE;
    private byte RPC_CLIENT_PLAY_RESPAWN_SOUND;
    private byte RPC_CLIENT_PLAY_FINISH_SOUND;
    private byte RPC_CLIENT_SHOW_COUNTDOWN_TIMER;
    private byte RPC_CLIENT_ON_COMPLETED_RACE;

    [SerializeField]
    private UIPlayerBasedWobbleRunGameplayUICanvas uiGameplayPrefab;

    [EventRef]
    [SerializeField]
    private string respawnSound = "event:/UI/UI_Arcade_WobbleRun_Respawn";

    [EventRef]
    [SerializeField]
    private string playerFinishedSound = "event:/UI/UI_Arcade_WobbleRun_Finish";

    private WobbleRunPlayerControllerStopWatch controllerStopWatch;
    private WobbleRunPlayerControllerCountdown controllerCountdown;

    private UIPlayerBasedWobbleRunGameplayUICanvas uiGameplayInstance;
    private bool bUIGameplayUIVisible;
    private WobbleRunGameplayUIMode gameplayUIMode;

    private bool bCompletedRace;
    private Vector3 lastPosition;

    /// <summary>
    /// Timestep of the last applied UI mode RPC, used to drop mode packets that arrive out of
    /// order.
    /// </summary>
    private ulong modePreviousTimestep;

    protected override void ModRegisterRPCs(ModNetworkObject modNetworkObject)
    {
        base.ModRegisterRPCs(modNetworkObject);

        RPC_CLIENT_SET_GAMEPLAY_UI_VISIBLE = modNetworkObject.RegisterRPC(ClientSetGameplayUIVisible);
        RPC_CLIENT_SET_GAMEPLAY_UI_MODE = modNetworkObject.RegisterRPC(ClientSetGameplayUIMode);
        RPC_CLIENT_PLAY_RESPAWN_SOUND = modNetworkObject.RegisterRPC(ClientPlayRespawnSound);
        RPC_CLIENT_PLAY_FINISH_SOUND = modNetworkObject.RegisterRPC(ClientPlayFinishSound);
        RPC_CLIENT_SHOW_COUNTDOWN_TIMER = modNetworkObject.RegisterRPC(ClientShowCountdownTimer);
        RPC_CLIENT_ON_COMPLETED_RACE = modNetworkObject.RegisterRPC(ClientOnCompletedRace);
    }

    protected override void ModNetworkStart(ModNetworkObject modNetworkObject)
    {
        base.ModNetworkStart(modNetworkObject);

        controllerStopWatch = GetComponent<WobbleRunPlayerControllerStopWatch>();
        controllerCountdown = GetComponent<WobbleRunPlayerControllerCountdown>();

        ModPlayerControllerInteractor interactor = GetControllerInteractor();
        if (interactor)
        {
            // Interaction input is turned off as soon as the object starts on the network.
            interactor.SetInteratorInputEnabled(this, false);
        }

    }

    protected override void OnPlayerBasedUIAssigned()
    {
        base.OnPlayerBasedUIAssigned();

        // The UI is built only once and only when a prefab is set; later calls keep the existing
        // instance.
        if (uiGameplayInstance || !uiGameplayPrefab)
        {
            return;
        }

        ModPlayerControllerUI modPlayerControllerUI = GetModPlayerControllerUI();
        // Created with the cached visibility, so a visibility RPC that arrived before the player
        // UI existed still takes effect.
        uiGameplayInstance = modPlayerControllerUI.CreateUIOnGameplayCanvas(uiGameplayPrefab, bUIGameplayUIVisible) as UIPlayerBasedWobbleRunGameplayUICanvas;

        if (uiGameplayInstance)
        {
           
            // Applies the mode cached from an earlier RPC or from the server's own
            // ServerSetGameplayUIMode.
            uiGameplayInstance.SetMode(gameplayUIMode);
        }
    }

    protected override void ModReady()
    {
        base.ModReady();

        if (modNetworkObject.IsServer())
        {
            ServerSetAllowedCustomClothingAbilities(false);
        }
    }

    public void ServerOnCompletedRace()
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        // Once the flag is set, a second call sends nothing.
        if (bCompletedRace)
        {
            return;
        }

        // Sent to the server as well as to observers, so the server's own bCompletedRace is set by
        // ClientOnCompletedRace rather than here.
        modNetworkObject.SendRPC(RPC_CLIENT_ON_COMPLETED_RACE, true, ModRPCRecievers.Observers | ModRPCRecievers.Server, true);
    }

    public void ServerPlayFinishSound()
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }


        modNetworkObject.SendRPC(RPC_CLIENT_PLAY_FINISH_SOUND, ModRPCRecievers.Observers);
    }

    public void ServerPlayRespawnSound()
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        modNetworkObject.SendRPC(RPC_CLIENT_PLAY_RESPAWN_SOUND, ModRPCRecievers.Observers);
    }

    public void ServerSetGameplayUIVisible(bool bVisible)
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        modNetworkObject.SendRPC(RPC_CLIENT_SET_GAMEPLAY_UI_VISIBLE, ModRPCRecievers.Observers, bVisible);
    }

    public void ServerSetGameplayUIMode(WobbleRunGameplayUIMode uiMode)
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        // The server keeps the mode too, so its copy's UI starts in this mode if built later.
        this.gameplayUIMode = uiMode;

        // The current timestep travels with the mode so clients can order mode changes.
        modNetworkObject.SendRPC(RPC_CLIENT_SET_GAMEPLAY_UI_MODE, ModRPCRecievers.Observers, HawkNetworkManager.DefaultInstance.GetTimestep(), (byte)gameplayUIMode);
    }

    public void ServerShowEndCountdownTimer(ulong endTimestep)
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        modNetworkObject.SendRPC(RPC_CLIENT_SHOW_COUNTDOWN_TIMER, ModRPCRecievers.Observers, endTimestep);
    }

    private void ClientOnCompletedRace(ModNetworkReader reader, ModRPCInfo info)
    {
        this.bCompletedRace = reader.ReadBoolean();
    }

    private void ClientShowCountdownTimer(ModNetworkReader reader, ModRPCInfo info)
    {
        ulong endTimestep = reader.ReadUInt64();

        if (uiGameplayInstance)
        {
            uiGameplayInstance.ShowCountdown(endTimestep);
        }
    }

    private void ClientPlayRespawnSound(ModNetworkReader reader, ModRPCInfo info)
    {
        if (!string.IsNullOrEmpty(respawnSound))
        {
            RuntimeManager.PlayOneShot(respawnSound);
        }
    }

    private void ClientSetGameplayUIMode(ModNetworkReader reader, ModRPCInfo info)
    {
        // Only the owning player's copy applies the mode; other copies return before reading the
        // packet.
        if (!IsLocal())
        {
            return;
        }

        ulong timestep = reader.ReadUInt64();
        // Equal timesteps still pass: after a mode stamped 1500 is applied, one stamped 1200 is
        // dropped and another stamped 1500 is applied.
        if (modePreviousTimestep > timestep)
        {
            // Old packet. Ignore it.
            return;
        }

        this.modePreviousTimestep = timestep;
        this.gameplayUIMode = (WobbleRunGameplayUIMode)reader.ReadByte();

        if (uiGameplayInstance)
        {
            uiGameplayInstance.SetMode(gameplayUIMode);
        }
    }

    private void ClientSetGameplayUIVisible(ModNetworkReader reader, ModRPCInfo info)
    {
        // Stored even when no UI exists yet, so OnPlayerBasedUIAssigned can use it.
        this.bUIGameplayUIVisible = reader.ReadBoolean();

        if (bUIGameplayUIVisible)
        {
            if (uiGameplayInstance)
            {
                uiGameplayInstance.Show();
            }
        }
        else
        {
            if (uiGameplayInstance)
            {
                uiGameplayInstance.Hide();
            }
        }
    }

    private void ClientPlayFinishSound(ModNetworkReader reader, ModRPCInfo info)
    {
        if (!string.IsNullOrEmpty(playerFinishedSound))
        {
            RuntimeManager.PlayOneShot(playerFinishedSound);
        }
    }

    public WobbleRunPlayerControllerStopWatch GetControllerStopWatch()
    {
        return controllerStopWatch;
    }

    public WobbleRunPlayerControllerCountdown GetControllerCountdown()
    {
        return controllerCountdown;
    }

    public bool HasCompletedRace()
    {
        return this.bCompletedRace;
    }

    public Vector3 GetLastPosition()
    {
        // Refreshes the cached position while the player transform exists; once it is gone, the
        // last seen position is returned.
        Transform transform = GetPlayerTransform();
        if (transform)
        {
            lastPosition = transform.position;
        }

        return lastPosition;
    }

}
