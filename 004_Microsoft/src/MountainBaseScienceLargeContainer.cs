/*
 * Keeps the container's vegetable, liquid, colour and fill level and shows them. Each setter
 * changes the local state, updates the visuals and, on the server, sends the whole contents to the
 * other peers in one RPC. ClientSetContents reads those fields back and runs the same apply steps.
 * Every fill change goes through StartFill, which either snaps the level or animates it in a
 * coroutine; targetFill keeps the goal, so a send made mid-animation carries the end level.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// The big container that rides the science machine's belt: its stations put a vegetable and a
/// liquid in it, colour it and fill it step by step. The server sets its contents; the clients
/// get them and show the matching meshes, colour and fill level.
/// </summary>
public class MountainBaseScienceLargeContainer : HawkNetworkBehaviour
{
    [SerializeField]
    private ScienceVegitableMeshData[] vegitableMeshes = new ScienceVegitableMeshData[0];

    [SerializeField]
    private ScienceLiquidMeshData[] liquidMeshes = new ScienceLiquidMeshData[0];

    [SerializeField]
    private MeshFilter vegitableMeshFilter;

    [SerializeField]
    private MeshFilter liquidMeshFilter;

    [SerializeField]
    private Renderer liquidRenderer;

    [SerializeField]
    private Transform fillTransform;

    private byte RPC_CLIENT_SET_CONTENTS;

    private SciencePackage sciencePackage;
    private Color color = Color.white;
    private float fillAmount;
    private float targetFill;
    private Coroutine fillCoroutine;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_CONTENTS = networkObject.RegisterRPC(ClientSetContents, RPCValidateMask.Server);
    }

    public void SetScienceVegitable(ScienceVegitable scienceVegitable)
    {
        sciencePackage.scienceVegitable = scienceVegitable;
        ApplyMeshes();
        ServerSendContents(0.0f);
    }

    public void SetScienceLiquid(ScienceLiquid scienceLiquid)
    {
        sciencePackage.scienceLiquid = scienceLiquid;
        ApplyMeshes();
        ServerSendContents(0.0f);
    }

    public void SetColor(Color color)
    {
        this.color = color;
        ApplyColor();
        ServerSendContents(0.0f);
    }

    /// <summary>
    /// Fills (or empties) the container by amount over the given seconds; the fill level stays
    /// between 0 and 1.
    /// </summary>
    public void SetFilled(bool bFilled, float timeInSeconds, float amount)
    {
        // The step is taken from the current level, not from the previous target: with fillAmount
        // 0.8 and amount 0.5, filling targets Clamp01(1.3) = 1 and emptying targets 0.3; during an
        // animation it starts from the partly filled level.
        float target = Mathf.Clamp01(fillAmount + (bFilled ? amount : -amount));
        StartFill(target, timeInSeconds);
        ServerSendContents(timeInSeconds);
    }

    public SciencePackage GetSciencePackage()
    {
        return sciencePackage;
    }

    public Color GetColor()
    {
        return color;
    }

    public float GetFillAmount()
    {
        return fillAmount;
    }

    private void ServerSendContents(float fillSeconds)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            // Sends targetFill rather than fillAmount, so receivers get the end level; setters
            // that pass 0 seconds make receivers snap to it even while the server still animates.
            networkObject.SendRPC(RPC_CLIENT_SET_CONTENTS, true, RPCRecievers.OthersBuffered, sciencePackage, color, targetFill, fillSeconds);
        }
    }

    private void ClientSetContents(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads in the exact order ServerSendContents writes: package, colour, target fill,
        // seconds.
        sciencePackage = reader.ReadHawkMessage<SciencePackage>();
        color = reader.ReadColor();
        float target = reader.ReadSingle();
        float seconds = reader.ReadSingle();

        ApplyMeshes();
        ApplyColor();
        StartFill(target, seconds);
    }

    private void StartFill(float target, float timeInSeconds)
    {
        targetFill = target;
        if (fillCoroutine != null)
        {
            StopCoroutine(fillCoroutine);
            fillCoroutine = null;
        }

        // A coroutine cannot run on an inactive object, so an inactive container, like a zero or
        // negative duration, takes the target at once.
        if (timeInSeconds <= 0.0f || !gameObject.activeInHierarchy)
        {
            fillAmount = target;
            ApplyFill();
            return;
        }
        fillCoroutine = StartCoroutine(Fill(target, timeInSeconds));
    }

    private IEnumerator Fill(float target, float timeInSeconds)
    {
        float start = fillAmount;
        float time = 0.0f;
        // Time only advances after the first yield, so the level moves from the next frame on;
        // Lerp clamps its fraction, so the last frame lands exactly on target. E.g. 0 to 1 over 2
        // s at 0.5 s frames gives 0.25, 0.5, 0.75, 1.
        while (time < timeInSeconds)
        {
            yield return null;
            time += Time.deltaTime;
            fillAmount = Mathf.Lerp(start, target, time / timeInSeconds);
            ApplyFill();
        }
        fillCoroutine = null;
    }

    private void ApplyMeshes()
    {
        if (vegitableMeshFilter)
        {
            // No break: if several entries match, the last one's mesh wins; with no match the
            // filter keeps its current mesh.
            for (int i = 0; i < vegitableMeshes.Length; i++)
            {
                if (vegitableMeshes[i].science == sciencePackage.scienceVegitable)
                {
                    vegitableMeshFilter.sharedMesh = vegitableMeshes[i].mesh;
                }
            }
        }
        if (liquidMeshFilter)
        {
            for (int i = 0; i < liquidMeshes.Length; i++)
            {
                if (liquidMeshes[i].science == sciencePackage.scienceLiquid)
                {
                    liquidMeshFilter.sharedMesh = liquidMeshes[i].mesh;
                }
            }
        }
    }

    private void ApplyColor()
    {
        if (liquidRenderer && liquidRenderer.material)
        {
            liquidRenderer.material.color = color;
        }
    }

    private void ApplyFill()
    {
        if (fillTransform)
        {
            Vector3 scale = fillTransform.localScale;
            // The level is shown as the y scale of fillTransform, so 0 flattens it and 1 is its
            // full height.
            scale.y = fillAmount;
            fillTransform.localScale = scale;
        }
    }
}
