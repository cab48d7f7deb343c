/*
 * Plays an interrupting dialog on the NPC whenever a player grabs or releases it, chosen by how
 * many players hold it. Awake hooks RegisterRPCs and NetworkStart onto the NPC controller's
 * callbacks. Only the server sends the count; every receiver looks it up in the grabbed or
 * ungrabbed array and plays that asset, clearing earlier interrupt lines.
 */
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Controls the dialog of an NPC when it gets grabbed or ungrabbed
/// The number of players holding the NPC determines which dialog to play
/// </summary>
[RequireComponent(typeof(PlayerNPCDialog))]
[DisallowMultipleComponent]
public class PlayerNPCDialogGrabbed : GrabStat
{
    private byte RPC_CLIENT_GRAB_COUNT;
    private byte RPC_CLIENT_UNGRAB_COUNT;

    [Tooltip("The array indicates how many players are grabbing the NPC")]
    [SerializeField] private NPCDialogScriptableObject[] grabbedDialogData = null;
    [Tooltip("The array indicates how many players are still holding after an ungrab event the NPC")]
    [SerializeField] private NPCDialogScriptableObject[] ungrabbedDialogData = null;

    private PlayerNPCDialog npcDialog;
    private PlayerNPCController npcController;
    private HawkNetworking.HawkNetworkObject networkObject;

    private void Awake()
    {
        npcDialog = gameObject.GetComponentElseParent<PlayerNPCDialog>();
        npcController = gameObject.GetComponentElseParent<PlayerNPCController>();

        if (npcController)
        {
            npcController.networkStart.AddCallback(NetworkStart);
            npcController.registerRPCs.AddCallback(RegisterRPCs);
        }
    }

    private void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        RPC_CLIENT_GRAB_COUNT = networkObject.RegisterRPC(ClientGrabCount);
        RPC_CLIENT_UNGRAB_COUNT = networkObject.RegisterRPC(ClientUngrabCount);
    }

    private void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public override void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmGrab(character, handJoint);

        // Subtracts one, so a single grabber selects index 0 of grabbedDialogData; a count of zero
        // becomes byte 255, which the receiver clamps and skips unless the array is larger.
        int playerCount = GetPlayersGrabbingCount() - 1;
        if (networkObject != null && networkObject.IsServer())
            networkObject.SendRPC(RPC_CLIENT_GRAB_COUNT, RPCRecievers.All, (byte)playerCount);
    }

    public override void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmRelease(character, handJoint);

        // No one is subtracted here, so a reported count of zero selects index 0 of
        // ungrabbedDialogData.
        int playerCount = GetPlayersGrabbingCount();
        if (networkObject != null && networkObject.IsServer())
            networkObject.SendRPC(RPC_CLIENT_UNGRAB_COUNT, RPCRecievers.All, (byte)playerCount);
    }

    private void ClientUngrabCount(HawkNetReader reader, HawkRPCInfo info)
    {
        // The byte is clamped to the array length, and a count at or past the end plays nothing;
        // with three entries, a count of 5 clamps to 3 and is skipped.
        int count = Mathf.Clamp(reader.ReadByte(), 0, ungrabbedDialogData.Length);
        if (count < ungrabbedDialogData.Length && npcDialog)
        {
            // Passes null as the caller and clears queued interrupt lines before adding this one.
            npcDialog.PlayDialog(ungrabbedDialogData[count], NPCDialogType.Interrupt, true, null);
        }
    }

    private void ClientGrabCount(HawkNetReader reader, HawkRPCInfo info)
    {
        int count = Mathf.Clamp(reader.ReadByte(), 0, grabbedDialogData.Length);
        if (count < grabbedDialogData.Length && npcDialog)
        {
            npcDialog.PlayDialog(grabbedDialogData[count], NPCDialogType.Interrupt, true, null);
        }
    }
}
