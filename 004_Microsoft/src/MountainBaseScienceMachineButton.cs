/*
 * Animates the start button display by sliding a texture offset on this button's own copy of one
 * material. The server runs it locally and tells other peers by RPC, and a running animation
 * blocks any restart until it ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class MountainBaseScienceMachineButton : HawkNetworkSubBehaviour
{
    static int Shader_Foreground_PropertyID = Shader.PropertyToID("_ScienceMachineStartForeground");

    private byte RPC_CLIENT_START_MOVING;

    [SerializeField] private MeshRenderer buttonDisplayRenderer;
    [SerializeField] private int materialIndex;
    Material buttonDisplayMaterial;

    [SerializeField] float seconds = 1.0f;


    Coroutine movingCoroutine;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_START_MOVING = networkObject.RegisterRPC(ClientStartMoving);
    }

    public void StartMoving()
    {
        if (movingCoroutine != null) {  return;  }

        StartMoving_Internal();

        networkObject.SendRPC(RPC_CLIENT_START_MOVING, RPCRecievers.Others);
    }

    void StartMoving_Internal()
    {
        // Checked again because clients enter here directly from the RPC.
        if (movingCoroutine != null) {  return;  }

        // The material at materialIndex is cloned once and put back, so offset changes affect only
        // this renderer and not every object sharing the original.
        if (!buttonDisplayMaterial && buttonDisplayRenderer)
        {
            Material[] materials = buttonDisplayRenderer.sharedMaterials;

            buttonDisplayMaterial = materials[materialIndex] = new Material(materials[materialIndex]);

            buttonDisplayRenderer.sharedMaterials = materials;
        }

        if (buttonDisplayMaterial)
        {
            movingCoroutine = StartCoroutine(Moving());
        }
    }

    

    IEnumerator Moving()
    {
        float currentTime = Time.time;

        float time = 0;

        while (time <= 1)
        {
            yield return null;

            // Progress runs from 0 to just past 1 over seconds, e.g. with seconds 2 the offset is
            // about 0.5 after one second.
            time = (Time.time - currentTime) / seconds;

            buttonDisplayMaterial.SetTextureOffset(Shader_Foreground_PropertyID, new Vector2(time, 0));
        }

        movingCoroutine = null;
    }

    void ClientStartMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already started the animation in StartMoving.
        if (networkObject.IsServer()) {  return;  }

        StartMoving_Internal();
    }
}
