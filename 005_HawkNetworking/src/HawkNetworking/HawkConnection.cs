/*
 * Holds the manager's record of each connected peer: its id, its role, its name, whether it has
 * passed authentication and when it was last heard from.
 */
namespace HawkNetworking
{
    public class HawkConnection
    {
        public int Id;
        public bool IsHost;
        public bool Me;
        public string Name;
        public bool Authenticated;
        /// <summary>
        /// Set to Time.time when the connection arrives and again for every message received from
        /// it. The host disconnects any peer that has been silent for 30 seconds.
        /// </summary>
        public float LastMessageTime;
    }
}
