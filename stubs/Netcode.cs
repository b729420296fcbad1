// Stand-in for Unity's Netcode for GameObjects and Unity.Collections: the network manager with its
// clients, connection approval and callbacks, behaviours and objects, a real byte buffer, XXHash, named
// messages dispatched by that hash, and server RPCs delivered the way the netcode delivers them
// (ServerRpcMessage.Deserialize, then the type's __rpc_handler_<number>). What the host sends to a
// remote client goes onto a wire the host program can read; what is meant for the host itself is
// delivered in process.
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Reflection;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public static class XXHash
    {
        public static uint Hash32(string text) => XxHash32.HashToUInt32(Encoding.UTF8.GetBytes(text));
        public static ulong Hash64(string text) => XxHash64.HashToUInt64(Encoding.UTF8.GetBytes(text));
    }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
    public enum RpcDelivery { Reliable, Unreliable }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly List<byte> _bytes = new List<byte>();
        /// <summary>
        /// Size, allocator and maxSize are ignored in this stub and the buffer grows without limit,
        /// unlike Netcode, whose writer throws once a write passes its capacity; Dispose here frees
        /// nothing either.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { }
        public int Length => _bytes.Count;
        public byte[] ToArray() => _bytes.ToArray();
        public void Dispose() { }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T v = value;
            byte* p = (byte*)&v;
            for (int i = 0; i < sizeof(T); i++) _bytes.Add(p[i]);
        }

        public void WriteValueSafe<T>(T[] array) where T : unmanaged
        {
            WriteValueSafe(array.Length);
            foreach (T item in array) WriteValueSafe(in item);
        }

        /// <summary>
        /// This stub ignores oneByteChars and always writes an int byte count followed by UTF-8
        /// bytes, unlike Netcode, which writes the characters themselves, one byte each when
        /// oneByteChars is set.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            byte[] data = Encoding.UTF8.GetBytes(s ?? "");
            WriteValueSafe(data.Length);
            _bytes.AddRange(data);
        }

        /// <summary>Writes any argument an RPC takes, by its type (for senders built at run time).</summary>
        public void WriteObject(object arg)
        {
            switch (arg)
            {
                case string s: WriteValueSafe(s); break;
                case bool b: WriteValueSafe(in b); break;
                case int i: WriteValueSafe(in i); break;
                case ulong ul: WriteValueSafe(in ul); break;
                case Vector3 v: WriteValueSafe(in v); break;
                case NetworkObjectReference r: WriteValueSafe(in r); break;
                case NetworkObject o: NetworkObjectReference nr = o; WriteValueSafe(in nr); break;
                case int[] a: WriteValueSafe(a); break;
                case byte[] raw: _bytes.AddRange(raw); break;
                default: throw new ArgumentException("can't write " + arg?.GetType());
            }
        }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _data;
        private int _pos;
        public FastBufferReader(byte[] data, Allocator allocator = Allocator.Temp) { _data = data; }
        public FastBufferReader(FastBufferWriter writer, Allocator allocator = Allocator.Temp) : this(writer.ToArray()) { }
        public bool IsInitialized => _data != null;
        public int Length => _data?.Length ?? 0;
        public void Dispose() { }

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (_pos + sizeof(T) > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            T v = default;
            byte* p = (byte*)&v;
            for (int i = 0; i < sizeof(T); i++) p[i] = _data[_pos++];
            value = v;
        }

        public void ReadValueSafe<T>(out T[] array) where T : unmanaged
        {
            ReadValueSafe(out int n);
            array = new T[n];
            for (int i = 0; i < n; i++) ReadValueSafe(out array[i]);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int n);
            if (n < 0 || _pos + n > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            s = Encoding.UTF8.GetString(_data, _pos, n);
            _pos += n;
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        /// <summary>
        /// A null object gives id 0 in this stub, unlike Netcode, which throws for a null or
        /// unspawned object.
        /// </summary>
        public NetworkObjectReference(NetworkObject o) { NetworkObjectId = o != null ? o.NetworkObjectId : 0; }
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var spawned = (networkManager ?? NetworkManager.Singleton)?.SpawnManager.SpawnedObjects;
            return spawned != null && spawned.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }
    }

    public struct NetworkContext
    {
        public ulong SenderId;
        public uint MessageSize;
    }

    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }
    public struct __RpcParams { public ServerRpcParams Server; }

    /// <summary>A server RPC as it arrives: read off the wire, then handed to the target type's handler.</summary>
    internal class ServerRpcMessage
    {
        internal NetworkBehaviour Target;
        internal uint Hash;
        private FastBufferReader _reader;

        /// <summary>
        /// This stub only keeps the reader and always returns true, since Target and Hash are set
        /// by the caller, unlike Netcode, which reads the RPC's target and method id from the
        /// buffer here.
        /// </summary>
        internal bool Deserialize(FastBufferReader reader, ref NetworkContext context, int receivedMessageVersion)
        {
            _reader = reader;
            return true;
        }

        internal void Handle(ref NetworkContext context)
        {
            var p = new __RpcParams { Server = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = context.SenderId } } };
            NetworkBehaviour.Handler(Target.GetType(), Hash).Invoke(null, new object[] { Target, _reader, p });
        }
    }

    /// <summary>Something the host sent to a remote client: an RPC (by its hash) or a named message.</summary>
    public class WireMessage
    {
        public ulong To;
        public string Kind;
        public string Name;
        public uint Hash;
        public byte[] Data;
        public object[] Args;
        public override string ToString() => $"-> client {To}: {Kind} {Name} {string.Join(", ", Args ?? new object[0])}";
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage { Send, Execute }
        public __RpcExecStage __rpc_exec_stage;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : 0;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;

        /// <summary>The static __rpc_handler_<number> of a type (or its bases) for a hash.</summary>
        internal static MethodInfo Handler(Type t, uint hash) =>
            t.GetMethod("__rpc_handler_" + hash, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy)
            ?? (t.BaseType != null ? Handler(t.BaseType, hash) : null);

        /// <summary>The hash of the handler that calls the named RPC, found in the handlers' IL.</summary>
        public static uint HashOf(Type t, string rpc)
        {
            for (; t != null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (m.Name.StartsWith("__rpc_handler_") && Calls(m, rpc)) return uint.Parse(m.Name.Substring(14));
            throw new MissingMethodException(rpc);
        }

        private static bool Calls(MethodInfo handler, string rpc)
        {
            byte[] il = handler.GetMethodBody().GetILAsByteArray();
            for (int i = 0; i + 4 < il.Length; i++)
            {
                if (il[i] != 0x28 && il[i] != 0x6F) continue;
                try
                {
                    MethodBase callee = handler.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1));
                    if (callee.Name == rpc) return true;
                }
                catch (ArgumentException) { }
            }
            return false;
        }

        public FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) =>
            new FastBufferWriter(256, Allocator.Temp);

        public void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            IEnumerable<ulong> targets = clientRpcParams.Send.TargetClientIds ?? NetworkManager.ConnectedClientsIds;
            foreach (ulong to in targets.ToList())
            {
                if (to == NetworkManager.LocalClientId)
                    Handler(GetType(), rpcMethodId).Invoke(null, new object[] { this, new FastBufferReader(bufferWriter), default(__RpcParams) });
                else
                    NetworkManager.Wire.Add(new WireMessage { To = to, Kind = "rpc", Hash = rpcMethodId, Data = bufferWriter.ToArray() });
            }
        }

        /// <summary>
        /// The send stage of a client RPC on the host: onto the wire for every remote client, then the
        /// host's own copy runs at the Execute stage. True when the caller has nothing left to do.
        /// </summary>
        protected bool ClientRpcSent(string rpc, params object[] args)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || !nm.IsServer || __rpc_exec_stage == __RpcExecStage.Execute) return false;
            foreach (ulong to in nm.ConnectedClientsIds.Where(id => id != nm.LocalClientId).ToList())
                nm.Wire.Add(new WireMessage { To = to, Kind = "rpc", Name = rpc, Args = args });
            __rpc_exec_stage = __RpcExecStage.Execute;
            try { GetType().GetMethod(rpc).Invoke(this, args); }
            finally { __rpc_exec_stage = __RpcExecStage.Send; }
            return true;
        }

        /// <summary>
        /// A server RPC called on a pure client goes onto the wire to the host; true when it did. On
        /// the host the body runs, at the Send stage again (as compiled RPC bodies do), so the client
        /// RPCs it calls go out.
        /// </summary>
        protected bool ToServer(string rpc, params object[] args)
        {
            NetworkManager nm = NetworkManager;
            if (nm == null || nm.IsServer) { __rpc_exec_stage = __RpcExecStage.Send; return false; }
            nm.Wire.Add(new WireMessage { To = NetworkManager.ServerClientId, Kind = "rpc", Name = rpc, Args = args });
            return true;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong _nextId = 1;
        public ulong NetworkObjectId;
        public bool IsSpawned;
        public ulong OwnerClientId;
        internal ulong? m_LatestParent;

        /// <summary>
        /// This stub makes no server check, unlike Netcode, which throws NotServerException when a
        /// client tries to spawn.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(destroyWithScene, NetworkManager.ServerClientId, false);

        internal void SpawnInternal(bool destroyWithScene, ulong ownerClientId, bool playerObject)
        {
            NetworkObjectId = _nextId++;
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            NetworkObject parent = transform.parent != null ? transform.parent.GetComponentInParent<NetworkObject>() : null;
            m_LatestParent = parent != null ? parent.NetworkObjectId : (ulong?)null;
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkClient { }

    public abstract class NetworkTransport : MonoBehaviour { }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public class NetworkConnectionManager
    {
        public readonly Dictionary<ulong, ulong> ClientIdToTransportIdMap = new Dictionary<ulong, ulong>();
    }

    public class ConnectionApprovalRequest
    {
        public byte[] Payload;
        public ulong ClientNetworkId;
    }

    public class ConnectionApprovalResponse
    {
        public bool Approved;
        public bool Pending;
        public string Reason;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<ulong, HandleNamedMessageDelegate> _handlers = new Dictionary<ulong, HandleNamedMessageDelegate>();
        private readonly NetworkManager _nm;
        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[XXHash.Hash32(name)] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (clientId == _nm.LocalClientId) InvokeNamedMessage(XXHash.Hash32(messageName), clientId, new FastBufferReader(messageStream));
            else _nm.Wire.Add(new WireMessage { To = clientId, Kind = "named", Name = messageName, Hash = XXHash.Hash32(messageName), Data = messageStream.ToArray() });
        }

        public void InvokeNamedMessage(ulong hash, ulong sender, FastBufferReader reader, int serializedHeaderSize = 0)
        {
            if (_handlers.TryGetValue(hash, out HandleNamedMessageDelegate h)) h(sender, reader);
        }

        // No game code listens for unnamed messages.
        public void InvokeUnnamedMessage(ulong clientId, FastBufferReader reader, int serializedHeaderSize = 0) { }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();
        public NetworkConnectionManager ConnectionManager { get; } = new NetworkConnectionManager();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>What the host sent to remote clients, oldest first.</summary>
        public readonly List<WireMessage> Wire = new List<WireMessage>();
        /// <summary>Why each refused or dropped client was disconnected.</summary>
        public readonly Dictionary<ulong, string> DisconnectReasons = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, ConnectionApprovalResponse> _pending = new Dictionary<ulong, ConnectionApprovalResponse>();
        private ulong _nextClientId = 1;

        private void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public bool StartHost()
        {
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            // Unlike Netcode, starting the host here raises no OnClientConnectedCallback for the
            // host's own client id.
            ConnectedClients[LocalClientId] = new NetworkClient();
            return true;
        }

        /// <summary>Runs as a pure client with the given id (the client half of a feature).</summary>
        public bool StartClient(ulong localClientId)
        {
            IsClient = IsListening = true;
            IsServer = IsHost = false;
            LocalClientId = localClientId;
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsHost = IsClient = IsListening = false;
            if (Singleton == this) Singleton = null;
        }

        /// <summary>
        /// A remote client connects over the transport with the Steam id Steam authenticated, and
        /// asks for approval with its payload. Returns its client id.
        /// </summary>
        public ulong Connect(ulong transportSteamId, string payload)
        {
            ulong clientId = _nextClientId++;
            ulong transportId = clientId + 100;
            (NetworkConfig.NetworkTransport as global::Netcode.Transports.Facepunch.FacepunchTransport)?.Accept(transportId, transportSteamId);
            ConnectionManager.ClientIdToTransportIdMap[clientId] = transportId;
            var response = new ConnectionApprovalResponse();
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = Encoding.ASCII.GetBytes(payload) }, response);
            _pending[clientId] = response;
            ProcessApprovals();
            return clientId;
        }

        private void Update() => ProcessApprovals();

        private void ProcessApprovals()
        {
            foreach (var kv in _pending.ToList())
            {
                if (kv.Value.Pending) continue;
                _pending.Remove(kv.Key);
                if (kv.Value.Approved)
                {
                    ConnectedClients[kv.Key] = new NetworkClient();
                    // The joiner is sent the world; an object linked to a parent that no longer
                    // exists makes that fail, and the joiner never gets its player.
                    if (SpawnManager.SpawnedObjects.Values.Any(o => o.m_LatestParent is ulong p && !SpawnManager.SpawnedObjects.ContainsKey(p)))
                        Console.WriteLine($"[Netcode] failed to synchronize the scene for client {kv.Key}: an object's parent no longer exists.");
                    else
                        OnClientConnectedCallback?.Invoke(kv.Key);
                }
                else
                {
                    DisconnectReasons[kv.Key] = kv.Value.Reason;
                    Forget(kv.Key);
                }
            }
        }

        /// <summary>
        /// This stub makes no server check, unlike Netcode, which throws NotServerException when a
        /// client calls this.
        /// </summary>
        public void DisconnectClient(ulong clientId, string reason = null)
        {
            DisconnectReasons[clientId] = reason;
            if (_pending.Remove(clientId)) { Forget(clientId); return; }
            if (!ConnectedClients.Remove(clientId)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
            Forget(clientId);
        }

        private void Forget(ulong clientId)
        {
            if (ConnectionManager.ClientIdToTransportIdMap.TryGetValue(clientId, out ulong transportId))
                (NetworkConfig.NetworkTransport as global::Netcode.Transports.Facepunch.FacepunchTransport)?.connectedClients.Remove(transportId);
            ConnectionManager.ClientIdToTransportIdMap.Remove(clientId);
        }

        public bool IsPending(ulong clientId) => _pending.ContainsKey(clientId);

        /// <summary>A remote client's server RPC reaches the host, with its arguments in order.</summary>
        public void ReceiveServerRpc(ulong sender, NetworkBehaviour target, string rpc, params object[] args)
        {
            var w = new FastBufferWriter(256, Allocator.Temp);
            foreach (object a in args) w.WriteObject(a);
            var message = new ServerRpcMessage { Target = target, Hash = NetworkBehaviour.HashOf(target.GetType(), rpc) };
            var context = new NetworkContext { SenderId = sender, MessageSize = (uint)(w.Length + 24) };
            if (message.Deserialize(new FastBufferReader(w), ref context, 0)) message.Handle(ref context);
        }

        /// <summary>A remote client's named message (by name) or unnamed message (name null) reaches the host.</summary>
        public void ReceiveMessage(ulong sender, string name, byte[] data)
        {
            if (name == null) CustomMessagingManager.InvokeUnnamedMessage(sender, new FastBufferReader(data));
            else CustomMessagingManager.InvokeNamedMessage(XXHash.Hash32(name), sender, new FastBufferReader(data));
        }
    }
}
