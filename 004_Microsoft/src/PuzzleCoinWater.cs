/*
 * Fades out a water visual on every peer and then removes it from the network. The server calls
 * StopFlowingWater, which broadcasts the fade time, runs the fade locally and schedules the
 * object's network destroy 0.2 s after the fade ends. Each client runs the same fade when the RPC
 * arrives. The fade stops the particles and lowers a shader alpha from 1 to 0.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(GUIDComponent))]
public class PuzzleCoinWater : HawkNetworkBehaviour
{
    [SerializeField]
    private MeshRenderer[] waterRenderers;
    [SerializeField]
    private string shaderAlphaPropertyName;
    [SerializeField]
    private BaseParticle[] particles;

    private byte RPC_CLIENT_STOP_FLOWING_WATER;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_STOP_FLOWING_WATER = networkObject.RegisterRPC(ClientStopFlowingWater);
    }

    /// <summary>
    /// function to be called by the server to stop flowing water
    /// </summary>
    /// <param name="hideTime"></param>
    public void StopFlowingWater(float hideTime)
    {
        // Calls on clients do nothing; only the server starts the fade and the destroy.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_STOP_FLOWING_WATER, true, RPCRecievers.All, hideTime);
        Hide_Internal(hideTime);
        // Destroy waits 0.2 s beyond the fade. Example: a 2 s fade is removed at 2.2 s.
        networkObject.Destroy(hideTime + 0.2f);
    }

    private void Hide_Internal(float hideTime)
    {
        StartCoroutine(HideWater_Internal(hideTime));
    }

    private IEnumerator HideWater_Internal(float hideTime)
    {
        float time = Time.time;
        float percentage = 0;

        List<Material> materials = new();
        for (int i = 0; i < waterRenderers.Length; ++i)
        {
            if (waterRenderers[i])
            {
                // Reading Renderer.material gives each renderer its own material instance, so
                // shared materials elsewhere keep their alpha.
                materials.Add(waterRenderers[i].material);
            }
        }

        for (int i = 0; i < particles.Length; ++i)
        {
            if (particles[i])
            {
                particles[i].Stop();
            }
        }

        while (percentage <= 1f)
        {
            yield return null;
            // Example: with hideTime 2, after 1 s the alpha is 0.5; the loop ends once the ratio
            // passes 1, after one last write slightly below 0.
            percentage = (Time.time - time) / hideTime;
            for (int i = 0; i < materials.Count; ++i)
            {
                materials[i].SetFloat(shaderAlphaPropertyName, 1f - percentage);
            }
        }
    }

    #region rpc

    private void ClientStopFlowingWater(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already ran its fade inside StopFlowingWater, so it skips its own broadcast.
        if (networkObject.IsServer())
        {
            return;
        }

        // Reads the fade time written by StopFlowingWater.
        Hide_Internal(reader.ReadSingle());
    }

    #endregion
}
