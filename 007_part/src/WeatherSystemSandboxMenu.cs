/*
 * Lets a sandbox player pick the weather. The client sends its player controller's network ID and
 * a weather index to the server. The server checks that the sender owns that controller and has
 * sandbox enabled, then passes the index to a WeatherSystem on the same object. The serialized
 * entries pair localized titles with indices for a menu to list.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;
using static HawkNetworking.HawkNetworkObject;

[System.Serializable]
public class WeatherSystemSandboxMenuData
{
    public LocalizedString title;
    public int weatherIndex;
}
public class WeatherSystemSandboxMenu : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Holds the ID returned by RegisterRPC and is only meaningful after RegisterRPCs has run.
    /// </summary>
    byte RPC_SERVER_SET_WEATHER;

    [SerializeField]
    private WeatherSystemSandboxMenuData[] menuDatas;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_SET_WEATHER = networkObject.RegisterRPC(ServerSetWeather);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void ClientSetWeatherIndex(PlayerController playerController, int weatherIndex)
    {
        if (networkObject == null)
        {
            return;
        }

        // Argument order must match ServerSetWeather: the network ID, then the index, which is
        // read as an Int32.
        object[] args = new object[]
        {
            playerController.networkObject.GetNetworkID(),
            weatherIndex
        };

        networkObject.SendRPC(RPC_SERVER_SET_WEATHER, RPCRecievers.Server, args);
    }

    void ServerSetWeather(HawkNetReader reader, HawkRPCInfo info)
    {
        // The handler acts only on the server; elsewhere the message is ignored.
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
                WeatherSystem weatherSystem = GetComponent<WeatherSystem>();
                if (weatherSystem)
                {
                    // The index is read after the checks, as the second value of the message.
                    int weatherIndex = reader.ReadInt32();
                    weatherSystem.ServerSetWeatherByIndex(weatherIndex);
                }
            }
        }
    }

    public WeatherSystemSandboxMenuData[] GetMenuDatas()
    {
        return menuDatas;
    }
}
