/*
 * Keeps a race timer that the server starts and stops and every observer mirrors. Start sends the
 * start timestep, so clients measure elapsed time against their own network clock. Stop sends the
 * frozen duration, so every copy reports the same final value through GetDuration.
 */
using HawkNetworking;
using ModWobblyLife.Network;

public class WobbleRunPlayerControllerStopWatch : ModNetworkSubBehaviour
{

    private byte RPC_CLIENT_STARTSTOP_STOPWATCH;

    private ulong startTimestep;
    private ulong stopDurationTimestep;


    private bool bIsRunning;

    protected override void ModRegisterRPCs(ModNetworkObject modNetworkObject)
    {
        base.ModRegisterRPCs(modNetworkObject);

        RPC_CLIENT_STARTSTOP_STOPWATCH = modNetworkObject.RegisterRPC(ClientStartStopStopWatch);
    }

    public void ServerStartStopWatch(ulong startTimestep)
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        this.startTimestep = startTimestep;
        modNetworkObject.SendRPC(RPC_CLIENT_STARTSTOP_STOPWATCH, ModRPCRecievers.Observers, true, startTimestep);
        this.bIsRunning = true;
    }

    public void ServerStopStopWatch()
    {
        if (modNetworkObject == null || !modNetworkObject.IsServer())
        {
            return;
        }

        if (!bIsRunning)
        {
            return;
        }

        // The duration is taken before bIsRunning is cleared, since GetDuration only measures
        // elapsed time while running.
        this.stopDurationTimestep = GetDuration();
        modNetworkObject.SendRPC(RPC_CLIENT_STARTSTOP_STOPWATCH, ModRPCRecievers.Observers, false, this.stopDurationTimestep);
        this.bIsRunning = false;
    }

    /// <summary>
    /// Returns duration in milliseconds.
    /// </summary>
    public ulong GetDuration()
    {
        if (bIsRunning)
        {
            ulong currentTimestep = HawkNetworkManager.DefaultInstance.GetTimestep();
            // A start in the future yields 0: with start 5000 and current 4800 it returns 0, and
            // at 5300 it returns 300.
            if (currentTimestep > startTimestep)
            {
                return currentTimestep - startTimestep;
            }
        }
        else
        {
            return this.stopDurationTimestep;
        }

        return 0;
    }

    private void ClientStartStopStopWatch(ModNetworkReader reader, ModRPCInfo info)
    {
        // The bool decides which value follows: a start timestep when running, a final duration
        // when stopped.
        this.bIsRunning = reader.ReadBoolean();
        if (bIsRunning)
        {
            startTimestep = reader.ReadUInt64();
        }
        else
        {
            stopDurationTimestep = reader.ReadUInt64();
        }
    }
}
