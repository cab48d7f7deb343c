using System;

namespace ModWobblyLife.Network
{
    /// <summary>
    /// Flags: Observers are every peer that sees the object (the host's own player among them),
    /// Unreliable sends without delivery guarantees.
    /// </summary>
    [Flags]
    public enum ModRPCRecievers : byte
    {
        Server = 1,
        Observers = 2,
        Unreliable = 4,

        Everyone = Server | Observers,
        AllUnreliable = Everyone | Unreliable,
    }
}
