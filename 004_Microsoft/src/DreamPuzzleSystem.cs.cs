/*
 * Coordinates a dream castle puzzle from the server. It spawns an alarm clock and a first key,
 * locks every room through the lock system, and reloads the puzzle room scenes after three
 * seconds. Clients ask for a clock when a local player stands in the spawn trigger and the mission
 * requirement is met; the server acts only if no clock exists. The puzzle resets when the clock
 * runs out of time or when an expired clock enters the no-key trigger. Spawned clocks are
 * announced with a timestep, so clients keep only the newest and raise onClockSpawned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Random = UnityEngine.Random;

public class DreamPuzzleSystem : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_ON_SPAWNED_ALARM_CLOCK;
    private byte RPC_SERVER_SPAWN_CLOCK_IF_NOT_ALREADY;
    public Action<DreamAlarmClock> onClockSpawned;

    [SerializeField]
    private AssetReference alarmClockPrefab;

    [SerializeField]
    private Transform clockSpawnPoint;
    [SerializeField]
    private AssetReference firstKeyPrefab;
    [SerializeField]
    private Transform firstKeySpawnPoint;
    [SerializeField]
    private string firstKey = "FirstKey";

    [SerializeField]
    private string[] puzzleRoomsSpecialScenes;

    [SerializeField]
    private DreamCastleLockSystem lockSystem;

    [SerializeField]
    private MissionCommonComponentRequirement spawnClockRequirement;
    [SerializeField]
    private ColliderTriggerEvent noKeyAlarmClockTrigger;
    [SerializeField]
    private WobblyPlayerCharacterTrigger clockSpawnTrigger;

    private DreamAlarmClock alarmClockInstance;
    private HawkNetworkBehaviour firstKeyInstance;

    private Coroutine clientFindAlarmClockCoroutine;
    /// <summary>
    /// Rises by one per requested spawn and falls in each spawn callback; with both spawn points
    /// set it goes from 0 to 2 and back to 0 once both prefabs arrive.
    /// </summary>
    private int serverSpawningCount = 0;
    /// <summary>
    /// Newest server timestep this client has applied; announcements with an older or equal
    /// timestep are dropped.
    /// </summary>
    private ulong lastSpawnedTimestep;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ON_SPAWNED_ALARM_CLOCK = networkObject.RegisterRPC(ClientOnSpawnedAlarmClock, RPCValidateMask.Server);
        RPC_SERVER_SPAWN_CLOCK_IF_NOT_ALREADY = networkObject.RegisterRPC(ServerSpawnClockIfNotAlready);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Every peer watches the spawn trigger for its local players, while only the server
        // watches for clocks in the no-key trigger.
        clockSpawnTrigger.onLocalPlayerEnter += OnLocalPlayerEntersSpawnTrigger;
        if (networkObject.IsServer())
        {
            noKeyAlarmClockTrigger.onTriggerEnter.AddListener(NoKeyAlarmClockTrigger);
        }
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);
        // After registering for requirement changes, it checks once immediately, so a player
        // already in the trigger with the requirement met gets a clock without waiting for a
        // change.
        if (spawnClockRequirement)
        {
            spawnClockRequirement.SetupVariableChangeCallback(OnSpawnClockRequirementVariableChanged, false);
            ClientTriggerSpawnClockIfNotAlready();
        }
    }

    void OnLocalPlayerEntersSpawnTrigger(PlayerCharacter playerCharacter)
    {
        ClientTriggerSpawnClockIfNotAlready();
    }

    void OnSpawnClockRequirementVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        ClientTriggerSpawnClockIfNotAlready();
    }

    void ClientTriggerSpawnClockIfNotAlready()
    {
        // Both must hold: the requirement is met and at least one local player overlaps the spawn
        // trigger.
        if (spawnClockRequirement.IsRequirementsMet() && clockSpawnTrigger.GetOverlappingLocalPlayers().Count > 0)
        {
            if (networkObject != null)
            {
                // Several clients may ask at once; the server ignores requests while a clock
                // exists, and ServerRefreshPuzzle ignores them while a spawn is in flight.
                networkObject.SendRPC(RPC_SERVER_SPAWN_CLOCK_IF_NOT_ALREADY, RPCRecievers.Server);
            }
        }
    }

    private void NoKeyAlarmClockTrigger(ColliderTriggerEvent arg0, Collider collider)
    {
        var clock = collider.GetComponentInParent<DreamAlarmClock>();
        // Only the tracked clock counts, and only once its seconds left are at or below zero; a
        // clock with time left has no effect here.
        if (clock && alarmClockInstance == clock)
        {
            if (alarmClockInstance.GetSecondsLeft() <= 0)
            {
                ServerRefreshPuzzle();
            }
        }
    }

    private void ServerSpawnClockIfNotAlready(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!alarmClockInstance)
        {
            ServerRefreshPuzzle();
        }
    }

    private void ClientOnSpawnedAlarmClock(HawkNetReader reader, HawkRPCInfo info)
    {
        var newTimstep = reader.ReadUInt64();
        // After timestep 120 has been applied, a late message with 118 or a repeat of 120 returns
        // here, so an older clock never replaces a newer one.
        if (lastSpawnedTimestep >= newTimstep)
        {
            return;
        }
        lastSpawnedTimestep = newTimstep;

        if (clientFindAlarmClockCoroutine != null)
        {
            StopCoroutine(clientFindAlarmClockCoroutine);
        }
        // The network id is read after the timestep, matching the send order. The object may not
        // exist on this client yet, so the lookup waits for it, and any earlier wait is cancelled
        // first.
        clientFindAlarmClockCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(reader.ReadUInt32(), (x) =>
        {
            if (x)
            {
                alarmClockInstance = x.GetComponent<DreamAlarmClock>();
                if (alarmClockInstance)
                {
                    onClockSpawned?.Invoke(alarmClockInstance);
                }
            }
        }));
    }

    /// <summary>
    /// Public reset entry point; on clients it does nothing.
    /// </summary>
    public void ServerRefreshPuzzle()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (serverSpawningCount != 0)
        {
            //WE ARE CURRENTLY SPAWNING IN A ALARM CLOCK so wait instead of despawning that alarm clock
            return;
        }

        //Despawn currently active puzzle objects
        if (alarmClockInstance)
        {
            // The old clock and key are vanished before replacements are requested; the new ones
            // are assigned later in the spawn callbacks.
            VanishComponent.VanishAndDestroy(alarmClockInstance.gameObject);
        }

        if (firstKeyInstance)
        {
            VanishComponent.VanishAndDestroy(firstKeyInstance.gameObject);
        }

        //Spawn the puzzles initial objects
        if (clockSpawnPoint)
        {
            serverSpawningCount++;
            NetworkPrefab.SpawnNetworkPrefab(alarmClockPrefab, (x) =>
            {
                serverSpawningCount--;
                alarmClockInstance = x.GetComponent<DreamAlarmClock>();
                // Only a prefab with DreamAlarmClock is announced with the server timestep and
                // network id and hooked to onRanOutOfTime, which resets the puzzle again when its
                // time ends.
                if (alarmClockInstance)
                {
                    networkObject.SendRPC(RPC_CLIENT_ON_SPAWNED_ALARM_CLOCK, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), x.networkObject.GetNetworkID());
                    alarmClockInstance.onRanOutOfTime += OnRanOutOfTime;
                }
            }, clockSpawnPoint.position, clockSpawnPoint.rotation);

        }
        if (firstKeySpawnPoint)
        {
            serverSpawningCount++;
            NetworkPrefab.SpawnNetworkPrefab(firstKeyPrefab, (x) =>
            {
                serverSpawningCount--;
                if (x)
                {
                    if (x.TryGetComponent(out DreamAlarmClockKey clockKey))
                    {
                        // Using the key unlocks the first room; a spawned object without
                        // DreamAlarmClockKey is not stored in firstKeyInstance, so later refreshes
                        // or OnDestroy do not vanish it.
                        clockKey.serverOnUsed += OnServerUsedFirstKey;
                        firstKeyInstance = x;
                    }
                }
            }, firstKeySpawnPoint.position, firstKeySpawnPoint.rotation);
        }

        //Re-lock all lockedRooms
        if (lockSystem)
        {
            lockSystem.LockAll();
        }

        //Refresh puzzle rooms after a small delay to mask waits or lags
        StartCoroutine(RefreshPuzzleRoomsWithDelay());
    }

    private void OnServerUsedFirstKey(DreamAlarmClockKey clockKey)
    {
        if (lockSystem)
        {
            lockSystem.Unlock(firstKey);
        }
    }

    /// <summary>
    /// Each refresh starts its own delayed coroutine, so two refreshes within three seconds reload
    /// the rooms twice.
    /// </summary>
    private IEnumerator RefreshPuzzleRoomsWithDelay()
    {
        yield return new WaitForSeconds(3f);
        RefreshPuzzleRooms();
    }

    private void OnRanOutOfTime(DreamAlarmClock alarmClock)
    {
        ServerRefreshPuzzle();
    }

    private void RefreshPuzzleRooms()
    {
        // Each listed scene is unloaded first and then loaded again.
        UnloadPuzzleRooms();
        LoadPuzzleRooms();
    }

    private void UnloadPuzzleRooms()
    {
        if (UnitySingleton<WorldManager>.InstanceExists)
        {
            foreach (var item in this.puzzleRoomsSpecialScenes)
            {
                UnitySingleton<WorldManager>.Instance.UnloadSpecialScene(item);
            }
        }
    }

    private void LoadPuzzleRooms()
    {
        if (UnitySingleton<WorldManager>.Instance)
        {
            foreach (var item in this.puzzleRoomsSpecialScenes)
            {
                UnitySingleton<WorldManager>.Instance.LoadSpecialScene(item);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Only the server removes the networked clock and key; every peer removes the requirement
        // callback and unloads the puzzle rooms.
        if (networkObject != null && networkObject.IsServer())
        {
            if (alarmClockInstance)
            {
                VanishComponent.VanishAndDestroy(alarmClockInstance.gameObject);
            }

            if (firstKeyInstance)
            {
                VanishComponent.VanishAndDestroy(firstKeyInstance.gameObject);
            }
        }

        if (spawnClockRequirement)
        {
            spawnClockRequirement.UnsetupVariableChangeCallback(OnSpawnClockRequirementVariableChanged);
        }
        UnloadPuzzleRooms();
    }

    public DreamAlarmClock GetDreamAlarmClock()
    {
        return alarmClockInstance;
    }

    public float GetClockDistanceFromSpawn()
    {
        // Returns 0 when the spawn point or the clock is missing, and callers cannot tell this
        // from a clock resting exactly at the spawn point.
        if (clockSpawnPoint && alarmClockInstance)
        {
            return Vector3.Distance(clockSpawnPoint.position, alarmClockInstance.transform.position);
        }
        return 0;
    }
}
