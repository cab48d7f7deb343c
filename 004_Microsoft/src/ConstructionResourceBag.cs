/*
 * Steps a resource bag through its meshes on every peer. Each server call to
 * ServerNextResourceMesh shows the next mesh and plays a particle effect. Once every mesh has been
 * shown, the next call raises onSuccessfullyEmpied and vanishes the bag. With 2 meshes, calls 1
 * and 2 show meshes 0 and 1, and call 3 empties it.
 */
using FMODUnity;
using HawkNetworking;
using System;
using UnityEngine;

public class ConstructionResourceBag : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_MESH_INDEX;

    public const int MaxUses = 2;

    [SerializeField]
    private Mesh[] nextMeshes;

    [SerializeField]
    private BaseParticle nextMeshParticlePrefab;

    [SerializeField]
    private Transform nextMeshParticleTransform;

    public Action<ConstructionResourceBag> onSuccessfullyEmpied;

    /// <summary>
    /// Index of the mesh the next call will show; only the server advances it, clients just receive
    /// the index.
    /// </summary>
    private byte nextMeshIndex = 0;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_MESH_INDEX = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientSetMeshIndex));
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void ServerNextResourceMesh()
    {
        if (networkObject == null ||
            networkObject.IsServer() == false)
        {
            return;
        }

        if (nextMeshes == null || nextMeshIndex >= nextMeshes.Length)
        {
            onSuccessfullyEmpied?.Invoke(this);
            VanishComponent.VanishAndDestroy(gameObject);
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_MESH_INDEX, true, RPCRecievers.All, nextMeshIndex);
        SetMeshIndex_Internal(nextMeshIndex);
        nextMeshIndex++;
    }

    private void ClientSetMeshIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the index in ServerNextResourceMesh, so it ignores its own
        // broadcast.
        if (networkObject.IsServer())
        {
            return;
        }

        var meshIndex = reader.ReadByte();
        
        SetMeshIndex_Internal(meshIndex);
    }

    private void SetMeshIndex_Internal(byte meshIndex)
    {
        var meshFilter = GetComponent<MeshFilter>();
        // meshIndex is used unchecked here; the server only sends indexes below nextMeshes.Length.
        if (meshFilter && nextMeshes != null && nextMeshes.Length > 0)
        {
            meshFilter.sharedMesh = nextMeshes[meshIndex];
        }

        if (nextMeshParticleTransform && nextMeshParticlePrefab)
        {
            var particles = UnitySingleton<ParticleManager>.Instance;
            particles.PopPlayPush(nextMeshParticlePrefab, nextMeshParticleTransform.position, nextMeshParticleTransform.rotation, 1f, SoundRoom.None);
        }
    }
}
