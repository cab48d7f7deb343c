using HawkNetworking;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// Writes a mod message's fields.
    /// </summary>
    public class ModNetworkWriter
    {
        /// <summary>
        /// Each Write passes straight through to this writer, so the reading side must read the
        /// same types in the same order.
        /// </summary>
        private readonly HawkNetWriter writer;

        public ModNetworkWriter(HawkNetWriter writer)
        {
            this.writer = writer;
        }

        public void Write(string value)
        {
            writer.Write(value);
        }

        public void Write(byte value)
        {
            writer.Write(value);
        }

        public void Write(ulong value)
        {
            writer.Write(value);
        }
    }
}
