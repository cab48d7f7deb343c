// Stand-in for Facepunch.Steamworks (Steamworks.SteamMatchmaking, Steamworks.Data.Lobby, LobbyQuery): lobbies held inside the process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>
    /// Lobbies created in this process, with their data and members. Lobby searches find the
    /// public, joinable lobbies of this process.
    /// </summary>
    public static partial class SteamMatchmaking
    {
        internal sealed class LobbyState
        {
            public SteamId Id;
            public SteamId Owner;
            public int MaxMembers;
            public bool Joinable = true;
            public int Visibility; // 0 public, 1 friends only, 2 private, 3 invisible
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly List<SteamId> Members = new List<SteamId>();
        }

        private static readonly Dictionary<ulong, LobbyState> s_Lobbies = new Dictionary<ulong, LobbyState>();
        private static ulong s_NextLobbyId = 109775240000000000UL;

        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby> OnLobbyDataChanged;

        internal static LobbyState Get(SteamId id)
        {
            return s_Lobbies.TryGetValue(id.Value, out var state) ? state : null;
        }

        internal static void Reset()
        {
            s_Lobbies.Clear();
        }

        internal static void DataChanged(Lobby lobby)
        {
            OnLobbyDataChanged?.Invoke(lobby);
        }

        /// <summary>
        /// Completes at once and raises the created and entered events before returning, whereas
        /// Steam delivers them through callbacks later; lobbies exist only inside this process.
        /// </summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            if (!SteamClient.IsValid)
                return Task.FromResult<Lobby?>(null);

            var state = new LobbyState { Id = ++s_NextLobbyId, Owner = SteamClient.SteamId, MaxMembers = maxMembers };
            state.Members.Add(SteamClient.SteamId);
            s_Lobbies[state.Id.Value] = state;

            var lobby = new Lobby(state.Id);
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId)
        {
            var state = Get(lobbyId);
            // Only lobbies created in this process can be joined. A full lobby still admits a user
            // who is already a member, and the join is then reported as entered without another
            // member-joined event.
            if (!SteamClient.IsValid || state == null || !state.Joinable || state.Members.Count >= state.MaxMembers && !state.Members.Contains(SteamClient.SteamId))
                return Task.FromResult<Lobby?>(null);

            var lobby = new Lobby(lobbyId);
            if (!state.Members.Contains(SteamClient.SteamId))
            {
                state.Members.Add(SteamClient.SteamId);
                OnLobbyMemberJoined?.Invoke(lobby, new Friend(SteamClient.SteamId));
            }
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        internal static void Leave(SteamId lobbyId, SteamId member)
        {
            var state = Get(lobbyId);
            if (state == null || !state.Members.Remove(member))
                return;

            OnLobbyMemberLeave?.Invoke(new Lobby(lobbyId), new Friend(member));
            if (state.Members.Count == 0)
                s_Lobbies.Remove(lobbyId.Value);
            else if (state.Owner == member)
                state.Owner = state.Members[0];
        }

        internal static IEnumerable<LobbyState> AllLobbies => s_Lobbies.Values;

        public static LobbyQuery LobbyList => new LobbyQuery();
    }
}

namespace Steamworks.Data
{
    public partial struct Lobby
    {
        public SteamId Id { get; internal set; }

        public Lobby(SteamId id)
        {
            Id = id;
        }

        private SteamMatchmaking.LobbyState State => SteamMatchmaking.Get(Id);

        public int MemberCount => State?.Members.Count ?? 0;
        public int MaxMembers
        {
            get => State?.MaxMembers ?? 0;
            set { var s = State; if (s != null) s.MaxMembers = value; }
        }

        public Friend Owner
        {
            get => new Friend(State?.Owner ?? default);
            set { var s = State; if (s != null) s.Owner = value.Id; }
        }

        public IEnumerable<Friend> Members => State?.Members.Select(m => new Friend(m)).ToArray() ?? new Friend[0];

        public bool IsOwnedBy(SteamId k) => State != null && State.Owner == k;

        public Task<RoomEnter> Join()
        {
            // Every failed join is reported as DoesntExist here, while Steam returns the actual
            // response, such as Full or NotAllowed.
            return SteamMatchmaking.JoinLobbyAsync(Id).ContinueWith(t => t.Result.HasValue ? RoomEnter.Success : RoomEnter.DoesntExist, TaskContinuationOptions.ExecuteSynchronously);
        }

        public void Leave()
        {
            SteamMatchmaking.Leave(Id, SteamClient.SteamId);
        }

        public string GetData(string key)
        {
            var s = State;
            return s != null && s.Data.TryGetValue(key, out var value) ? value : string.Empty;
        }

        public bool SetData(string key, string value)
        {
            var s = State;
            if (s == null || s.Owner != SteamClient.SteamId)
                return false;
            s.Data[key] = value;
            SteamMatchmaking.DataChanged(this);
            return true;
        }

        public bool DeleteData(string key)
        {
            var s = State;
            return s != null && s.Data.Remove(key);
        }

        public IEnumerable<KeyValuePair<string, string>> Data => State?.Data.ToArray() ?? new KeyValuePair<string, string>[0];

        public bool SetPublic() => SetVisibility(0);
        public bool SetFriendsOnly() => SetVisibility(1);
        public bool SetPrivate() => SetVisibility(2);
        public bool SetInvisible() => SetVisibility(3);

        private bool SetVisibility(int visibility)
        {
            var s = State;
            if (s == null) return false;
            s.Visibility = visibility;
            return true;
        }

        public bool SetJoinable(bool b)
        {
            var s = State;
            if (s == null) return false;
            s.Joinable = b;
            return true;
        }

        /// <summary>
        /// The server id is ignored here, where Steam would record it as the lobby's game server.
        /// </summary>
        public void SetGameServer(SteamId steamServer)
        {
        }

        public override string ToString() => Id.ToString();
        public override bool Equals(object obj) => obj is Lobby other && other.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public enum RoomEnter
    {
        Success = 1,
        DoesntExist = 2,
        NotAllowed = 3,
        Full = 4,
        Error = 5,
        Banned = 6,
        Limited = 7,
        ClanDisabled = 8,
        CommunityBan = 9,
        MemberBlockedYou = 10,
        YouBlockedMember = 11,
        RatelimitExceeded = 15,
    }

    /// <summary>
    /// A lobby search over the lobbies of this process: public, joinable lobbies whose data
    /// match every key/value filter.
    /// </summary>
    public partial struct LobbyQuery
    {
        private Dictionary<string, string> stringFilters;
        private int? maxResults;

        public LobbyQuery WithKeyValue(string key, string value)
        {
            if (stringFilters == null) stringFilters = new Dictionary<string, string>();
            stringFilters[key] = value;
            return this;
        }

        public LobbyQuery WithMaxResults(int max)
        {
            maxResults = max;
            return this;
        }

        /// <summary>
        /// The distance filters and the slot filter have no effect here: every public, joinable
        /// lobby that matches the key/value filters is returned, whatever its distance or free
        /// slots.
        /// </summary>
        public LobbyQuery FilterDistanceClose() => this;
        public LobbyQuery FilterDistanceFar() => this;
        public LobbyQuery FilterDistanceWorldwide() => this;
        public LobbyQuery WithSlotsAvailable(int minSlots) => this;

        public Task<Lobby[]> RequestAsync()
        {
            var filters = stringFilters;
            var found = SteamMatchmaking.AllLobbies
                .Where(s => s.Joinable && s.Visibility == 0)
                .Where(s => filters == null || filters.All(f => s.Data.TryGetValue(f.Key, out var v) && v == f.Value))
                .Select(s => new Lobby(s.Id));
            if (maxResults.HasValue) found = found.Take(maxResults.Value);
            var array = found.ToArray();
            return Task.FromResult(array.Length > 0 ? array : null);
        }
    }
}
