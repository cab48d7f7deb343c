/*
 * Gamemode that bridges the base gamemode to a mod-facing API. The Mod methods unwrap
 * ModPlayerController to its raw controller and convert mod spawn points, then call the base
 * spawn, respawn and destroy logic, handing spawned characters back to callers in their mod form.
 * Spawning a controller or character first instantiates a networked mod prefab, taken from the
 * attached ModBaseGamemode or from PersistentContentManager defaults, then passes its network ID
 * to the internal base spawn. Lifecycle overrides run the base behaviour and then invoke the
 * callbacks from AssignModCallbacks, which must be assigned before those events fire because
 * modCallbacks is read without a null check.
 */
using HawkNetworking;
using UnityEngine;
using ModWobblyLife;
using ModWobblyLife.Network;

public class ModdableGamemode : BaseGamemode
{
	private ModBaseGamemodeCallbacks modCallbacks;
	private ModBaseGamemode modBaseGamemode;

	protected override void Awake()
    {
		// Fetched before base.Awake runs, so it is already set during base initialisation.
		modBaseGamemode = GetComponent<ModBaseGamemode>();
		base.Awake();
    }

	internal void AssignModCallbacks(ModBaseGamemodeCallbacks callbacks)
    {
		modCallbacks = callbacks;
    }

	public void ModSpawnPlayerCharacter(ModPlayerController playerController, System.Action<ModPlayerCharacter> onSpawned, bool bOwnerFocus = true)
    {
        SpawnPlayerCharacter(playerController.GetPlayerControllerRaw(), delegate (PlayerCharacter x)
        {
            // Hands the caller the mod wrapper of the spawned character rather than the raw
            // PlayerCharacter.
            onSpawned?.Invoke(x.GetModPlayerCharacter());
        }, bOwnerFocus);
    }

    public void ModSpawnPlayerCharacter(ModPlayerController playerController, System.Action<ModPlayerCharacter> onSpawned, ModPlayerCharacterSpawnPoint spawnPoint, bool bOwnerFocus = true)
    {
        PlayerCharacterSpawnPoint spawn = PlayerCharacterSpawnPoint.Mod_Convert(spawnPoint);
        base.SpawnPlayerCharacter(playerController.GetPlayerControllerRaw(), delegate (PlayerCharacter x)
        {
            onSpawned?.Invoke(x.GetModPlayerCharacter());
        }, spawn, bOwnerFocus);
    }

    public void ModRespawnPlayerCharacter(ModPlayerController playerController, int respawnOption = -1)
    {
        RespawnPlayerCharacter(playerController.GetPlayerControllerRaw(), respawnOption);
    }

    public void ModRespawnPlayerCharacter(ModPlayerController playerController, ModPlayerCharacterSpawnPoint spawnPoint, bool bOwnerFocus = true)
    {
        PlayerCharacterSpawnPoint spawn = PlayerCharacterSpawnPoint.Mod_Convert(spawnPoint);
        // Respawns only when the mod spawn point converts to a non-null base spawn point;
        // otherwise nothing happens.
        if (spawn)
        {
            this.RespawnPlayerCharacter(playerController.GetPlayerControllerRaw(), spawn, bOwnerFocus);
        }
    }

    protected override void OnSpawnedPlayerCharacter(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        base.OnSpawnedPlayerCharacter(playerController, playerCharacter);

        modCallbacks.onSpawnedPlayerCharacter?.Invoke(playerController.GetModPlayerController(), playerCharacter.GetModPlayerCharacter());
    }

    /// <summary>
    /// Spawns nothing when no ModBaseGamemode is attached or when neither prefab source provides a
    /// controller.
    /// </summary>
    public override void SpawnPlayerController(HawkConnection player, System.Action<PlayerController> onSpawned = null, int localPlayerid = 0)
    {
        if (modBaseGamemode)
        {
            ModPlayerController modPlayerController = modBaseGamemode.GetModPlayerControllerPrefab();
            if (!modPlayerController)
            {
                modPlayerController = UnitySingleton<PersistentContentManager>.Instance.GetDefaultModPlayerControllerPrefab();
			}

			if (modPlayerController)
			{
				HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(
				   modPlayerController.gameObject,
				   delegate (HawkNetworkBehaviour modController)
				   {
					   // Completes the base controller spawn only if the instantiated object
					   // carries a ModPlayerController, passing its network ID to
					   // SpawnPlayerController_Internal.
					   if (modController && modController.GetComponent<ModPlayerController>())
					   {
						   SpawnPlayerController_Internal(player, onSpawned, localPlayerid, modController.networkObject.GetNetworkID());
					   }
				   },
				   null,
				   null,
				   player,
				   false,
				   null,
				   null
			   );
            }
        }
    }

    public override void SpawnPlayerCharacter(PlayerController playerController, System.Action<PlayerCharacter> onSpawned, Transform playerSpawn, bool bOwnerFocus = true, PlayerCharacter playerCharacterPrefab = null)
    {
        ModPlayerCharacter modCharacter = this.modBaseGamemode.GetModPlayerCharacterPrefab();
        if (!modCharacter)
        {
			modCharacter = UnitySingleton<PersistentContentManager>.Instance.GetDefaultModPlayerCharacterPrefab();
		}

		if (modCharacter)
		{
			// The character is created at the origin with identity rotation and owned by the
			// controller's owner; playerSpawn is passed on to SpawnPlayerCharacter_Internal.
			HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(
				modCharacter.gameObject,
				(HawkNetworkBehaviour newModCharacter) =>
				{
					if (newModCharacter && newModCharacter.GetComponent<ModPlayerCharacter>())
					{
						SpawnPlayerCharacter_Internal(playerController, onSpawned, playerSpawn, bOwnerFocus, playerCharacterPrefab, newModCharacter.networkObject.GetNetworkID());
					}
				},
				Vector3.zero,
				Quaternion.identity,
				playerController.networkObject.GetOwner(),
				true,
				null,
				null
			);
		}
	}

    protected override void OnSpawnedPlayerController(PlayerController playerController)
    {
        base.OnSpawnedPlayerController(playerController);

        ModPlayerController modController = playerController.GetModPlayerController();
		// The mod callback fires only when the controller has a mod counterpart.
		if (modController)
        {
            modCallbacks.onSpawnedPlayerController?.Invoke(modController);
        }
    }

    protected override void OnDestroyedPlayerController(PlayerController playerController)
    {
        base.OnDestroyedPlayerController(playerController);

        ModPlayerController modController = playerController.GetModPlayerController();
		if (modController)
		{
			modCallbacks.onDestroyedPlayerController?.Invoke(modController);
		}
	}

    protected override void OnServerPlayerDied(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerDied(playerController, playerCharacter);

        modCallbacks.onServerPlayerDied?.Invoke(playerController.GetModPlayerController(), playerCharacter.GetModPlayerCharacter());
    }

    protected override void OnServerPlayerConnected(HawkConnection player)
    {
        base.OnServerPlayerConnected(player);

        // Each event creates a new ModConnection wrapper around the connection.
        ModConnection modConnection = new ModConnection(player);
		modCallbacks.onServerPlayerConnected?.Invoke(modConnection);
    }

    protected override void OnServerPlayerDisconnected(HawkConnection player)
    {
        base.OnServerPlayerDisconnected(player);

        ModConnection modConnection = new ModConnection(player);
        modCallbacks.onServerPlayerDisconnected?.Invoke(modConnection);
    }

    public void ModDestroyPlayerCharacter(ModPlayerController playerController, bool bInvokeKillEvent = false, bool bVanish = false)
    {
        this.DestroyPlayerCharacter(playerController.GetPlayerControllerRaw(), bInvokeKillEvent, bVanish);
    }

    protected override PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController)
    {
		// The base spawn point is worked out first and is returned when the mod gamemode gives no
		// spawn point.
		PlayerCharacterSpawnPoint spawn = base.GetPlayerSpawnPoint(playerController);

		if (modBaseGamemode)
		{
			ModPlayerCharacterSpawnPoint modSpawn = modBaseGamemode.GetPlayerSpawnPoint(playerController.GetModPlayerController());
            if (modSpawn)
            {
				return PlayerCharacterSpawnPoint.Mod_Convert(modSpawn);
			}
		}

		return spawn;
	}

	protected override PlayerController GetDefaultPlayerControllerPrefab()
    {
		return UnitySingleton<PersistentContentManager>.Instance.GetModdablePlayerControllerPrefab();
    }

    public override bool IsRespawningAllowed()
	{
		// When a ModBaseGamemode is attached, its answer replaces the base rule entirely.
		if (modBaseGamemode)
		{
			return modBaseGamemode.IsRespawningAllowed();
		}

		return base.IsRespawningAllowed();
	}
}
