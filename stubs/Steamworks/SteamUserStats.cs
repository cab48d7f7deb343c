// Stand-in for Facepunch.Steamworks' user stats (Steamworks.SteamUserStats, Steamworks.Data.Achievement): the local user's achievements, held in memory.
using System.Collections.Generic;

namespace Steamworks
{
    /// <summary>The local user's achievements: those triggered while signed in are held until cleared.</summary>
    public static class SteamUserStats
    {
        internal static readonly HashSet<string> s_Achieved = new HashSet<string>();
    }
}

namespace Steamworks.Data
{
    public struct Achievement
    {
        public Achievement(string name)
        {
            Identifier = name;
        }

        public string Identifier { get; }

        public bool State => SteamUserStats.s_Achieved.Contains(Identifier);

        public bool Trigger(bool apply = true)
        {
            return SteamClient.IsValid && (SteamUserStats.s_Achieved.Add(Identifier) || true);
        }

        public bool Clear()
        {
            return SteamClient.IsValid && (SteamUserStats.s_Achieved.Remove(Identifier) || true);
        }
    }
}
