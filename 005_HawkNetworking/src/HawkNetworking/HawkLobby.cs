using System;
using System.Collections.Generic;

namespace HawkNetworking
{
    /// <summary>
    /// A lobby found by a lobby search: its data by key, and how to join it. Each transport fills
    /// the data and the join action.
    /// </summary>
    public class HawkLobby
    {
        public const string Key_LobbyName = "lobbyname";
        public const string Key_LobbyVersion = "lobbyversion";

        private readonly Dictionary<string, string> data = new Dictionary<string, string>();
        private readonly Action join;

        public HawkLobby(Action join)
        {
            this.join = join;
        }

        public void SetData(string key, string value)
        {
            data[key] = value;
        }

        /// <summary>
        /// The value for key, or an empty string when the lobby has none.
        /// </summary>
        public string GetData(string key)
        {
            return data.TryGetValue(key, out var value) && value != null ? value : string.Empty;
        }

        public string GetLobbyName()
        {
            return GetData(Key_LobbyName);
        }

        public string GetLobbyVersion()
        {
            return GetData(Key_LobbyVersion);
        }

        public void Join()
        {
            join?.Invoke();
        }
    }
}
