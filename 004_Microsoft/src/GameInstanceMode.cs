/*
 * Keeps the game's server type in a static field and keeps clients in step with the server. The
 * server sends the current value to each newly connected non-host player, and to all other
 * connections whenever it changes. Clients apply the received value through the same setter, which
 * then raises onServerTypeGameChanged on both sides.
 */
using HawkNetworking;
using System;
using UnityEngine;

/// <summary>
/// The wire form is a single byte, so server type values must fit in 0 to 255.
/// </summary>
internal struct ServerTypeGameMessage : IHawkMessage
{
    public ServerTypeGame serverType;
    public void Deserialize(HawkNetReader reader)
    {
        serverType = (ServerTypeGame)reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)serverType);
    }
}

[DisallowMultipleComponent]
public class GameInstanceMode : MonoBehaviour
{
    /// <summary>
    /// Static so the chosen type survives this component being disabled or replaced; defaults to
    /// None.
    /// </summary>
    static ServerTypeGame ServerTypeGame = ServerTypeGame.None;
    public static event Action<ServerTypeGame> onServerTypeGameChanged;

    private void OnEnable()
    {
        WobblyNetworkManager.onMessageRecieved += OnMessageRecieved;
        WobblyNetworkManager.onServerPlayerConnected += OnServerPlayerConnected;
    }

    private void OnDisable()
    {
        WobblyNetworkManager.onMessageRecieved -= OnMessageRecieved;
        WobblyNetworkManager.onServerPlayerConnected -= OnServerPlayerConnected;
    }

    private void OnServerPlayerConnected(HawkConnection player)
    {
        // The host is the server itself and already holds the value.
        if(player.IsHost)
        {
            return;
        }

        UpdateClientServerGameType(player);
    }

    private void OnMessageRecieved(HawkConnection sender, int messageid, ArraySegment<byte> data)
    {
        // Only clients apply this message, so a server never overwrites its own value from the
        // network.
        if(messageid == WobblyNetworkMessages.SERVERTYPEGANE_CHANGED && !HawkNetworkManager.DefaultInstance.IsServer())
        {
            ServerTypeGame desierializedTypeGame = data.Deserialize<ServerTypeGameMessage>().serverType;

            SetServerTypeGame(desierializedTypeGame);
        }
    }

    private void OnClientServerTypeGameChanged(ServerTypeGame serverTypeGame)
    {

    }

    private void UpdateClientServerGameType()
    {
        if(HawkNetworkManager.DefaultInstance.IsServer())
        {

            ServerTypeGameMessage message = new ServerTypeGameMessage()
            {
                serverType = ServerTypeGame,
            };

            // Reliable delivery to the other connections.
            HawkNetworkManager.DefaultInstance.HawkSendMessageOthers(HawkDeliveryMethod.Reliable, WobblyNetworkMessages.SERVERTYPEGANE_CHANGED, message.SerializeNonAlloc());
        }
    }

    private void UpdateClientServerGameType(HawkConnection networkingPlayer)
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {

            ServerTypeGameMessage message = new ServerTypeGameMessage()
            {
                serverType = ServerTypeGame,
            };

            // Sends only to the one connection passed in, used for players joining after the value
            // was set.
            HawkNetworkManager.DefaultInstance.HawkSendMessage(HawkDeliveryMethod.Reliable, WobblyNetworkMessages.SERVERTYPEGANE_CHANGED, message.SerializeNonAlloc(), new HawkConnection[] { networkingPlayer });
        }
    }

    public static ServerTypeGame GetServerTypeGame()
    {
        return ServerTypeGame;
    }

    public void SetServerTypeGame(ServerTypeGame serverTypeGame)
    {
        ServerTypeGame = serverTypeGame;

        // On a client this branch is not taken, even when called from OnMessageRecieved, so a
        // received value is never sent back out.
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            UpdateClientServerGameType();
        }
        else
        {
            OnClientServerTypeGameChanged(serverTypeGame);
        }

        // Raised after the static field is set, so listeners that call GetServerTypeGame see the
        // new value.
        onServerTypeGameChanged?.Invoke(serverTypeGame);
    }
}

public enum ServerTypeGameMode
{
    Normal = 0,

    /// <summary>
    /// Race implicitly takes the value 1.
    /// </summary>
    Race,
}
