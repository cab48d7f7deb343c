/*
 * Runs a per-player countdown that the server starts or stops and each observer ticks locally.
 * ServerStartCountdown adds MaxSeconds to the given timestep and sends the end timestep.
 * ClientStartStopCountdown replaces any running coroutine. CountdownUpdate reports the whole
 * seconds left through onCountdownChanged whenever that number changes, then a final 0.
 */
using HawkNetworking;
using ModWobblyLife.Network;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WobbleRunPlayerControllerCountdown : ModNetworkSubBehaviour
{
    public const ulong MaxSeconds = 4000;

    private byte RPC_CLIENT_STARTSTOP_COUNTDOWN;

    private Coroutine countdownCoroutine;

    private ulong durationSeconds;

    /// <summary>
    /// Listeners receive this component and the seconds left; it fires from the coroutine on each
    /// change and once with 0 at the end.
    /// </summary>
    public Action<WobbleRunPlayerControllerCountdown, ulong> onCountdownChanged;

    protected override void ModRegisterRPCs(ModNetworkObject modNetworkObject)
    {
        base.ModRegisterRPCs(modNetworkObject);

        RPC_CLIENT_STARTSTOP_COUNTDOWN = modNetworkObject.RegisterRPC(ClientStartStopCountdown);
    }

    protected override void ModNetworkStart(ModNetworkObject modNetworkObject)
    {
        base.ModNetworkStart(modNetworkObject);
    }

    public void ServerStartCountdown(ulong timestep)
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        ulong endTimestep = timestep + MaxSeconds;

        modNetworkObject.SendRPC(RPC_CLIENT_STARTSTOP_COUNTDOWN, ModRPCRecievers.Observers, true, endTimestep);
    }

    public void ServerStopCountdown()
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        modNetworkObject.SendRPC(RPC_CLIENT_STARTSTOP_COUNTDOWN, ModRPCRecievers.Observers, false);
    }

    private IEnumerator CountdownUpdate(ulong endTimestep)
    {
        do
        {
            ulong timestepDelta = endTimestep - HawkNetworkManager.DefaultInstance.GetTimestep();
            // Integer division truncates: 2500 timesteps left reports 2, and 999 left reports 0.
            ulong durationSeconds = timestepDelta / 1000;

            if (durationSeconds != this.durationSeconds)
            {
                this.durationSeconds = durationSeconds;
                // Changed
                onCountdownChanged?.Invoke(this, durationSeconds);
            }

            // Checks once per frame until the network timestep passes the end.
            yield return null;
        } while (HawkNetworkManager.DefaultInstance.GetTimestep() <= endTimestep);

        // Done
        onCountdownChanged?.Invoke(this, 0);
        countdownCoroutine = null;
    }

    private void ClientStartStopCountdown(ModNetworkReader reader, ModRPCInfo info)
    {
        // The old coroutine is stopped first for both start and stop, so only the latest start
        // keeps ticking.
        if (countdownCoroutine != null)
        {
            StopCoroutine(countdownCoroutine);
        }

        bool bIsActive = reader.ReadBoolean();
        if (bIsActive)
        {
            ulong endTimestep = reader.ReadUInt64();
            countdownCoroutine = StartCoroutine(CountdownUpdate(endTimestep));
        }
    }

    public ulong GetDurationSeconds()
    {
        return durationSeconds;
    }
}
