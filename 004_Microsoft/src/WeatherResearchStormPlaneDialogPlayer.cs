/*
 * Shows storm-plane mission dialog and camera shots to players standing in a trigger. The server
 * sends each overlapping player's owner an RPC carrying the player's network id, a dialog index
 * and a line index. The client checks again that its player is still inside, then shows the line's
 * text, plays the line's data and moves the camera. A negative or out-of-range index resets the
 * camera to the player and hides the dialog. Leaving the trigger also hides the dialog, but it
 * does not reset the camera.
 */
using HawkNetworking;
using UnityEngine;

public class WeatherResearchStormPlaneDialogPlayer : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_PLAY_DIALOG;
    [SerializeField]
    private WeatherResearchStormPlaneDialogPlayerData[] data;
    [SerializeField]
    private WobblyPlayerCharacterTrigger playerCharacterTrigger;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_DIALOG = networkObject.RegisterRPC(ClientPlayDialog, (RPCValidateMask)1);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        playerCharacterTrigger.onLocalPlayerExit += OnLocalPlayerExit;
    }

    private void OnLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            PlayerController playerController = playerCharacter.GetPlayerController();
            if (playerController)
            {
                PlayerBasedUI pbUI = playerController.GetPlayerBasedUI();
                if (pbUI)
                {
                    UIPlayerBasedMissionCanvas missionCanvas = pbUI.GetUIMissionCanvas();
                    if (missionCanvas)
                    {
                        missionCanvas.HideMissionDialog();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Wrappers for dialogs 0 and 1 that take only the line index.
    /// </summary>
    public void ServerPlayDialog_First(int lineIndex)
    {
        ServerPlayDialog(0, lineIndex);
    }
    public void ServerPlayDialog_Second(int lineIndex)
    {
        ServerPlayDialog(1, lineIndex);
    }
    /// <summary>
    /// Does nothing off the server. Players without a controller are skipped.
    /// </summary>
    public void ServerPlayDialog(int dialogIndex, int lineIndex)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        foreach (PlayerCharacter playerCharacter in playerCharacterTrigger.GetOverlappingPlayers())
        {
            if (playerCharacter && playerCharacter.GetPlayerController())
            {
                ServerPlayDialog(dialogIndex, lineIndex, playerCharacter.GetPlayerController());
            }
        }
    }

    private void ServerPlayDialog(int dialogIndex, int lineIndex, PlayerController playerController)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Both indices are narrowed to sbyte, so values above 127 wrap to negatives. For example,
        // a line index of 200 arrives as -56 and takes the client's hide path.
        networkObject.SendRPC(RPC_CLIENT_PLAY_DIALOG, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), (sbyte)dialogIndex, (sbyte)lineIndex);
    }
    private void ClientPlayDialog(HawkNetReader reader, HawkRPCInfo info)
    {
        GameInstance instance = UnitySingleton<GameInstance>.Instance;
        uint playerID = reader.ReadUInt32();

        PlayerController playerController = instance.GetPlayerControllerByNetworkID(playerID);
        if (playerController && playerController.IsLocal())
        {
            // A player who left the trigger between send and receipt sees nothing.
            if (!playerCharacterTrigger.ContainsLocalPlayer(playerController.GetPlayerCharacter()))
            {
                return;
            }

            PlayerBasedUI pbUI = playerController.GetPlayerBasedUI();
            if (pbUI)
            {
                UIPlayerBasedMissionCanvas missionCanvas = pbUI.GetUIMissionCanvas();
                if (missionCanvas)
                {
                    // The indices are read only after the UI checks pass, in the order the server
                    // wrote them.
                    sbyte dialogIndex = reader.ReadSByte();
                    sbyte lineIndex = reader.ReadSByte();

                    // A failed showRequirements check leaves everything as it is; only bad indices
                    // take the reset-and-hide branch below.
                    if (dialogIndex >= 0 && data != null && data.Length > dialogIndex && lineIndex >= 0)
                    {
                        //Pick line and start

                        WeatherResearchStormPlaneDialogPlayerData dataObj = data[dialogIndex];
                        if (dataObj.showRequirements.IsRequirementsMet())
                        {
                            //This is the pre-line
                            if (dataObj.missionDialog)
                            {
                                MissionDialogData[] dialogs = dataObj.missionDialog.GetDialogDatas();
                                // A line index past the dialog's entries shows no text but still
                                // goes on to the line data and camera below.
                                if (dialogs != null && dialogs.Length > lineIndex)
                                {
                                    missionCanvas.ShowMissionDialog(dialogs[lineIndex]);
                                }
                            }

                            //Continue with option line
                            WeatherResearchStormPlaneDialogPlayerLineData lineData = dataObj.GetLine(lineIndex);
                            CameraFocus finalCamFocus;

                            if(lineData != null)
                            {
                                lineData.Play();
                                finalCamFocus = lineData.GetCameraFocus();
                            }
                            else
                            {
                                finalCamFocus = dataObj.cameraFocus;
                            }

                            if (finalCamFocus)
                            {
                                //Check if it's already a child of that meant focus
                                CameraFocus camFocus = playerController.GetCurrentCameraFocus();
                                // The camera is left alone when the current focus is already the
                                // target or one of its children, so a shot in progress is not
                                // restarted.
                                if (!camFocus || (camFocus && camFocus.gameObject != finalCamFocus.gameObject && !camFocus.transform.IsChildOf(finalCamFocus.transform)))
                                {
                                    playerController.SetOwnerCameraFocus(finalCamFocus);
                                }
                            }
                        }
                    }
                    else
                    {
                        playerController.SetOwnerCameraFocusPlayer();
                        missionCanvas.HideMissionDialog();
                    }
                }
            }
        }
    }
}
