/*
 * A Steam subclass of the network manager, which the base singleton creates because
 * HawkNetworkManagerType names this type. Joining starts from a Steam friends join request: it
 * loads the main menu, runs the save-slot step, then enters the lobby. The parameterless
 * JoinServer does nothing. Error prompts for SteamP2PError values come from Steam-specific texts
 * and fall back to the base prompt.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using HawkNetworking;
using Steamworks;
using Steamworks.Data;
using UnityEngine.Events;

/**
* The Network Manager handles all information relating to what type of connection the player is currently in. 
* Handling/setting up connections when Join/Hosting server, booting up the engine's networking, statistics,
* disconnects, initial connections and so on. Basiclaly the "Game Mode"
*/
public class WobblyNetworkManagerSteam : WobblyNetworkManager
{
	/// <summary>
	/// Casts the shared Instance to this type.
	/// </summary>
	public WobblyNetworkManagerSteam SteamInstance
	{
		get { return (WobblyNetworkManagerSteam)Instance; }
	}

	protected override void Awake()
	{
		base.Awake();
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// Subscribed only while the component is enabled; OnDisable removes the handler.
		SteamFriends.OnGameLobbyJoinRequested += OnSteamJoinRequested;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		SteamFriends.OnGameLobbyJoinRequested -= OnSteamJoinRequested;
	}

	public override string GetServerTag()
	{
		return "STEAMSERVER: ";
	}

	public override string GetClientTag()
	{
		return "STEAMCLIENT: ";
	}

	/// <summary>
	/// Unlike the base HostServer, skips the IsConnected check, the deferred-disconnect reset and
	/// the loading screen. It calls the base-class HostServer overload on the manager.
	/// </summary>
	public override void HostServer(LoadScene? scene = null, int maxPlayers = 1)
	{
		// Can't host as something else
		if (serverType != ServerType.None)
			return;

		Debug.Log(GetServerTag() + "Hosting Server");
		serverType = ServerType.Server;

		// Scene we want to load when connected
		if (scene != null)
			onServerConnectLoadScene = scene.Value;

		SteamP2PNetworkManager steamNetworkManager = (SteamP2PNetworkManager)networkManager;
		if (steamNetworkManager)
		{
			((HawkNetworkManager)steamNetworkManager).HostServer(maxPlayers);
		}
	}

	public override void JoinServer()
	{
	}

	private void JoinLobby(Lobby lobbyid)
	{
		// If we've already joined a server, disconnect
		if (serverType != ServerType.None)
		{
			Disconnect();
		}

		Debug.Log(GetClientTag() + "Attemping to join lobby");
		serverType = ServerType.Client;

		SteamP2PNetworkManager steamNetworkManager = (SteamP2PNetworkManager)networkManager;
		if (steamNetworkManager)
		{
			steamNetworkManager.JoinLobby(lobbyid);
		}
	}

	protected override void OnErrorOccured_ErrorPrompt(System.Object platformEnum, string args, int errorCode)
    {
		if (platformEnum is SteamP2PError)
		{
			var errorData = UnitySingleton<PersistentContentManager>.Instance.GetErrorData();
			// Without error data, a Steam error shows no prompt and no fallback.
			if (errorData)
			{
				// Stays null for Steam errors without a specific text, which then use the base
				// prompt.
				WobblyNetworkErrorDataPrompt? prompt = null;
				object[] promptArgs = null;

				SteamP2PError p2pError = (SteamP2PError)platformEnum;
				switch (p2pError)
				{
					case SteamP2PError.Offline:
						prompt = errorData.steam_Offline;
						break;
					case SteamP2PError.P2PTimedout:
						prompt = errorData.steam_P2PTimedout;
						break;
					case SteamP2PError.P2PTimedout_WithPlayer:
						prompt = errorData.steam_P2PTimedout_WithPlayer;
						// The timed-out-with-player text is formatted with args, and the P2PFailed
						// text with errorCode.
						promptArgs = new object[] { args };
						break;
					case SteamP2PError.P2PFailed:
						prompt = errorData.steam_P2PFailed;
						promptArgs = new object[] { errorCode };
						break;
				}
				if (prompt != null)
				{
					if (promptArgs != null && promptArgs.Length != 0)
					{
						UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(prompt.Value.title.GetLocalizedString(), prompt.Value.description.GetLocalizedString(promptArgs), new PromptButtonAction(errorData.ui_ok.GetLocalizedString(), null));
						return;
					}
					UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt(prompt.Value.title.GetLocalizedString(), prompt.Value.description.GetLocalizedString(), new PromptButtonAction(errorData.ui_ok.GetLocalizedString(), null));
				}
				else
				{
					base.OnErrorOccured_ErrorPrompt(platformEnum, args, errorCode);
				}
				return;
			}
		}
		else
		{
			base.OnErrorOccured_ErrorPrompt(platformEnum, args, errorCode);
		}
	}

	protected override void OnServerCreated()
	{
		base.OnServerCreated();
	}

	public void OnSteamJoinRequested(Lobby lobby, SteamId steamId)
	{
		Debug.Log(GetClientTag() + "Requested to join " + steamId.Value + " lobby");
		// JoinLobby runs only after the main menu has loaded and the save-slot step calls back.
		UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu, (result) =>
		{
			// Load into savegame tutorial
			UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(() =>
			{
				JoinLobby(lobby);
			});
		});
	}
}
