// Stand-in for Facepunch.Steamworks (Steamworks.SteamClient, SteamFriends, SteamId, Friend, AppId, Result): sign-in reports one local user; friends and rich presence hold what they are given; overlays do nothing.
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public enum Result
    {
        None = 0,
        OK = 1,
        Fail = 2,
        NoConnection = 3,
        InvalidPassword = 5,
        LoggedInElsewhere = 6,
        InvalidParam = 8,
        FileNotFound = 9,
        Busy = 10,
        InvalidState = 11,
        AccessDenied = 15,
        Timeout = 16,
        LimitExceeded = 25,
    }

    public partial struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId value) => value.Value;

        public bool IsValid => Value != 0;

        public bool Equals(SteamId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SteamId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(SteamId a, SteamId b) => a.Value == b.Value;
        public static bool operator !=(SteamId a, SteamId b) => a.Value != b.Value;
    }

    public partial struct AppId
    {
        public uint Value;

        public static implicit operator AppId(uint value) => new AppId { Value = value };
        public static implicit operator uint(AppId value) => value.Value;
        public override string ToString() => Value.ToString();
    }

    public partial struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid)
        {
            Id = steamid;
        }

        public bool IsMe => Id == SteamClient.SteamId;
        /// <summary>
        /// Always false in this stub, whereas Steamworks reports whether this user is on the local
        /// user's friends list.
        /// </summary>
        public bool IsFriend => false;
        /// <summary>
        /// Any id other than the local user's shows as "[unknown]" here, where Steam would give
        /// that user's persona name.
        /// </summary>
        public string Name => IsMe ? SteamClient.Name : "[unknown]";

        public override string ToString() => Name + " (" + Id + ")";
    }

    /// <summary>
    /// The Steam client. Init signs in one local user (the stand-in's id and name); the app
    /// never needs a restart through Steam.
    /// </summary>
    public static partial class SteamClient
    {
        public const ulong LocalUserId = 76561197960287930UL;

        private static bool s_Valid;
        private static AppId s_AppId;

        public static bool IsValid => s_Valid;
        public static bool IsLoggedOn => s_Valid;
        public static SteamId SteamId => LocalUserId;
        public static string Name => "Player";
        public static AppId AppId => s_AppId;

        /// <summary>
        /// Sign-in always succeeds here and the arguments are only stored, whereas the real Init
        /// throws when the Steam client can't be reached.
        /// </summary>
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            s_AppId = appid;
            s_Valid = true;
        }

        public static void Shutdown()
        {
            s_Valid = false;
            SteamMatchmaking.Reset();
            SteamNetworking.Reset();
        }

        /// <summary>
        /// Always false here; Steamworks returns true when the game was not started through Steam
        /// and should quit so that Steam can relaunch it.
        /// </summary>
        public static bool RestartAppIfNecessary(uint appid)
        {
            return false;
        }

        /// <summary>
        /// Does nothing, since this stub raises its events directly rather than queuing Steam
        /// callbacks.
        /// </summary>
        public static void RunCallbacks()
        {
        }
    }

    /// <summary>
    /// Friends and rich presence: there are no friends; rich presence keys are held; overlays
    /// open nothing.
    /// </summary>
    public static partial class SteamFriends
    {
        private static readonly Dictionary<string, string> s_RichPresence = new Dictionary<string, string>();

        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;
        public static event Action<bool> OnGameOverlayActivated;

        public static bool SetRichPresence(string key, string value)
        {
            if (value == null)
                s_RichPresence.Remove(key);
            else
                s_RichPresence[key] = value;
            return true;
        }

        public static string GetRichPresence(string key)
        {
            return s_RichPresence.TryGetValue(key, out var value) ? value : null;
        }

        public static void ClearRichPresence()
        {
            s_RichPresence.Clear();
        }

        public static IEnumerable<Friend> GetFriends()
        {
            // Yields no friends, unlike Steam, which enumerates the user's friend list.
            yield break;
        }

        /// <summary>
        /// This and the other overlay calls open nothing, where Steam would show its in-game
        /// overlay.
        /// </summary>
        public static void OpenWebOverlay(string url, bool modal = false)
        {
        }

        public static void OpenOverlay(string type)
        {
        }

        public static void OpenGameInviteOverlay(SteamId lobby)
        {
        }

        /// <summary>
        /// Delivers a join request as Steam would when a friend's invite is accepted.
        /// </summary>
        public static void RaiseGameLobbyJoinRequested(Lobby lobby, SteamId friend)
        {
            OnGameLobbyJoinRequested?.Invoke(lobby, friend);
        }
    }
}

namespace Steamworks.Data
{
    public partial struct PublishedFileId
    {
        public ulong Value;

        public static implicit operator PublishedFileId(ulong value) => new PublishedFileId { Value = value };
        public static implicit operator ulong(PublishedFileId value) => value.Value;
        public override string ToString() => Value.ToString();
        public override bool Equals(object obj) => obj is PublishedFileId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }
}

namespace Facepunch.Steamworks
{
    internal static class FacepunchSteamworksNamespace
    {
    }
}

namespace Facepunch.Steamworks.Data
{
    internal static class FacepunchSteamworksDataNamespace
    {
    }
}
