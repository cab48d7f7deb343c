/*
 * Hosts a loaded sewer area and links it to surface grates by index. ServerSetSewerGrate records
 * each grate, keeps its world chunk loaded, and replicates the index-to-grate mapping so every
 * peer can resolve ExitSewer. EnterPlayer spawns an arriving player at the SewerGrateSceneSpawn
 * with the same index. A trigger area tracks players so the owner of a killed character gets a
 * death sound. Once the area has held no player for 10 seconds, the server destroys its root
 * network object or unloads its scene.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[System.Serializable]
class SewerGrateSceneSpawn
{
    /// <summary>
    /// Returns true on an index match even when no gamemode exists, so the caller stops searching;
    /// false means this entry belongs to another grate.
    /// </summary>
    public bool EnterPlayer(byte grateIndex, PlayerController controller, Action<PlayerCharacter> onSpawned)
    {
        if (this.grateIndex != grateIndex)
        {
            return false;
        }
        
        if (UnitySingleton<GameInstance>.Instance.GetGamemode())
        {
            UnitySingleton<GameInstance>.Instance.GetGamemode().SpawnPlayerCharacter(controller, onSpawned, spawnPoint);
        }
        
        return true;
    }
    
        
    [SerializeField]
    private byte grateIndex;
    [SerializeField]
    private PlayerCharacterSpawnPoint spawnPoint;
}
    
[RequireComponent(typeof(DestroyVehiclesOnDestroy))]
[RequireComponent(typeof(DestroyDynamicObjectOnDestroy))]
[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
public class SewerGrateScene : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_SEWER_GRATE;
    private byte RPC_CLIENT_PLAYER_KILLED;

    
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SEWER_GRATE = networkObject.RegisterRPC(ClientSetSewerGrate, RPCValidateMask.Server);
        RPC_CLIENT_PLAYER_KILLED = networkObject.RegisterRPC(ClientPlayerKilled, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterArea = GetComponent<WobblyPlayerCharacterTrigger>();
        // Hooks players already inside the area when networking starts; later arrivals are hooked
        // through the events below.
        foreach (PlayerCharacter x in characterArea.GetOverlappingPlayers())
        {
            if (x)
            {
                OnPlayerEnter(x);
            }
        }
        
        characterArea.onPlayerEnter += OnPlayerEnter;
        characterArea.onPlayerExit += OnPlayerExit;

    }

    private void OnPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            playerCharacter.onPlayerCharacterKilled += OnPlayerCharacterKilled;
        }
    }

    private void OnPlayerExit(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            playerCharacter.onPlayerCharacterKilled -= OnPlayerCharacterKilled;
        }
    }

    /// <summary>
    /// Server-only; the RPC goes just to the killed character's owner, so only that client hears
    /// deathOneshot.
    /// </summary>
    private void OnPlayerCharacterKilled(PlayerCharacter playerCharacter)
    {
        if (networkObject == null) { return; }
        if (!networkObject.IsServer()) { return; }

        if (playerCharacter && playerCharacter.networkObject != null)
        {
            networkObject.SendRPC(RPC_CLIENT_PLAYER_KILLED, playerCharacter.networkObject.GetOwner());
        }
    }

    /// <summary>
    /// The wait coroutine runs on the NetworkCoroutine instance rather than on this object, so it
    /// has to be stopped there when this one is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        if (NetworkCoroutine.InstanceExists && waitForSewerGrateCoroutine != null)
        {
            NetworkCoroutine.GetRawInstance().StopCoroutine(waitForSewerGrateCoroutine);
        }
    }

    private void Awake()
    {
        time = Time.time;
        characterArea = GetComponent<WobblyPlayerCharacterTrigger>();
    }

    /// <summary>
    /// Any player inside resets the idle timer. For example, if the last player leaves at t=100,
    /// the server tears the area down from t=110: it destroys the root network object when
    /// sceneAddress is empty, and otherwise unloads sceneAddress.
    /// </summary>
    private void Update()
    {
        if (characterArea.ContainsPlayers())
        {
            time = Time.time;
            return;
        }
        
        if (Time.time - time >= 10f)
        {
            time = Time.time;

            if (networkObject == null)
            {
                return;
            }
        
            if (networkObject.IsServer())
            {
                if (string.IsNullOrEmpty(sceneAddress))
                {
                    HawkNetworkBehaviour hawkNetworkBehaviour = transform.root.GetComponent<HawkNetworkBehaviour>();
                    if (hawkNetworkBehaviour)
                    {
                        hawkNetworkBehaviour.networkObject.Destroy();
                        hawkNetworkBehaviour.gameObject.SetActive(false);
                    }
                }
                else
                {
                    if (UnitySingleton<WorldManager>.Instance)
                    {
                        UnitySingleton<WorldManager>.Instance.UnloadSpecialScene(sceneAddress);
                    }

                    // Disabling stops Update, so the unload is requested only once.
                    enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Resets the idle timer so the area does not expire before the arriving character reaches the
    /// trigger. Spawns at the first entry whose index matches; with no match nothing is spawned.
    /// </summary>
    public void EnterPlayer(byte grateIndex, PlayerController controller, Action<PlayerCharacter> onSpawned)
    {
        time = Time.time;
        for (int i = 0; i < sceneSpawns.Length; i++)
        {
            if (sceneSpawns[i].EnterPlayer(grateIndex, controller, onSpawned))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Looks up the grate registered under grateIndex and runs its return path; unknown indices and
    /// destroyed grates are ignored.
    /// </summary>
    public void ExitSewer(byte grateIndex, PlayerController controller)
    {
        if (sewerGrateDic != null)
        {
            SewerGrate sewerGrate;
            if (sewerGrateDic.TryGetValue(grateIndex, out sewerGrate))
            {
                if (sewerGrate)
                {
                    sewerGrate.ExitSewer(controller);
                
                }
            }
        }
    }

    /// <summary>
    /// Reads the index byte and then the grate's network id, matching the argument order of Send in
    /// ServerSetSewerGrate. The grate may not exist on this client yet, so it is stored once its
    /// network object becomes available.
    /// </summary>
    private void ClientSetSewerGrate(HawkNetReader reader, HawkRPCInfo info)
    {
        if (waitForSewerGrateCoroutine != null)
        {
            StopCoroutine(waitForSewerGrateCoroutine);
        }
        
        byte index = reader.ReadByte();
        waitForSewerGrateCoroutine = NetworkCoroutine.Instance.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<SewerGrate>(reader.ReadUInt32(), delegate(SewerGrate x)
        {
            if (x)
            {
                sewerGrateDic[index] = x;
            }
        }));
        
    }
    
    private Coroutine waitForSewerGrateCoroutine;

    private void ClientPlayerKilled(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(deathOneshot))
        {
            RuntimeManager.PlayOneShot(deathOneshot);
        }
    }
    
    private Dictionary<byte, SewerGrate> sewerGrateDic = new Dictionary<byte, SewerGrate>();
    



    /// <summary>
    /// Server-only. Chunk locks are keyed by chunk, so two grates in the same chunk share one
    /// WorldKeepChunkLoadedLock; the lock objects are parented to this transform.
    /// </summary>
    public void ServerSetSewerGrate(byte index, SewerGrate sewerGrate)
    {
        if (networkObject == null) { return; }
        if (!networkObject.IsServer()) { return; }

        if (!sewerGrate) { return; }
        
        if (keepChunksLoaded == null)
        {
            keepChunksLoaded = new Dictionary<Vector2Int, WorldKeepChunkLoadedLock>();
        }
        
        
        Vector2Int chunkLocation = WorldManager.WorldToChunkSpace(sewerGrate.transform.position);
        if (!keepChunksLoaded.ContainsKey(chunkLocation))
        {
            keepChunksLoaded[chunkLocation] = new GameObject(nameof(WorldKeepChunkLoadedLock) + "_" + chunkLocation)
            {
                transform =
                {
                    parent = transform,
                    position = sewerGrate.transform.position,
                }
            }.AddComponent<WorldKeepChunkLoadedLock>();;

        }
        
        if (sewerGrate)
        {
            sewerGrateDic[index] = sewerGrate;
            // Until the grate's networkObject is assigned its id cannot be sent, so sending waits
            // for networkPost.
            if (sewerGrate.networkObject == null)
            {
                sewerGrate.networkPost.AddCallback(x => {
                    Send();
                });
            }
            else
            {
                Send();
            }

            void Send()
            {
                // The deferred callback may run after this object is destroyed, and this check
                // skips sending in that case.
                if (this && networkObject != null)
                {
                    networkObject.SendRPC(RPC_CLIENT_SET_SEWER_GRATE, true, RPCRecievers.All, index,
                        sewerGrate.networkObject.GetNetworkID());
                }
            }
        }
    }

    
    
    /// <summary>
    /// EnterPlayer searches these in order and uses only the first entry whose index matches.
    /// </summary>
    [SerializeField]
    private SewerGrateSceneSpawn[] sceneSpawns;
    /// <summary>
    /// When set, the idle teardown unloads this scene; when empty, it destroys the root network
    /// object instead.
    /// </summary>
    [SerializeField]
    private string sceneAddress;
    
    private WobblyPlayerCharacterTrigger characterArea;
    /// <summary>
    /// The last time the area held or received a player; it drives the 10 second teardown.
    /// </summary>
    private float time;

    [SerializeField, EventRef]
    private string deathOneshot;
    
    private Dictionary<Vector2Int, WorldKeepChunkLoadedLock> keepChunksLoaded;
}
