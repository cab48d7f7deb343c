/*
 * Shows a pipe light as off, red or green. ServerSetLight, on the server only, broadcasts the
 * chosen state to all peers and starts a timer that broadcasts Off after resetSeconds. A new call
 * cancels the pending reset, so the latest state lasts its full time. Each peer applies the state
 * in ClientSetPipeLight by swapping one renderer material and enabling the matching light object.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HawkNetworking;


public class MountainBaseScienceMachinePipeLight : HawkNetworkBehaviour, IMountainBaseScienceMachinePipeLight
{
    private byte RPC_CLIENT_SET_PIPE_LIGHT;

    
    [SerializeField] private MeshRenderer meshRenderer;
    [SerializeField] private int materialIndex;

    [SerializeField] private Material offMaterial;
    [SerializeField] private Material redMaterial;
    [SerializeField] private Material greenMaterial;

    [SerializeField] private GameObject redLightGameObject;
    [SerializeField] private GameObject greenLightGameObject;

    Coroutine resetCoroutine;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_PIPE_LIGHT = networkObject.RegisterRPC(ClientSetPipeLight);
    }

    public void ServerSetLight(ScienceMachinePipeLight pipeLight, float resetSeconds = 1.0f)
    {
        if (networkObject == null || !networkObject.IsServer()) {  return;  }

        networkObject.SendRPC(RPC_CLIENT_SET_PIPE_LIGHT, RPCRecievers.All, (byte)pipeLight);

        // E.g. Red with 1 second, then Green half a second later: the first reset is cancelled and
        // Off arrives 1 second after Green.
        if (resetCoroutine != null)
        {
            StopCoroutine(resetCoroutine);
        }
        
        resetCoroutine = StartCoroutine(CoroutineReset());

        IEnumerator CoroutineReset()
        {
            yield return new WaitForSeconds(resetSeconds);

            networkObject.SendRPC(RPC_CLIENT_SET_PIPE_LIGHT, RPCRecievers.All, (byte)ScienceMachinePipeLight.Off);
        }
    }

    void ClientSetPipeLight(HawkNetReader reader, HawkRPCInfo info)
    {
        ScienceMachinePipeLight pipeLight = (ScienceMachinePipeLight)reader.ReadByte();

        Material newMaterial = null;

        // Both light objects are turned off first, so at most one is on after the switch.
        if (redLightGameObject)
        {
            redLightGameObject.SetActive(false);
        }

        if (greenLightGameObject)
        {
            greenLightGameObject.SetActive(false);
        }

        switch (pipeLight)
        {
            case ScienceMachinePipeLight.Off:
                newMaterial = offMaterial;
                break;
            case ScienceMachinePipeLight.Red:
                if (redLightGameObject)
                {
                    redLightGameObject.SetActive(true);
                }

                newMaterial = redMaterial;
                break;
            case ScienceMachinePipeLight.Green:
                if (greenLightGameObject)
                {
                    greenLightGameObject.SetActive(true);
                }

                newMaterial = greenMaterial;
                break;
        }

        // sharedMaterials returns a copy, so the changed array must be assigned back for the swap
        // to take effect.
        if (meshRenderer)
        {
            Material[] sharedMaterials = meshRenderer.sharedMaterials;
            sharedMaterials[materialIndex] = newMaterial;

            meshRenderer.sharedMaterials = sharedMaterials;
        }
    }

    
}
