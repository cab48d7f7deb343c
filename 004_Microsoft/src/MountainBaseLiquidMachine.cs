/*
 * A machine that lets players pick one of three science liquids with a lever and then fills
 * arriving containers with it. The lever's pull amount moves an indicator and chooses the liquid.
 * The choice is shown on a screen mesh with a sound, and SetSelectedScience replicates it from
 * server to clients. When a container arrives and no fill is running, the machine sets the
 * container's liquid and colour and broadcasts a particle play. A coroutine then waits out the
 * particle's duration while the container fills. IsDone reports idle exactly when that coroutine
 * reference is null.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Per-liquid configuration, looked up by scienceLiquid with Array.Find, so the first matching
/// entry wins.
/// </summary>
[System.Serializable]
public class ScienceLiquidData
{
    public ScienceLiquid scienceLiquid;
    public BaseParticle baseParticle;
    public Color liquidColor;
    public Mesh displayMesh;
}

public class MountainBaseLiquidMachine : MountainBaseScienceMachineBit
{
    [SerializeField] private ScienceLiquidData[] liquidDatas;
    [SerializeField] private MeshFilter screenMeshFilter;
    [SerializeField] private Transform indicatorTransform;
    [SerializeField] private Transform startIndicatorTransform;
    [SerializeField] private Transform endIndicatorTransform;
    [SerializeField] private LeverBox leverBox;
    [SerializeField, EventRef] private string screenChangeSound;


    byte RPC_CLIENT_PLAY_STAGE;
    byte RPC_CLIENT_SET_SELECTED;
    ScienceLiquid selectedLiquid;
    /// <summary>
    /// Non-null while a fill is running; IsDone and Arrive use it to reject overlapping fills.
    /// </summary>
    Coroutine coroutine;
    Vector3 levelBoxStart;

    protected override void Awake()
    {
        base.Awake();

        // Lever changes drive the selection from Awake on, on whichever peer raises the event.
        leverBox.onPullAmountChanged += OnPullAmountChanged;
    }

    protected override void Start()
    {
        base.Start();

        // Shows the initial selection (the enum's default value) at Start, which also plays the
        // screen-change sound.
        SetSelectedScience_Internal(selectedLiquid);
    }

    void OnPullAmountChanged(float amount)
    {
        // Moves the indicator linearly from start to end by the 0-to-1 pull amount.
        indicatorTransform.position = Vector3.Lerp(startIndicatorTransform.position, endIndicatorTransform.position, amount);
        ScienceLiquid newScienceLiquid;
        // Example: 0.2 gives Orange, 0.5 gives Purple and 0.9 gives Red; exactly 0.33 gives Orange
        // because the first branch is tested first.
        if(amount <= 0.33f)
        {
            newScienceLiquid = ScienceLiquid.Orange;
        }
        else if(amount >= 0.33f && amount <= 0.66f)
        {
            newScienceLiquid = ScienceLiquid.Purple;
        }
        else
        {
            newScienceLiquid = ScienceLiquid.Red;
        }

        // Re-applying the same liquid is skipped, so the screen sound plays only when the band
        // changes.
        if (selectedLiquid != newScienceLiquid)
        {
            SetSelectedScience_Internal(newScienceLiquid);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_STAGE = networkObject.RegisterRPC(ClientPlayStage);
        RPC_CLIENT_SET_SELECTED = networkObject.RegisterRPC(ClientSetSelected);
    }

    public override void Arrive(MountainBaseScienceLargeContainer container)
    {
        // An arrival during a running fill is ignored entirely, and the container gets no liquid.
        if (!IsDone())
        {
            return;
        }

        container.SetScienceLiquid(selectedLiquid);
        coroutine = StartCoroutine(WaitTillFilled(container));
    }

    /// <summary>
    /// Timing example: a particle whose longest duration is 3 s waits 0.5 s, starts a 2.5 s fill at
    /// a 1/3 rate argument, then waits 2.5 s. With no matching data or no particle, it finishes
    /// after one frame.
    /// </summary>
    IEnumerator WaitTillFilled(MountainBaseScienceLargeContainer container)
    {
        // Sent before the data lookup, so every peer, server included, plays the liquid's
        // particle.
        networkObject.SendRPC(RPC_CLIENT_PLAY_STAGE, RPCRecievers.All, (byte)selectedLiquid);
        
        if (liquidDatas != null)
        {
            ScienceLiquidData scienceLiquidData = Array.Find(liquidDatas, x => x.scienceLiquid == selectedLiquid);
            if (scienceLiquidData != null)
            {
                container.SetColor(scienceLiquidData.liquidColor);
                
                BaseParticle particle = scienceLiquidData.baseParticle;
                if (particle)
                {
                    float timeInSeconds = particle.GetLongestDuration();
                    yield return new WaitForSeconds(0.5f);

                    container.SetFilled(true, timeInSeconds - 0.5f, 1.0f / 3.0f);
                    yield return new WaitForSeconds(timeInSeconds - 0.5f);
                }
            }
        }
        yield return null;
        // Clearing the reference marks the machine done for IsDone and the next Arrive.
        coroutine = null;
    }

    void ClientPlayStage(HawkNetReader reader, HawkRPCInfo info)
    {
        // The liquid travels as a byte, matching the cast in WaitTillFilled.
        ScienceLiquid playLiquid = (ScienceLiquid)reader.ReadByte();

        if (liquidDatas != null)
        {
            ScienceLiquidData scienceLiquidData = Array.Find(liquidDatas, x => x.scienceLiquid == playLiquid);
            if (scienceLiquidData != null && scienceLiquidData.baseParticle)
            {
                scienceLiquidData.baseParticle.Play();
            }
        }
    }

    void ClientSetSelected(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the selection in SetSelectedScience before sending.
        if (networkObject.IsServer())
        {
            return;
        }

        SetSelectedScience_Internal((ScienceLiquid)reader.ReadByte());
    }

    /// <summary>
    /// Server-only. An unchanged selection sends nothing. Otherwise it tells the other peers, then
    /// applies the selection locally.
    /// </summary>
    public void SetSelectedScience(ScienceLiquid selectedLiquid)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (this.selectedLiquid == selectedLiquid)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_SET_SELECTED, true, RPCRecievers.Others, (byte)selectedLiquid);
        SetSelectedScience_Internal(selectedLiquid);
    }

    /// <summary>
    /// Sets the field even without a screen. The sound plays whenever a screen exists, even if no
    /// data entry matches.
    /// </summary>
    void SetSelectedScience_Internal(ScienceLiquid selectedLiquid)
    {
        this.selectedLiquid = selectedLiquid;
        if (screenMeshFilter)
        {
            ScienceLiquidData scienceLiquidData = Array.Find(liquidDatas, x => x.scienceLiquid == selectedLiquid);
            if (scienceLiquidData != null)
            {
                screenMeshFilter.sharedMesh = scienceLiquidData.displayMesh;
            }

            RuntimeManager.PlayOneShot(screenChangeSound, screenMeshFilter.transform.position);
        }
    }

    public override bool IsDone()
    {
        return coroutine == null;
    }
}
