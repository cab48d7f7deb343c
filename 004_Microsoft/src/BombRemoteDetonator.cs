/*
 * A detonator station that spawns bombs on a spawn button and explodes them on an explode button;
 * the buttons are wired up only on the server. It tracks the objects registered in
 * GUIDComponentManager under this object's own GUID. Assign and unassign callbacks, added in
 * NetworkStart and removed in OnDestroy, recount that group. When the count changes, the server
 * sends it as a buffered RPC that shows and hides per-spawn and ready-state objects on every peer,
 * and it refreshes both buttons. Exploding plays a warning sound on all peers, then after one
 * second calls Explode on each Bomb in the group.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;
using FMODUnity;

public class BombRemoteDetonator : HawkNetworking.HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_SPAWNED_COUNT;
    private byte RPC_CLIENT_PROP_SPAWNED;
    private byte RPC_CLIENT_PLAY_PRE_EXPLODE;

    [SerializeField]
    private DynamicObjectLimitSpawner limitSpawner;
    [SerializeField]
    private HawkNetworking.HawkNetworkBehaviour[] bombPrefabs;
    [SerializeField]
    private BaseParticle vanishParticlePrefab;
    [SerializeField]
    private Transform[] spawnTransforms;
    [SerializeField]
    private GameObject[] showPerSpawn;
    [SerializeField]
    private GameObject[] hidePerSpawn;
    [SerializeField]
    private GameObject[] showWhenDetonatorIsReady;
    [SerializeField]
    private GameObject[] hideWhenDetonatorIsReady;
    [SerializeField]
    private TouchButtonSet explodeButton;
    [SerializeField]
    private TouchButtonSet spawnButton;
    [SerializeField, EventRef]
    private string preExplodeSound = "event:/Objects/ConstructionJob/Objects_TntMachine_Detonate";

    /// <summary>
    /// Key of the tracked group in GUIDComponentManager; it keeps its default value when there is
    /// no GUIDComponent.
    /// </summary>
    System.Guid guid;
    /// <summary>
    /// Last count sent. Because it starts at 0, a count of 0 sends no RPC and leaves the buttons as
    /// they are.
    /// </summary>
    int previousCount;

    #region HawkNetworkBehaviour
    #region RegisterRPCs
    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SPAWNED_COUNT = networkObject.RegisterRPC(ClientSetSpawnedCount);
        RPC_CLIENT_PROP_SPAWNED = networkObject.RegisterRPC(ClientPropSpawned);
        RPC_CLIENT_PLAY_PRE_EXPLODE = networkObject.RegisterRPC(ClientPlayPreExplode);
    }
    #endregion
    #region NetworkStart
    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        GUIDComponent guidComponent = GetComponent<GUIDComponent>();
        if (guidComponent)
        {
            guid = guidComponent.GetGUID();
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(guid, OnBombAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(guid, OnBombUnassigned);
            ServerUpdateCount();
        }

        if (networkObject.IsServer())
        {
            explodeButton.onButtonPressed.AddListener(OnExplodeButtonPressed);
            spawnButton.onButtonPressed.AddListener(OnSpawnButtonPressed);
        }
    }
    #endregion
    #endregion
    void OnSpawnButtonPressed()
	{
        ServerSpawnBomb();
	}
    void OnExplodeButtonPressed()
	{
        ServerExplodeAllBombs();
	}
    #region
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(guid, OnBombAssigned);
            UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(guid, OnBombUnassigned);
        }
    }
    #endregion

    void OnBombAssigned(GUIDComponent component)
    {
        if (networkObject.IsServer())
        {
            ServerUpdateCount();
        }
    }
    void OnBombUnassigned(GUIDComponent component)
    {
        if (networkObject.IsServer())
        {
            ServerUpdateCount();
        }
    }
    void ServerUpdateCount()
    {
        int count = 0;
        List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guid);
        if (guidComponents != null)
        {
            count = guidComponents.Count;
        }
        // Only a changed count is sent, so repeated callbacks for the same total do nothing.
        if(previousCount != count)
        {
            previousCount = count;
            // Buffered to all so that peers joining later receive the latest count; the value
            // travels as a single byte.
            networkObject.SendRPC(RPC_CLIENT_SET_SPAWNED_COUNT, true, HawkNetworking.RPCRecievers.AllBuffered, (byte)count);
            if (spawnButton)
            {
                spawnButton.SetOn(limitSpawner.IsSpawnable(), true, true);
            }
            if (explodeButton)
            {
                // The explode button turns on only for a count above 1, which is when the client's
                // count minus one is nonzero.
                explodeButton.SetOn(count > 1, true, true);
            }
        }
    }
    Coroutine explodeCoroutine;
    public void ServerExplodeAllBombs()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        // A run already in progress blocks a second press until the coroutine clears this field.
        if(explodeCoroutine != null)
        {
            return;
        }
        explodeCoroutine = StartCoroutine(ServerExplodeCoroutine());
    }
    IEnumerator ServerExplodeCoroutine()
    {
        networkObject.SendRPC(RPC_CLIENT_PLAY_PRE_EXPLODE, HawkNetworking.RPCRecievers.All);
        yield return new WaitForSeconds(1f);
        List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guid);
        if (guidComponents != null)
        {
            foreach (GUIDComponent item in guidComponents)
            {
                // Entries without a Bomb component are skipped.
                Bomb bomb = item.GetComponent<Bomb>();
                if (bomb)
                {
                    bomb.Explode();
                }
            }
        }
        explodeCoroutine = null;
    }
    public void ServerSpawnBomb()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		if(limitSpawner && limitSpawner.IsSpawnable() && spawnTransforms.Length > 0)
        {
            // The spawn point and the prefab are both picked from the frame count. With three
            // spawn points, a press on frame 10 uses spawnTransforms[1]; prefabs cycle the same
            // way using their own length.
            Transform spawnTransform = spawnTransforms[Time.frameCount % spawnTransforms.Length];
            HawkNetworking.HawkNetworkBehaviour prefab = bombPrefabs[Time.frameCount % bombPrefabs.Length];
            if(spawnTransform && prefab)
            {
                limitSpawner.ServerSpawn(prefab.gameObject, (placedObject) => {
                    // Broadcasts the new object's network ID so every peer can play the vanish
                    // particle at its position.
                    networkObject.SendRPC(RPC_CLIENT_PROP_SPAWNED, RPCRecievers.All, placedObject.networkObject.GetNetworkID());
                }, spawnTransform.position, spawnTransform.rotation, null, true, false, false, true);
            }

		}
    }

    #region RPCs

    void ClientSetSpawnedCount(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        // The received count is reduced by one before use. A value of 3 gives 2, which activates
        // showPerSpawn[0] and [1], deactivates hidePerSpawn[0] and [1], and shows the ready
        // objects because 2 is not 0.
        byte count = (byte)(reader.ReadByte() - 1);
        for (int i = 0; i < showPerSpawn.Length; i++)
		{
            showPerSpawn[i].SetActive(i < count);
		}
        for (int i = 0; i < hidePerSpawn.Length; i++)
        {
            hidePerSpawn[i].SetActive(i >= count);
        }
        bool bShowDetonatorReady = count != 0;
		for (int i = 0; i < showWhenDetonatorIsReady.Length; i++)
		{
            showWhenDetonatorIsReady[i].SetActive(bShowDetonatorReady);
		}
        for (int i = 0; i < hideWhenDetonatorIsReady.Length; i++)
        {
            hideWhenDetonatorIsReady[i].SetActive(!bShowDetonatorReady);
        }
    }
    void ClientPropSpawned(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        uint objectID = reader.ReadUInt32();
        // Waits until the spawned object is available on this peer before reading its position.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(objectID, (HawkNetworking.HawkNetworkBehaviour behavour) => {
            if(vanishParticlePrefab)
			{
                UnitySingleton<ParticleManager>.Instance.PopPlayPush(vanishParticlePrefab, behavour.transform.position, behavour.transform.rotation, 1f, SoundRoom.None);

            }
        }));
    }
    void ClientPlayPreExplode(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        if (!string.IsNullOrEmpty(preExplodeSound))
        {
            RuntimeManager.PlayOneShot(preExplodeSound, transform.position);
        }
    }
    #endregion
}
