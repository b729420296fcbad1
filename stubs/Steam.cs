// Stand-in for Steam (Facepunch.Steamworks) and its netcode transport: Steam ids, lobbies with their
// data kept by a small in-process Steam, lobby creation raising OnLobbyCreated, the local user's id,
// and the transport's table of connections with the Steam id Steam authenticated for each.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;
using Unity.Netcode;

namespace Steamworks
{
    public enum Result { None = 0, OK = 1, Fail = 2 }

    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public bool Equals(SteamId other) => other.Value == Value;
        public override bool Equals(object o) => o is SteamId s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
        public string Name;
    }

    public static class SteamClient
    {
        public static SteamId SteamId { get; set; } = 76561190000000001UL;
    }

    public static class SteamFriends
    {
        /// <summary>Each Steam user's persona name, as Steam would tell it.</summary>
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string> { [SteamClient.SteamId] = "Host" };
        public static string NameOf(ulong id) => Names.TryGetValue(id, out string n) ? n : "Player #" + id % 1000;
    }

    public static class SteamMatchmaking
    {
        private static ulong _nextLobby = 109775240000000001UL;
        internal static readonly Dictionary<ulong, Lobby.State> Lobbies = new Dictionary<ulong, Lobby.State>();
        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;

        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            var lobby = new Lobby { Id = _nextLobby++ };
            Lobbies[lobby.Id] = new Lobby.State { Members = { SteamClient.SteamId } };
            // In this stub OnLobbyCreated is raised at once, before the task is returned, and
            // maxMembers is ignored, whereas Steam raises it later from its callback run.
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        /// <summary>A Steam user enters or leaves a lobby, as Steam reports it.</summary>
        public static void MemberJoins(Lobby lobby, Friend who)
        {
            lobby.S.Members.Add(who.Id);
            OnLobbyMemberJoined?.Invoke(lobby, who);
        }

        public static void MemberLeaves(Lobby lobby, Friend who)
        {
            lobby.S.Members.Remove(who.Id);
            OnLobbyMemberLeave?.Invoke(lobby, who);
        }
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        internal class State
        {
            internal readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            internal readonly HashSet<SteamId> Members = new HashSet<SteamId>();
            internal bool Joinable = true;
            internal string Visibility = "public";
        }

        public SteamId Id;
        internal State S => SteamMatchmaking.Lobbies[Id];
        public int MemberCount => S.Members.Count;
        public bool Joinable => S.Joinable;
        public string Visibility => S.Visibility;
        public string GetData(string key) => S.Data.TryGetValue(key, out string v) ? v : "";

        public bool SetData(string key, string value)
        {
            if (key.Length > 255 || (value ?? "").Length > 8192) return false;
            S.Data[key] = value;
            return true;
        }

        public bool SetJoinable(bool b) { S.Joinable = b; return true; }
        public bool SetPublic() { S.Visibility = "public"; return true; }
        public bool SetFriendsOnly() { S.Visibility = "friends"; return true; }
        public bool SetPrivate() { S.Visibility = "private"; return true; }
        /// <summary>
        /// Leaving deletes the whole lobby in this stub, members and data included, whereas Steam
        /// only removes the local user and the lobby lives on while others remain.
        /// </summary>
        public void Leave() => SteamMatchmaking.Lobbies.Remove(Id);
    }
}

namespace Netcode.Transports.Facepunch
{
    public class FacepunchTransport : NetworkTransport
    {
        public struct Connection { public uint Id; }

        public class Client
        {
            public Connection connection;
            public Steamworks.SteamId steamId;
        }

        public readonly Dictionary<ulong, Client> connectedClients = new Dictionary<ulong, Client>();

        internal void Accept(ulong transportId, ulong steamId) =>
            connectedClients[transportId] = new Client { connection = new Connection { Id = (uint)transportId }, steamId = steamId };
    }
}
