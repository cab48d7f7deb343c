/*
 * Lets a sandbox player change the time of day. The client sends its player controller's network
 * ID and a chosen time to the server. The server checks that the sender owns that controller and
 * has sandbox enabled, then passes the time to a DayNightCycle on the same object. The serialized
 * entries supply the preset titles and times for a menu to list, and the RPC ID must be registered
 * before any send.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;
using static HawkNetworking.HawkNetworkObject;

[System.Serializable]
public class DayNightCycleSandboxMenuData
{
    public LocalizedString title;
    [DayNightCycleTime]
    public float timeOfDay;
}

public class DayNightCycleSandboxMenu : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Holds the ID returned by RegisterRPC and is only meaningful after RegisterRPCs has run.
    /// </summary>
    byte RPC_SERVER_SET_TIME;

    [SerializeField]
    private DayNightCycleSandboxMenuData[] menuDatas;
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_SET_TIME = networkObject.RegisterRPC(ServerSetTime);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void ClientSetTimeOfDay(PlayerController playerController, float timeOfDay)
    {
        if (networkObject == null)
        {
            return;
        }

        // Argument order must match the reads in ServerSetTime: the network ID first, then the
        // time.
        object[] args = new object[] 
        {
            playerController.networkObject.GetNetworkID(),
            timeOfDay
        };

        networkObject.SendRPC(RPC_SERVER_SET_TIME, RPCRecievers.Server, args);
    }

    void ServerSetTime(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            ModdablePlayerController moddablePlayerController = playerController as ModdablePlayerController;
            if (moddablePlayerController && moddablePlayerController.IsSandboxEnabled())
            {
                DayNightCycle dayNightCycle = GetComponent<DayNightCycle>();
                if (dayNightCycle)
                {
                    // The time is read only after the checks pass, as the second value of the
                    // message.
                    float timeOfDay = reader.ReadSingle();
                    dayNightCycle.SetTimeOfDay(timeOfDay);
                }
            }
        }
    }

    public DayNightCycleSandboxMenuData[] GetMenuDatas()
    {
        return menuDatas;
    }
}
