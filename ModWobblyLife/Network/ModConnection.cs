using HawkNetworking;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// A mod's view of one connected player.
    /// </summary>
    public class ModConnection
    {
        private readonly HawkConnection connection;

        public ModConnection(HawkConnection connection)
        {
            this.connection = connection;
        }
    }
}
