/*
 * Keeps the day/night time in step across the network. Every 0.2 seconds the server samples the
 * day number and time of day. When players are connected, it serializes them on a thread and sends
 * them unreliably to the other peers. Clients store the received packet and apply the day number
 * at once. Each frame they then ease their local time of day toward the received angle.
 */
using System;
using HawkNetworking;
using UnityEngine;
public class DayNightCycleNetwork : MonoBehaviour
{
    private const float NetworkUpdateInterval = 0.2f;
    private byte RPC_CLIENT_INFORMATION_UPDATE;
	private DayNightCycle dayNightCycle;
	private float time;
    private DayNightCyclePacket dayNightCyclePacket;
    private HawkNetworkObject networkObject;
    /// <summary>
    /// Cached once in Awake so each send reuses one delegate instead of converting the method group
    /// again.
    /// </summary>
    private OnThreadSerialized onThreadSerialized;
	private void Awake()
	{
		dayNightCycle = GetComponent<DayNightCycle>();
		dayNightCycle.networkStart.AddCallback(NetworkStart);
        dayNightCycle.registerRPCs.AddCallback(RegisterRPCs);
        
        onThreadSerialized = OnThreadSerializedCallback;
	}

    private void NetworkStart(HawkNetworkObject networkObject)
    {
		this.networkObject = networkObject;
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_INFORMATION_UPDATE = networkObject.RegisterRPC(ClientInformationUpdate);
    }

	private void Update()
	{
		if (!dayNightCycle || !dayNightCycle.enabled) return;
		if (networkObject == null) return;
        if (networkObject.IsServer())
        {
            // time holds the moment of the last sample, so samples and sends happen at most once
            // per 0.2 seconds, whatever the frame rate.
            if (Time.time - time >= NetworkUpdateInterval)
            {
	            time = Time.time;
	            dayNightCyclePacket.dayNum = dayNightCycle.GetDayNum();
	            dayNightCyclePacket.timeOfDay = dayNightCycle.GetTimeOfDay();
	            if (networkObject.GetNetworkManager().HasPlayersConnected())
	            {
		            dayNightCyclePacket.SerializeThread(onThreadSerialized);
	            }
            }
        }
        else
        {
            // LerpAngle takes the short way around the circle and covers a deltaTime share of the
            // gap, so 350 toward 10 at t=0.5 yields 360; the result therefore goes through
            // Clamp0360.
            float timeOfDay = Mathf.LerpAngle(dayNightCycle.GetTimeOfDay(), dayNightCyclePacket.timeOfDay, Time.deltaTime);
            timeOfDay = HawkMathUtils.Clamp0360(timeOfDay);
            dayNightCycle.UpdateTimeOfDay(timeOfDay);
        }
	}

    private void OnThreadSerializedCallback(ArraySegment<byte> data)
    {
        networkObject.SendRPCUnreliable(RPC_CLIENT_INFORMATION_UPDATE, RPCRecievers.Others, data);
    }

    public void ClientInformationUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        dayNightCyclePacket = reader.ReadBytesAndSize().Deserialize<DayNightCyclePacket>();
        if (dayNightCycle) dayNightCycle.SetDayNum(dayNightCyclePacket.dayNum);
    }
}
