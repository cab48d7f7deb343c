/*
 * Runs a networked answer round for players on the job. The server marks each player pending and
 * sends the player's owner an RPC that shows the answer buttons. The client's button callback
 * sends the chosen button back to the server. The server accepts an answer only from a pending
 * player, removes that player, broadcasts the answer to all peers and raises
 * onPlayerSubmittedAnswer. IsWaitingForPlayerResponse reports whether any shown player has yet to
 * answer or be hidden. Every send uses RPC ids that RegisterCustomRPCs assigns, so registration
 * has to run before any send.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class JobMissionAnswerButton : JobMissionComponent
{
    /// <summary>
    /// These hold the ids returned by RegisterRPC and stay 0 until RegisterCustomRPCs runs.
    /// </summary>
    private byte RPC_CLIENT_SHOW_ANSWER_BUTTONS;
    private byte RPC_CLIENT_HIDE_ANSWER_BUTTONS;
    private byte RPC_SERVER_SUBMIT_ANSWER;
    private byte RPC_CLIENT_UPDATE_SUBMIT_ANSWER;

    /// <summary>
    /// Raised on the server once it accepts an answer, and on each receiving peer when the
    /// broadcast from the server arrives.
    /// </summary>
    public Action<PlayerController, JobAnswerButtonType> onPlayerSubmittedAnswer;
    protected override void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterCustomRPCs(networkObject);

        RPC_CLIENT_SHOW_ANSWER_BUTTONS = networkObject.RegisterRPC(ClientShowAnswerButtons);
        RPC_CLIENT_HIDE_ANSWER_BUTTONS = networkObject.RegisterRPC(ClientHideAnswerButtons);
        RPC_SERVER_SUBMIT_ANSWER = networkObject.RegisterRPC(ServerSubmitAnswer);
        RPC_CLIENT_UPDATE_SUBMIT_ANSWER = networkObject.RegisterRPC(ClientUpdateSubmitAnswer);
    }

    /// <summary>
    /// controllersOnJob is filled by the server-side player-start hook in the base class, so this
    /// only reaches players when it runs on the server. Players who are already pending are skipped
    /// inside ShowAnswerButtons.
    /// </summary>
    public void ShowAnswerButtonsAll()
    {
        for (int i = 0; i < controllersOnJob.Count; ++i) {
            ShowAnswerButtons(controllersOnJob[i]);
        }
    }

    public void HideAnswerButtonsAll()
    {
        for (int i = 0; i < controllersOnJob.Count; ++i) {
            HideAnswerButtons(controllersOnJob[i]);
        }
    }

    public void ShowAnswerButtons(PlayerController playerController)
    {
        // Skipping a player who is already pending stops a second show from sending the RPC again
        // or adding the player to the list twice.
        if (pendingControllers.Contains(playerController) || !playerController) {
            return;
        }

        // Only the server tracks pending players, so a call on a client, or one made before
        // NetworkStart, does nothing.
        if (networkObject is null || !networkObject.IsServer()) {
            return;
        }

        pendingControllers.Add(playerController);
        // The RPC goes only to the owner of the player's network object. It carries the player's
        // network id so the receiver can resolve the PlayerController.
        networkObject.SendRPC(RPC_CLIENT_SHOW_ANSWER_BUTTONS, playerController.networkObject.GetOwner(),  playerController.networkObject.GetNetworkID());
    }

    public void HideAnswerButtons(PlayerController playerController)
    {
        // A player who has already answered was taken off the list in ServerSubmitAnswer, so no
        // hide RPC is sent to that player.
        if (!pendingControllers.Contains(playerController) || !playerController) {
            return;
        }

        if (networkObject is null || !networkObject.IsServer()) {
            return;
        }

        pendingControllers.Remove(playerController);
        networkObject.SendRPC(RPC_CLIENT_HIDE_ANSWER_BUTTONS, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    /// <summary>
    /// This is handed to the UI in ClientShowAnswerButtons. The payload is the network id and then
    /// the button type as one byte, which is the order ServerSubmitAnswer reads.
    /// </summary>
    private void OnPlayerSubmittedAnswer_Client(PlayerController playerController, JobAnswerButtonType buttonType)
    {
        networkObject.SendRPC(RPC_SERVER_SUBMIT_ANSWER, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID(), (byte)buttonType);
    }

    private void OnPlayerSubmittedAnswer_Server(PlayerController playerController, JobAnswerButtonType buttonType)
    {
        if (!networkObject.IsServer()) {
            return;
        }

        // The answer is broadcast to every receiver, whose ClientUpdateSubmitAnswer raises the
        // event, and then it is raised locally on the server.
        networkObject.SendRPC(RPC_CLIENT_UPDATE_SUBMIT_ANSWER, RPCRecievers.All, playerController.networkObject.GetNetworkID(), (byte)buttonType);
        OnPlayerSubmittedAnswer(playerController, buttonType);
    }

    private void OnPlayerSubmittedAnswer(PlayerController playerController, JobAnswerButtonType buttonType)
    {
        onPlayerSubmittedAnswer?.Invoke(playerController, buttonType);
    }

    private void ClientUpdateSubmitAnswer(HawkNetReader reader, HawkRPCInfo info)
    {
        // The reads follow the send order: a UInt32 network id, then a byte. If no controller
        // matches the id, the byte is never read and no event is raised.
        PlayerController controllerSubmitted = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (controllerSubmitted) {
            JobAnswerButtonType buttonType = (JobAnswerButtonType)reader.ReadByte();
            OnPlayerSubmittedAnswer(controllerSubmitted, buttonType);
        }
    }

    private void ServerSubmitAnswer(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer()) {
            return;
        }

        PlayerController controllerSubmitted = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Remove returns false for a player who is not pending. Duplicate answers and answers
        // nobody asked for are therefore dropped, and the server accepts one answer per show.
        if (controllerSubmitted && pendingControllers.Remove(controllerSubmitted)) {

            JobAnswerButtonType buttonType = (JobAnswerButtonType)reader.ReadByte();
            OnPlayerSubmittedAnswer_Server(controllerSubmitted, buttonType);
        }
    }

    private void ClientHideAnswerButtons(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the local player's own canvas is touched. A missing controller, UI, canvas or
        // component canvas silently skips the hide.
        PlayerController controllerPendingAnswer = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (controllerPendingAnswer && controllerPendingAnswer.IsLocal()) {
            PlayerBasedUI playerBasedUI = controllerPendingAnswer.GetPlayerBasedUI();
            if (playerBasedUI) {
                UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
                if (jobCanvas) {
                    UIJobComponentCanvas jobComponentCanvas = jobCanvas.GetUIJobComponentCanvas();
                    if (jobComponentCanvas) {
                        jobComponentCanvas.HideAwnserButtons();
                    }
                }
            }
        }
    }

    private void ClientShowAnswerButtons(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController controllerPendingAnswer = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (controllerPendingAnswer && controllerPendingAnswer.IsLocal()) {
            PlayerBasedUI playerBasedUI = controllerPendingAnswer.GetPlayerBasedUI();
            if (playerBasedUI) {
                UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
                if (jobCanvas) {
                    UIJobComponentCanvas jobComponentCanvas = jobCanvas.GetUIJobComponentCanvas();
                    if (jobComponentCanvas) {
                        jobComponentCanvas.ShowAwnserButtons(OnPlayerSubmittedAnswer_Client);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns true while at least one player who was shown the buttons has neither answered nor
    /// been hidden.
    /// </summary>
    public bool IsWaitingForPlayerResponse()
    {
        return pendingControllers.Count > 0;
    }

    /// <summary>
    /// Server-side list of players who were shown the answer buttons and are still awaiting an
    /// answer.
    /// </summary>
    private List<PlayerController> pendingControllers = new List<PlayerController>();
}
