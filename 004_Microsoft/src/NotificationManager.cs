/*
 * Shows short on-screen notifications, one at a time, for server-sent prompts and for players
 * joining or leaving. The server reacts to connection events by sending an RPC to all receivers
 * carrying the player's name; each client turns that into a localized text and adds it to
 * promptsQueue. Update then hands the oldest queued text to the notification canvas whenever no
 * prompt is showing, and asks for it to be hidden after PromptShowTime seconds. QueuePrompt shows
 * text only on this machine, while ServerQueuePrompt sends it to all receivers.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;

public class NotificationManagerInstance : UnitySingleton<NotificationManager>
{
}

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Game, true)]
public class NotificationManager : StaticObject
{
	/// <summary>
	/// RPC ids are assigned in RegisterRPCs and are only valid after that has run.
	/// </summary>
	private byte RPC_CLIENT_RECIEVE_PROMPT;
	private byte RPC_CLIENT_PLAYER_JOINED;
	private byte RPC_CLIENT_PLAYER_LEFT;

	[SerializeField]
	private LocalizedString playerJoinedText;
	[SerializeField]
	private LocalizedString playerLeftText;

	private const float PromptShowTime = 3.0f;

	private Queue<string> promptsQueue = new Queue<string>();

	protected override void OnEnable()
	{
		base.OnEnable();

		WobblyNetworkManager.onServerPlayerConnected += OnServerPlayerConnected;
		WobblyNetworkManager.onServerPlayerDisconnected += OnServerPlayerDisconnected;
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		WobblyNetworkManager.onServerPlayerConnected -= OnServerPlayerConnected;
		WobblyNetworkManager.onServerPlayerDisconnected -= OnServerPlayerDisconnected;
	}

	private void OnServerPlayerConnected(HawkConnection player)
	{
		if (networkObject == null) { return; }
		// Only the server sends these, so each receiver gets one notification per event.
		if (!networkObject.IsServer()) { return; }

		networkObject.SendRPC(RPC_CLIENT_PLAYER_JOINED, RPCRecievers.All, player.Name);
	}

	private void OnServerPlayerDisconnected(HawkConnection player)
	{
		if (networkObject == null) { return; }
		if (!networkObject.IsServer()) { return; }

		networkObject.SendRPC(RPC_CLIENT_PLAYER_LEFT, RPCRecievers.All, player.Name);
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		// Each handler is registered with the Server validate mask.
		RPC_CLIENT_RECIEVE_PROMPT = networkObject.RegisterRPC(ClientRecievePrompt, RPCValidateMask.Server);
		RPC_CLIENT_PLAYER_JOINED = networkObject.RegisterRPC(ClientPlayerJoined, RPCValidateMask.Server);
		RPC_CLIENT_PLAYER_LEFT = networkObject.RegisterRPC(ClientPlayerLeft, RPCValidateMask.Server);
	}

	private void Update()
	{
		UpdatePromptQueue();
	}

	private void UpdatePromptQueue()
	{
		if (promptsQueue.Count == 0) { return; }

		UINotificationCanvas notificationInstance = UnitySingleton<UINotificationCanvas>.Instance;
		// A prompt waits in the queue until the canvas reports that the previous one is no longer
		// showing.
		if (notificationInstance && !notificationInstance.IsPromptShowing())
		{
			notificationInstance.ShowPrompt(promptsQueue.Dequeue());
			notificationInstance.HidePrompt(PromptShowTime);
		}
	}

	public void ServerQueuePrompt(string text)
	{
		if (networkObject == null) { return; }
		if (!networkObject.IsServer()) { return; }

		networkObject.SendRPC(RPC_CLIENT_RECIEVE_PROMPT, RPCRecievers.All, text);
	}

	public void QueuePrompt(string text)
	{
		promptsQueue.Enqueue(text);
	}

	#region Network
	private void ClientRecievePrompt(HawkNetReader reader, HawkRPCInfo info)
	{
		QueuePrompt(reader.ReadString());
	}

	// Client-side
	private void ClientPlayerLeft(HawkNetReader reader, HawkRPCInfo info)
	{
		// An unset or empty localized string shows nothing; the player's name is passed as the
		// format argument.
		if (playerLeftText != null && !playerLeftText.IsEmpty)
		{
			QueuePrompt(playerLeftText.GetLocalizedString(reader.ReadString()));
		}
	}

	// Client-side
	private void ClientPlayerJoined(HawkNetReader reader, HawkRPCInfo info)
	{
		if (playerJoinedText != null && !playerJoinedText.IsEmpty)
		{
			QueuePrompt(playerJoinedText.GetLocalizedString(reader.ReadString()));
		}
	}
	#endregion
}
