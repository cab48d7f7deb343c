/*
 * While running, Update swaps the shared material of each listed renderer between the default and
 * flash materials every interval seconds. SetRunning on the server tells the other clients through
 * an RPC, and each client then times the flashing with its own clock.
 */
using HawkNetworking;
using UnityEngine;

public class FlashLightInterval : HawkNetworkBehaviour
{
    [SerializeField, Range(0.1f, 5f)] float interval = 1f;
    [SerializeField] Material defaultMaterial, flashMaterial;
    [SerializeField] MeshRenderer[] meshRenderers;

    private byte RPC_CLIENT_SET_RUNNING;

    bool bRunning = false;
    float time;

    bool bFlash = false;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_RUNNING = networkObject.RegisterRPC(ClientSetRunning);
    }

    private void Update()
    {
        if (!bRunning)
        {
            return;
        }

        // With interval 1, the material toggles about once a second, checked each frame.
        if (Time.time - time >= interval)
        {
            time = Time.time;

            SetFlash(!bFlash);
        }
    }

    void SetFlash(bool bFlash)
    {
        this.bFlash = bFlash;

        Material material = bFlash ? flashMaterial : defaultMaterial;

        if (material && meshRenderers != null)
        {
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                if (meshRenderers[i])
                {
                    // Assigning sharedMaterial swaps the material asset itself, with no
                    // per-renderer copy.
                    meshRenderers[i].sharedMaterial = material;
                }
            }
        }
    }

    public void SetRunning(bool bRunning)
    {
        // Resetting the timer makes the first toggle come one full interval after starting.
        time = Time.time;

        this.bRunning = bRunning;

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_RUNNING, true, RPCRecievers.Others, bRunning);
        }

        // Stopping always returns the renderers to the default material.
        if (!bRunning)
        {
            SetFlash(false);
        }
    }

    void ClientSetRunning(HawkNetReader reader, HawkRPCInfo info)
    {
        // On a client, IsServer is false, so this call does not send the RPC again.
        SetRunning(reader.ReadBoolean());
    }
}
