/*
 * Server-side record of the local players joined on each network connection, keyed by connection
 * and then by localPlayerid within it. Adding a player with an id already present replaces its
 * message, and removing the last player drops the connection entry. Because of this, the
 * dictionary never holds an empty list.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;

internal class JoinedLocalPlayers
{
    /// <summary>
    /// Each list holds at most one message per localPlayerid.
    /// </summary>
    private Dictionary<HawkConnection, List<LocalPlayerMessage>> serverLocalPlayersJoined = new Dictionary<HawkConnection, List<LocalPlayerMessage>>();

    public void AddJoinedPlayer(HawkConnection connection, LocalPlayerMessage message)
    {
        List<LocalPlayerMessage> localPlayerMessages;
        if (!this.serverLocalPlayersJoined.TryGetValue(connection, out localPlayerMessages))
        {
            localPlayerMessages = new List<LocalPlayerMessage>();
           this.serverLocalPlayersJoined.Add(connection, localPlayerMessages);
        }

        // Search by id rather than by message equality, so a message with a changed name or
        // controller id still replaces the old one.
        int index = -1;
        for (int i = 0; i < localPlayerMessages.Count; i++)
        {
            if (localPlayerMessages[i].localPlayerid == message.localPlayerid)
            {
                index = i;
                break;
            }
        }

        if (index != -1)
        {
            // Replaced in place, so the player keeps its position in the list.
            localPlayerMessages[index] = message;
        }
        else
        {
            localPlayerMessages.Add(message);
        }
    }

    public void RemoveJoinedPlayer(HawkConnection connection, LocalPlayerMessage message)
    {
        List<LocalPlayerMessage> localPlayerMessages;
        // Unknown connection or unknown id: nothing changes.
        if (!this.serverLocalPlayersJoined.TryGetValue(connection, out localPlayerMessages))
            return;

        int index = -1;
        for (int i = 0; i < localPlayerMessages.Count; i++)
        {
            if (localPlayerMessages[i].localPlayerid == message.localPlayerid)
            {
                index = i;
                break;
            }
        }

        if (index != -1)
        {
            localPlayerMessages.RemoveAt(index);
            
            // Dropping the empty list keeps the non-empty invariant that IterateOverLocalPlayers
            // relies on to skip idle connections.
            if (localPlayerMessages.Count <= 0)
                this.serverLocalPlayersJoined.Remove(connection);
        }
    }

    public void RemoveAllLocalPlayers(HawkConnection connection)
    {
        this.serverLocalPlayersJoined.Remove(connection);
    }

    public void RemoveAllLocalPlayers()
    {
        this.serverLocalPlayersJoined.Clear();
    }

    /// <summary>
    /// Calls the callback once per player, grouped by connection; dictionary order is not
    /// guaranteed, and the callback must not add or remove players while this runs.
    /// </summary>
    public void IterateOverLocalPlayers(Action<HawkConnection, LocalPlayerMessage> expression)
    {
        foreach (KeyValuePair<HawkConnection, List<LocalPlayerMessage>> localPlayerList in this.serverLocalPlayersJoined)
        {
            HawkConnection key = localPlayerList.Key;
            foreach (LocalPlayerMessage value in localPlayerList.Value)
            {
                expression?.Invoke(key, value);
            }
        }
    }
}
