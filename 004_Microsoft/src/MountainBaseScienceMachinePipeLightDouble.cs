/*
 * Pipe light with two material slots on one renderer, one for the green lamp and one for the red.
 * The server broadcasts a state and then an automatic Off after resetSeconds, restarting the timer
 * on each call. Every peer turns both light objects off and then lights only the slot and object
 * for the chosen state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HawkNetworking;


public class MountainBaseScienceMachinePipeLightDouble : HawkNetworkBehaviour, IMountainBaseScienceMachinePipeLight
{
    private byte RPC_CLIENT_SET_PIPE_LIGHT;

    
    [SerializeField] private MeshRenderer meshRenderer;
    [SerializeField] private int materialIndex_Green;
    [SerializeField] private int materialIndex_Red;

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

    /// <summary>
    /// Calling again before the timer ends cancels the old reset, so Off is sent resetSeconds after
    /// the latest call only.
    /// </summary>
    public void ServerSetLight(ScienceMachinePipeLight pipeLight, float resetSeconds = 1.0f)
    {
        if (networkObject == null || !networkObject.IsServer()) {  return;  }

        networkObject.SendRPC(RPC_CLIENT_SET_PIPE_LIGHT, RPCRecievers.All, (byte)pipeLight);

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

        // Light objects are cleared before the switch, so an unrecognised value still leaves both
        // of them off.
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
            // Values other than the three states leave the materials as they were.
            default:
                return;
            case ScienceMachinePipeLight.Off:
                
                // Off writes the off material into both slots; the early return and the following
                // break end the method the same way.
                if (meshRenderer)
                {
                    // The array is a copy of the renderer's materials and must be assigned back to
                    // change them.
                    Material[] sharedMaterials = meshRenderer.sharedMaterials;

                    sharedMaterials[materialIndex_Green] = offMaterial;
                    sharedMaterials[materialIndex_Red] = offMaterial;

                    meshRenderer.sharedMaterials = sharedMaterials;

                    return;
                }
                break;
            case ScienceMachinePipeLight.Red:
                if (redLightGameObject)
                {
                    redLightGameObject.SetActive(true);
                }

                // Red lights the red slot and sets the green slot off, so a red state never shows
                // green.
                if (meshRenderer)
                {
                    Material[] sharedMaterials = meshRenderer.sharedMaterials;

                    sharedMaterials[materialIndex_Green] = offMaterial;
                    sharedMaterials[materialIndex_Red] = redMaterial;

                    meshRenderer.sharedMaterials = sharedMaterials;

                    return;
                }
                break;
            case ScienceMachinePipeLight.Green:
                if (greenLightGameObject)
                {
                    greenLightGameObject.SetActive(true);
                }

                // Green mirrors Red with the slots swapped.
                if (meshRenderer)
                {
                    Material[] sharedMaterials = meshRenderer.sharedMaterials;

                    sharedMaterials[materialIndex_Green] = greenMaterial;
                    sharedMaterials[materialIndex_Red] = offMaterial;

                    meshRenderer.sharedMaterials = sharedMaterials;
                }

                break;
        }
    }
}
