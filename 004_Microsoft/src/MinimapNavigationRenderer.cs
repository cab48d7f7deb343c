/*
 * Draws navigation paths on the minimap for each local player. Awake creates one path mesh set per
 * Rewired player, and paths are added or removed by a player's local id, which indexes that array.
 * Each assigned minimap camera gets a pre-cull hook that makes only its own player's set visible.
 * This lets several cameras share the same meshes while each one shows only its player's paths.
 */
using Rewired;
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
[UnitySingleton]
public class MinimapNavigationRenderer : UnitySingleton<MinimapNavigationRenderer>
{
	[SerializeField]
	private Material waypointLineMaterial;

	private MinimapPathPlayerMeshes[] playerMeshes;

	// ------------

	protected override void Awake()
	{
		base.Awake();

		// Sized once from the player count; AddPath and RemovePath ignore local ids at or above
		// this count.
		playerMeshes = new MinimapPathPlayerMeshes[ReInput.players.playerCount];

		for (int i = 0; i < playerMeshes.Length; i++)
		{
			playerMeshes[i] = new MinimapPathPlayerMeshes(transform, waypointLineMaterial);
		}
	}

	private void OnEnable()
	{
		if (MinimapCameraManager.Instance)
		{
			// Camera events are hooked on enable and released on disable, so a disabled renderer
			// no longer reacts to cameras being assigned.
			MinimapCameraManager.GetRawInstance().onMinimapCameraAssigned += OnMinimapCameraAssigned;
			MinimapCameraManager.GetRawInstance().onMinimapCameraUnassigned += OnMinimapCameraUnassigned;
		}
	}

	private void OnDisable()
	{
		if (MinimapCameraManager.InstanceExists)
		{
			MinimapCameraManager.GetRawInstance().onMinimapCameraAssigned -= OnMinimapCameraAssigned;
			MinimapCameraManager.GetRawInstance().onMinimapCameraUnassigned -= OnMinimapCameraUnassigned;
		}
	}

	private void OnDestroy()
	{
		if (playerMeshes != null)
		{
			for (int i = 0; i < playerMeshes.Length; i++)
			{
				if (playerMeshes[i] != null)
				{
					playerMeshes[i].CleanUp();
				}
			}
		}
	}

	// ------------

	internal MinimapPathPlayerRenderer AddPath(object handle, PlayerController playerController, Transform startTransform, Transform endTransform)
	{
		if (playerController)
		{
			int playerController_localUserId = playerController.GetLocalPlayerid();
			// Returns null when the controller is missing or its id is out of range.
			if (playerController_localUserId < playerMeshes.Length)
			{
				return playerMeshes[playerController_localUserId].AddPath(handle, startTransform, endTransform);
			}
		}

		return null;
	}

	internal void RemovePath(object handle, PlayerController playerController)
	{
		if (playerController)
		{
			int playerController_localUserId = playerController.GetLocalPlayerid();
			if (playerController_localUserId < playerMeshes.Length)
			{
				playerMeshes[playerController_localUserId].RemovePath(handle);
			}
		}
	}

	// ------------

	public void RenderNavigation(PlayerController playerController)
	{
		// -1 matches no index, so a missing controller hides every set. Example: with 3 sets and
		// id 1, only set 1 is made visible.
		int playerController_localUserId = -1;
		if (playerController != null)
		{
			playerController_localUserId = playerController.GetLocalPlayerid();
		}

		for (int i = 0; i < playerMeshes.Length; i++)
		{
			playerMeshes[i].SetVisible(i == playerController_localUserId);
		}
	}

	public void RenderNavigation(PlayerController playerController, CommandBuffer commandBuffer)
	{
		int playerController_localUserId = -1;
		if (playerController != null)
		{
			playerController_localUserId = playerController.GetLocalPlayerid();
		}

		for (int i = 0; i < playerMeshes.Length; i++)
		{
			// Unlike the overload above, this one leaves visibility alone and only records drawing
			// for the matching set into the buffer.
			if (i == playerController_localUserId)
			{
				playerMeshes[i].Render(commandBuffer);
			}
		}
	}

	// ------------

	private void OnMinimapCameraAssigned(MinimapCamera minimapCamera)
	{
		if (minimapCamera)
		{
			minimapCamera.onPreCull += OnPreCullMinimapCamera;
		}
	}

	private void OnMinimapCameraUnassigned(MinimapCamera minimapCamera)
	{
		if (minimapCamera)
		{
			minimapCamera.onPreCull -= OnPreCullMinimapCamera;
		}
	}

	/// <summary>
	/// Runs just before each minimap camera culls, switching visibility to that camera's player.
	/// </summary>
	private void OnPreCullMinimapCamera(MinimapCamera minimapCamera)
	{
		PlayerController playerController = minimapCamera.GetPlayerController();
		RenderNavigation(playerController);
	}
}
