/*
 * Syncs one waypoint per player over the network and draws it on the minimap. The owning client
 * calls ClientShowWaypoint or ClientHideWaypoint, which applies the change at once and sends a
 * timestamped RPC to the server. ServerSetWaypoint drops older timesteps and relays to the other
 * peers, where ClientSetWaypoint applies it. Each copy keeps two icons: the local icon, shown only
 * to the owning local player, and the other icon, shown to the controllers in
 * otherWaypointVisibleControllers. That list is filled when the local player shares a vehicle
 * action with this player, and UpdateNavigation keeps the renderer's paths in step with both
 * icons.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

public class PlayerControllerWaypoint : HawkNetworkSubBehaviour
{
	/// <summary>
	/// Ids from RegisterRPCs; the client RPC is accepted only from the server, the server RPC only
	/// from the owner.
	/// </summary>
	private byte RPC_CLIENT_SET_WAYPOINT;
	private byte RPC_SERVER_SET_WAYPOINT;

	[SerializeField]
	private Sprite localWaypointMinimapIcon;
	[SerializeField]
	private Sprite otherWaypointMinimapIcon;
	[SerializeField]
	private Color waypointLocalColor;
	[SerializeField]
	private Color waypointOtherColor;

	private PlayerController playerController;
	private MinimapIcon waypointIconOther;
	private MinimapIcon waypointIconLocal;

	private ActionEnterExitInteract currentActionInteract;

	private MinimapNavigationRenderer navigationRenderer;

	/// <summary>
	/// Viewers shown this player's other icon and path; each entry has an onDestroy callback
	/// registered in ShowOtherWaypoint.
	/// </summary>
	private List<PlayerController> otherWaypointVisibleControllers = new List<PlayerController>();

	/// <summary>
	/// Separate key objects let the local and other paths be added and removed on the renderer
	/// independently.
	/// </summary>
	private object waypointNav_Local = new object();
	private object waypointNav_Other = new object();

	/// <summary>
	/// Newest timestep accepted; earlier ones are dropped, equal ones applied again (after 120, a
	/// 118 is ignored and another 120 applies).
	/// </summary>
	private ulong clientTimestepSetWaypoint = 0ul;
	private ulong serverTimestepSetWaypoint = 0ul;
	
	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_WAYPOINT = networkObject.RegisterRPC(ClientSetWaypoint, RPCValidateMask.Server);
		RPC_SERVER_SET_WAYPOINT = networkObject.RegisterRPC(ServerSetWaypoint, RPCValidateMask.Owner);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		navigationRenderer = UnitySingleton<MinimapNavigationRenderer>.Instance;
		playerController = GetComponent<PlayerController>();
		// The path starts at the player transform, so it is rebuilt whenever that transform
		// changes.
		playerController.onPlayerTransformChanged += OnPlayerTransformChanged;

		// Without an interactor, no waypoints are shared between vehicle occupants.
		if(TryGetComponent(out PlayerControllerInteractor playerControllerInteractor))
		{
			playerControllerInteractor.onEnteredAction += OnEnteredAction;
			playerControllerInteractor.onExitedAction += OnExitedAction;
		}
	}

	private void OnEnteredAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
	{
		if (playerController.IsLocal())
		{
			// Only one action is tracked; leaving the previous one first hides its occupants'
			// waypoints and unsubscribes.
			if (currentActionInteract)
			{
				OnExitedAction(playerController, currentActionInteract);
			}

			currentActionInteract = actionEnterExit as ActionEnterExitInteract;
			if (currentActionInteract)
			{
				// Occupants already inside are handled here; later arrivals come through
				// onPlayerEntered.
				foreach (PlayerController controller in currentActionInteract.GetVehicleInfo().GetControllersInVehicle())
				{
					if (controller)
					{
						OnPlayerEnteredAction(controller);
					}
				}

				currentActionInteract.onPlayerEntered += OnPlayerEnteredAction;
				currentActionInteract.onPlayerExited += OnPlayerExitedAction;
			}
		}
	}

	private void OnExitedAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
	{
		if (playerController.IsLocal() && currentActionInteract)
		{
			foreach (PlayerController controller in currentActionInteract.GetVehicleInfo().GetControllersInVehicle())
			{
				if (controller)
				{
					OnPlayerExitedAction(controller);
				}
			}

			currentActionInteract.onPlayerEntered -= OnPlayerEnteredAction;
			currentActionInteract.onPlayerExited -= OnPlayerExitedAction;
		}
	}

	private void OnPlayerEnteredAction(PlayerController controller)
	{
		if (controller)
		{
			PlayerControllerWaypoint controllerWaypoint = controller.GetPlayerControllerWaypoint();
			if (controllerWaypoint)
			{
				// Makes that occupant's waypoint visible to this component's player;
				// ShowOtherWaypoint ignores the call when both are the same player.
				controllerWaypoint.ShowOtherWaypoint(playerController);
			}
		}
	}

	private void OnPlayerExitedAction(PlayerController controller)
	{
		if (controller)
		{
			PlayerControllerWaypoint controllerWaypoint = controller.GetPlayerControllerWaypoint();
			if (controllerWaypoint)
			{
				controllerWaypoint.HideOtherWaypoint(playerController);
			}
		}
	}

	private void OnDestroy()
	{
		DestroyWaypoint();

		for (int i = otherWaypointVisibleControllers.Count - 1; i >= 0; i--)
		{
			PlayerController controller = otherWaypointVisibleControllers[i];
			if (controller)
			{
				controller.onDestroy.RemoveCallback(OnOtherWaypointControllerDestroyed);
			}
		}
		otherWaypointVisibleControllers.Clear();

		// Also withdraws this player as a viewer of every occupant's waypoint.
		if (currentActionInteract)
		{
			foreach (PlayerController controller in currentActionInteract.GetVehicleInfo().GetControllersInVehicle())
			{
				if (controller)
				{
					OnPlayerExitedAction(controller);
				}
			}

			currentActionInteract.onPlayerEntered -= OnPlayerEnteredAction;
			currentActionInteract.onPlayerExited -= OnPlayerExitedAction;
		}
	}

	private void OnPlayerTransformChanged(PlayerController playerController, Transform playerTransform)
	{
		UpdateNavigation();
	}

	private void UpdateNavigation()
	{
		if (!navigationRenderer)
			return;

		Transform playerTransform = playerController.GetPlayerTransform();

		// With no player transform a path has no start, so every path of this component is removed
		// instead.
		bool bCanRender = playerTransform;
		if (bCanRender && waypointIconOther)
		{
			foreach (PlayerController controller in otherWaypointVisibleControllers)
			{
				// One path per viewer, from this player's transform to the other icon, keyed by
				// the viewer.
				navigationRenderer.AddPath(waypointNav_Other, controller, playerTransform, waypointIconOther.transform).SetColor(waypointOtherColor);
			}
		}
		else
		{
			foreach (PlayerController controller in otherWaypointVisibleControllers)
			{
				navigationRenderer.RemovePath(waypointNav_Other, controller);
			}
		}

		// The local path exists only on the owning client.
		if (playerController.IsLocal())
		{
			if (bCanRender && waypointIconLocal)
			{
				navigationRenderer.AddPath(waypointNav_Local, playerController, playerTransform, waypointIconLocal.transform).SetColor(waypointLocalColor);
			}
			else
			{
				navigationRenderer.RemovePath(waypointNav_Local, playerController);
			}
		}
	}

	/// <summary>
	/// Icons are placed first so the paths built next point at the new position.
	/// </summary>
	private void CreateWaypoint(Vector3 point) 
	{
		CreateWaypoint_Other(point);
		CreateWaypoint_Local(point);
		UpdateNavigation();
	}

	private void CreateWaypoint_Other(Vector3 point)
	{
		// An existing icon is only moved; otherwise a child object is created, so it is destroyed
		// along with this component.
		if (waypointIconOther)
		{
			waypointIconOther.transform.position = point;
		}
		else
		{
			GameObject waypointObject = new GameObject(playerController.GetPlayerName() + "_OtherWaypoint");
			waypointObject.transform.position = point;
			waypointObject.transform.parent = transform;
			waypointIconOther = waypointObject.AddComponent<MinimapIcon>();
		}

		waypointIconOther.SetDisableHeightBand(true);
		waypointIconOther.SetIcon(otherWaypointMinimapIcon, MinimapCategory.Waypoint);
		// Clearing and re-showing makes the visibility match the current viewer list exactly.
		waypointIconOther.HideAll();

		foreach (PlayerController controller in otherWaypointVisibleControllers)
		{
			waypointIconOther.Show(controller);
		}

		waypointIconOther.SetClampToMinimap(true);
	}

	private void CreateWaypoint_Local(Vector3 point)
	{
		if (waypointIconLocal)
		{
			waypointIconLocal.transform.position = point;
		}
		else
		{
			GameObject waypointObject = new GameObject(playerController.GetPlayerName() + "_LocalWaypoint");
			waypointObject.transform.position = point;
			waypointObject.transform.parent = transform;
			waypointIconLocal = waypointObject.AddComponent<MinimapIcon>();
		}

		waypointIconLocal.SetDisableHeightBand(true);
		waypointIconLocal.SetIcon(localWaypointMinimapIcon, MinimapCategory.Waypoint);
		waypointIconLocal.HideAll();

		// Remote copies also build the local icon but never show it.
		if (playerController.IsLocal())
		{
			waypointIconLocal.Show(playerController);
		}
		waypointIconLocal.SetClampToMinimap(true);
	}

	private void DestroyWaypoint()
	{
		if (waypointIconOther)
		{
			Destroy(waypointIconOther.gameObject);
			// Nulling matters because Destroy is deferred: UpdateNavigation below must see no icon
			// in this same frame to remove the paths.
			waypointIconOther = null;
		}

		if (waypointIconLocal)
		{
			Destroy(waypointIconLocal.gameObject);
			waypointIconLocal = null;
		}

		UpdateNavigation();
	}

	public void ShowOtherWaypoint(PlayerController playerController)
	{
		// Null viewers and this player itself are ignored.
		if (!playerController || this.playerController == playerController)
			return;

		// Entries are not deduplicated; Remove in HideOtherWaypoint takes out one occurrence.
		otherWaypointVisibleControllers.Add(playerController);
		playerController.onDestroy.AddCallback(OnOtherWaypointControllerDestroyed);

		if (waypointIconOther)
		{
			waypointIconOther.Show(playerController);
		}

		UpdateNavigation();
	}

	public void HideOtherWaypoint(PlayerController playerController)
	{
		if (!playerController || this.playerController == playerController)
			return;

		otherWaypointVisibleControllers.Remove(playerController);
		playerController.onDestroy.RemoveCallback(OnOtherWaypointControllerDestroyed);

		// This path is removed directly because the viewer has already left the list that
		// UpdateNavigation walks.
		if (navigationRenderer)
		{
			navigationRenderer.RemovePath(waypointNav_Other, playerController);
		}

		if (waypointIconOther)
		{
			waypointIconOther.Hide(playerController);
		}
	}

	private void OnOtherWaypointControllerDestroyed(HawkNetworkBehaviour controller)
	{
		if (controller is PlayerController playerController)
		{
			otherWaypointVisibleControllers.Remove(playerController);
			playerController.onDestroy.RemoveCallback(OnOtherWaypointControllerDestroyed);
		}
	}

	public void ClientShowWaypoint(Vector3 point)
	{
		// Only the spawned, locally owned copy may set the waypoint.
		if (networkObject == null)
			return;

		if (!playerController || !playerController.IsLocal())
			return;

		CreateWaypoint(point);
		// Sends the timestep, a true flag and the position; the flag tells readers whether a
		// position follows.
		networkObject.SendRPC(RPC_SERVER_SET_WAYPOINT, RPCRecievers.Server, HawkNetworkManager.DefaultInstance.GetTimestep(), true, point);
	}

	public void ClientHideWaypoint()
	{
		if (networkObject == null)
			return;

		if (!playerController || !playerController.IsLocal())
			return;

		DestroyWaypoint();
		networkObject.SendRPC(RPC_SERVER_SET_WAYPOINT, RPCRecievers.Server, HawkNetworkManager.DefaultInstance.GetTimestep(), false);
	}

	private void ClientSetWaypoint(HawkNetReader reader, HawkRPCInfo info)
	{
		// The owner already applied the change when it sent it, so its copy skips the relay.
		if (!playerController || playerController.IsLocal())
		{
			return;
		}

		ulong timestep = reader.ReadUInt64();
		bool state = reader.ReadBoolean();

		if (clientTimestepSetWaypoint > timestep)
			return;

		clientTimestepSetWaypoint = timestep;
		if (state)
		{
			// The position is present only when the flag is true, matching the writer's layout.
			CreateWaypoint(reader.ReadVector3());
		}
		else
		{
			DestroyWaypoint();
		}
	}

	private void ServerSetWaypoint(HawkNetReader reader, HawkRPCInfo info)
	{	
		ulong timestep = reader.ReadUInt64();
		bool state = reader.ReadBoolean();

		// The server keeps its own ordering and relays the original timestep, so clients compare
		// the same value.
		if (serverTimestepSetWaypoint > timestep)
			return;

		serverTimestepSetWaypoint = timestep;
		if(state)
		{
			networkObject.SendRPC(RPC_CLIENT_SET_WAYPOINT, RPCRecievers.Others, timestep, state, reader.ReadVector3());
		}
		else
		{
			networkObject.SendRPC(RPC_CLIENT_SET_WAYPOINT, RPCRecievers.Others, timestep, state);
		}
	}

	public bool IsWaypointCreated()
	{
		// True while the local icon exists, which also holds on remote copies after a waypoint is
		// set.
		return waypointIconLocal;
	}
}
