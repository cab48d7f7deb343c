/*
 * Shows a material chosen by the server on a mesh and feeds the same index to a sound. The server
 * applies the index, then sends it in a buffered RPC that clients apply. Each peer loads the
 * Addressable material asynchronously, releasing the previous handle first. It also sets the
 * "Environment" parameter of a sound emitter looked up by GUID, registering a callback when that
 * emitter is not yet present.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class GreenScreen : HawkNetworkBehaviour
{
    [SerializeField]
    private AssetReferenceT<Material>[] materialReferences;
    [SerializeField]
    private MeshRenderer meshRenderer;

    private byte RPC_CLIENT_SET_MATERIAL_INDEX;
    [SerializeField]
    private string wobblySoundEmitterGUIDStr;
    AsyncOperationHandle<Material> handle;
    /// <summary>
    /// The last index applied; it also becomes the sound parameter and defaults to 0.
    /// </summary>
    byte currentIndex = 0;
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_MATERIAL_INDEX = networkObject.RegisterRPC(ClientSetMaterialIndex);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Applies the starting index to the sound emitter before any material change happens.
        UpdateWobblySoundEmitterIndex();
    } 
    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Releases the loaded material so the Addressables handle does not outlive the component.
        if (handle.IsValid())
        {
            Addressables.Release(handle);
        }
    }
    public void SetMaterialIndex(byte index)
    {
        if(networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        SetMaterialIndex_Internal(index);
        // The server has already applied the index, and ClientSetMaterialIndex returns early on
        // the server, so the server does not apply it twice.
        networkObject.SendRPC(RPC_CLIENT_SET_MATERIAL_INDEX, true, RPCRecievers.All, index);
    }

    private void SetMaterialIndex_Internal(byte index)
    {
        if (materialReferences == null)
        {
            return;
        }
        currentIndex = index;
        // The previous material is released before a new load starts, so at most one handle is
        // held.
        if (handle.IsValid())
        {
            Addressables.Release(handle);
            handle = new AsyncOperationHandle<Material>();
        }
        // An index past the array end releases the old handle without loading a new one, so the
        // renderer keeps its last material while currentIndex and the sound still take the new
        // value.
        if (index >= 0 && index < materialReferences.Length)
        {
            handle = Addressables.LoadAssetAsync<Material>(materialReferences[index]);
            handle.Completed += LoadedMaterial;
        }
        UpdateWobblySoundEmitterIndex();
    }
   

    private void LoadedMaterial(AsyncOperationHandle<Material> handle)
    {
        // The load completes later, so the component or renderer may already be destroyed; Unity
        // objects compare false once destroyed.
        if(handle.Status == AsyncOperationStatus.Succeeded && this && meshRenderer)
        {
            meshRenderer.sharedMaterial = handle.Result;
        }
    }

    
    private void UpdateWobblySoundEmitterIndex()
    {
        if (UnitySingleton<GUIDComponentManager>.Instance && Guid.TryParse(wobblySoundEmitterGUIDStr, out Guid guid))
        {
            GUIDComponent comp = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if (comp)
            {
                OnSoundEmitterAssigned(comp);
            }
            else
            {
                // Removing before adding keeps a single registration when this method runs more
                // than once.
                UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(guid, OnSoundEmitterAssigned);
                UnitySingleton<GUIDComponentManager>.GetRawInstance().AddAssignedCallback(guid, OnSoundEmitterAssigned);
            }
        }
    }

    private void OnSoundEmitterAssigned(GUIDComponent component)
    {
        if (Guid.TryParse(wobblySoundEmitterGUIDStr, out Guid guid))
        {
            if (UnitySingleton<GUIDComponentManager>.Instance)
            {
                // The callback is needed only once, so it unregisters itself when the emitter
                // appears.
                UnitySingleton<GUIDComponentManager>.GetRawInstance().RemoveAssignedCallback(guid, OnSoundEmitterAssigned);
            }
        }
        WobblySoundEmitter wobblySound = component.GetComponent<WobblySoundEmitter>();
        if (wobblySound)
        {
            // Unsubscribing first prevents a double subscription when the emitter is assigned
            // again.
            wobblySound.onPlay -= OnSoundEmitterPlay;
            wobblySound.onPlay += OnSoundEmitterPlay;
            // Applied immediately as well, in case the emitter is already playing.
            OnSoundEmitterPlay(wobblySound);
        }
    }

    private void OnSoundEmitterPlay(WobblySoundEmitter soundEmitter)
    {
        FMOD.Studio.EventInstance eventInstance = soundEmitter.GetEventInstance();
        if (eventInstance.isValid())
        {
            // Runs every time the emitter plays, so the parameter always matches currentIndex.
            eventInstance.setParameterByName("Environment", currentIndex, false);

        }
    }

    private void ClientSetMaterialIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server applied the index in SetMaterialIndex before sending.
        if(networkObject.IsServer())
        {
            return;
        }
        SetMaterialIndex_Internal(reader.ReadByte());

    }
}
