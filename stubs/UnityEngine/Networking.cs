// Stand-in for UnityEngine.Networking (UNet): NetworkWriter/NetworkReader over a real byte buffer,
// NetworkBehaviour/NetworkIdentity with command and RPC delegates, and a local server/client pair in
// one process: a message written on one side is read and dispatched on the other at once (commands
// to the server's object of the same netId, RPCs and target RPCs to the client's). A remote client
// (NetworkClient.Connect) in the same process has its own connection and its own copies of spawned
// objects, made from the prefab registered for the object's assetId and given its initial state.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }

        public bool IsEmpty() => Value == 0;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;

        public bool Equals(NetworkInstanceId other) => Value == other.Value;

        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);

        public override int GetHashCode() => (int)Value;

        public override string ToString() => Value.ToString();
    }

    /// <summary>
    /// The growable byte array behind a NetworkWriter.
    /// </summary>
    public class NetBuffer
    {
        public byte[] m_Buffer = new byte[64];

        public uint Position { get; set; }

        internal void WriteByte(byte value)
        {
            if (Position >= m_Buffer.Length)
            {
                Array.Resize(ref m_Buffer, m_Buffer.Length * 2);
            }
            m_Buffer[Position++] = value;
        }
    }

    public class NetworkWriter
    {
        public NetBuffer m_Buffer = new();

        public byte[] ToArray()
        {
            var bytes = new byte[m_Buffer.Position];
            Array.Copy(m_Buffer.m_Buffer, bytes, bytes.Length);
            return bytes;
        }

        public void StartMessage(short msgType)
        {
            m_Buffer.Position = 0;
            Write((short)0);
            Write(msgType);
        }

        /// <summary>
        /// Writes the body length (all bytes after the four-byte header) into the header.
        /// </summary>
        public void FinishMessage()
        {
            uint end = m_Buffer.Position;
            ushort length = (ushort)(end - 4);
            m_Buffer.Position = 0;
            Write(length);
            m_Buffer.Position = end;
        }

        public void Write(byte value) => m_Buffer.WriteByte(value);

        public void Write(short value) => Write((ushort)value);

        public void Write(ushort value)
        {
            Write((byte)value);
            Write((byte)(value >> 8));
        }

        public void Write(int value) => Write((uint)value);

        public void Write(uint value)
        {
            Write((ushort)value);
            Write((ushort)(value >> 16));
        }

        public unsafe void Write(float value) => Write(*(uint*)&value);

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        public void Write(byte[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Write(buffer[i]);
            }
        }

        /// <summary>
        /// A length (packed) followed by that many bytes; null writes length 0.
        /// </summary>
        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null || count == 0)
            {
                WritePackedUInt32(0);
                return;
            }
            WritePackedUInt32((uint)count);
            Write(buffer, count);
        }

        public void WriteBytesFull(byte[] buffer) => WriteBytesAndSize(buffer, buffer?.Length ?? 0);

        /// <summary>
        /// Seven bits per byte, low bits first, the high bit set while more bytes follow.
        /// </summary>
        public void WritePackedUInt32(uint value)
        {
            while (value >= 0x80)
            {
                Write((byte)(value | 0x80));
                value >>= 7;
            }
            Write((byte)value);
        }
    }

    public class NetworkReader
    {
        readonly byte[] buffer;
        readonly int length;

        public NetworkReader(byte[] buffer)
        {
            this.buffer = buffer;
            length = buffer.Length;
        }

        public uint Position { get; private set; }

        public int Length => length;

        public byte ReadByte()
        {
            if (Position >= length)
            {
                throw new IndexOutOfRangeException("NetworkReader:ReadByte out of range");
            }
            return buffer[Position++];
        }

        public ushort ReadUInt16() => (ushort)(ReadByte() | (ReadByte() << 8));

        public short ReadInt16() => (short)ReadUInt16();

        public uint ReadUInt32() => ReadUInt16() | ((uint)ReadUInt16() << 16);

        public int ReadInt32() => (int)ReadUInt32();

        public NetworkInstanceId ReadNetworkId() => new(ReadPackedUInt32());

        public byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = ReadByte();
            }
            return bytes;
        }

        public byte[] ReadBytesAndSize()
        {
            uint count = ReadPackedUInt32();
            return count == 0 ? Array.Empty<byte>() : ReadBytes((int)count);
        }

        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return value;
                }
            }
        }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer)
        {
        }

        public virtual void Deserialize(NetworkReader reader)
        {
        }
    }

    public class MsgType
    {
        public const short Rpc = 2;
        public const short ObjectSpawn = 3;
        public const short Owner = 4;
        public const short Command = 5;
    }

    /// <summary>
    /// A received message: its type, the connection it came from and a reader positioned after its header.
    /// </summary>
    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;

        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase => msg.Deserialize(reader);
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    /// <summary>
    /// One end of a connection. Sending hands the finished bytes to the other end, which reads the
    /// header and dispatches: commands and RPCs to the object of that netId on its side, other
    /// message types to the handlers registered on its side.
    /// </summary>
    public class NetworkConnection
    {
        public int connectionId;
        public bool isReady = true;

        /// <summary>
        /// The connection at the other end, set when the local pair is made.
        /// </summary>
        internal NetworkConnection peer;

        /// <summary>
        /// True for an end held by the server (it receives commands and server messages).
        /// </summary>
        internal bool serverSide;

        /// <summary>
        /// For the client's end of a remote client: the client that owns the copies of spawned objects.
        /// </summary>
        internal NetworkClient client;

        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, 0);

        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            var writer = new NetworkWriter();
            writer.StartMessage(msgType);
            msg.Serialize(writer);
            writer.FinishMessage();
            return SendWriter(writer, channelId);
        }

        public virtual bool SendWriter(NetworkWriter writer, int channelId)
        {
            if (peer == null)
            {
                Debug.LogError("NetworkConnection: not connected");
                return false;
            }
            peer.Receive(writer.ToArray());
            return true;
        }

        internal void Receive(byte[] bytes)
        {
            var reader = new NetworkReader(bytes);
            reader.ReadUInt16();
            short msgType = reader.ReadInt16();
            if (msgType == MsgType.Command || msgType == MsgType.Rpc)
            {
                int hash = (int)reader.ReadPackedUInt32();
                NetworkInstanceId netId = reader.ReadNetworkId();
                Dictionary<NetworkInstanceId, NetworkIdentity> objects = serverSide ? NetworkServer.objects : client?.objects ?? ClientScene.objects;
                if (!objects.TryGetValue(netId, out NetworkIdentity identity) || !identity)
                {
                    Debug.LogWarning($"Did not find target for message {msgType} with netId {netId}");
                    return;
                }
                NetworkBehaviour.Invoke(identity, hash, reader);
                return;
            }
            if (!serverSide && client != null && msgType == MsgType.ObjectSpawn)
            {
                client.Spawn(reader);
                return;
            }
            if (!serverSide && client != null && msgType == MsgType.Owner)
            {
                NetworkIdentity owned = client.objects[reader.ReadNetworkId()];
                owned.isLocalPlayer = owned.hasAuthority = true;
                return;
            }
            Dictionary<short, NetworkMessageDelegate> handlers = serverSide ? NetworkServer.handlers : NetworkClient.handlers;
            if (handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
            {
                handler(new NetworkMessage { msgType = msgType, conn = this, reader = reader });
            }
            else
            {
                Debug.LogError($"Unknown message ID {msgType} connId:{connectionId}");
            }
        }
    }

    /// <summary>
    /// The client's end of the in-process connection to the local server.
    /// </summary>
    public class ULocalConnectionToServer : NetworkConnection
    {
    }

    /// <summary>
    /// The server's end of the in-process connection to the local client.
    /// </summary>
    public class ULocalConnectionToClient : NetworkConnection
    {
    }

    public sealed class NetworkServer
    {
        NetworkServer()
        {
        }

        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new();
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new();
        static uint nextNetId = 1;

        public static bool active { get; private set; }

        public static readonly List<NetworkConnection> connections = new();

        public static ULocalConnectionToClient localConnection { get; internal set; }

        public static bool Listen(int serverPort)
        {
            active = true;
            return true;
        }

        /// <summary>
        /// Stops the server and the local client and forgets every object and handler.
        /// </summary>
        public static void Shutdown()
        {
            active = false;
            connections.Clear();
            objects.Clear();
            handlers.Clear();
            localConnection = null;
            nextNetId = 1;
            NetworkClient.ShutdownAll();
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        /// <summary>
        /// Gives the object a netId and registers it on the server and, with a local client, on
        /// the client too (the host shares its objects); each remote client gets a spawn message
        /// with the object's initial state.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError($"Spawn {obj.name} has no NetworkIdentity");
                return;
            }
            if (identity.netId.IsEmpty())
            {
                identity.netId = new NetworkInstanceId(nextNetId++);
            }
            identity.isServer = true;
            objects[identity.netId] = identity;
            if (localConnection != null)
            {
                ClientScene.objects[identity.netId] = identity;
            }
            foreach (NetworkConnection conn in connections)
            {
                if (conn.peer?.client != null)
                {
                    SendSpawn(identity, conn);
                }
            }
        }

        internal static void SendSpawn(NetworkIdentity identity, NetworkConnection conn)
        {
            var writer = new NetworkWriter();
            writer.StartMessage(MsgType.ObjectSpawn);
            writer.Write(identity.netId);
            writer.WritePackedUInt32(identity.assetId);
            foreach (NetworkBehaviour behaviour in identity.GetComponents<NetworkBehaviour>())
            {
                behaviour.OnSerialize(writer, true);
            }
            writer.FinishMessage();
            conn.SendWriter(writer, 0);
        }

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            Spawn(player);
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                return false;
            }
            identity.connectionToClient = conn;
            identity.hasAuthority = true;
            identity.isLocalPlayer = conn == localConnection;
            if (conn.peer?.client != null)
            {
                var writer = new NetworkWriter();
                writer.StartMessage(MsgType.Owner);
                writer.Write(identity.netId);
                writer.FinishMessage();
                conn.SendWriter(writer, 0);
            }
            return true;
        }
    }

    public class NetworkClient
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new();

        public static bool active { get; internal set; }

        public NetworkConnection connection { get; internal set; }

        /// <summary>
        /// A remote client's copies of the server's spawned objects, by netId.
        /// </summary>
        public readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new();

        /// <summary>
        /// Connects this client, as a remote one, to the (listening) server in this process, which
        /// sends it the objects already spawned.
        /// </summary>
        public void Connect(string serverIp, int serverPort)
        {
            var toServer = new NetworkConnection { connectionId = NetworkServer.connections.Count, client = this };
            var toClient = new NetworkConnection { connectionId = toServer.connectionId, serverSide = true, peer = toServer };
            toServer.peer = toClient;
            NetworkServer.connections.Add(toClient);
            connection = toServer;
            active = true;
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(NetworkServer.objects.Values))
            {
                NetworkServer.SendSpawn(identity, toClient);
            }
        }

        /// <summary>
        /// Makes this client's copy of a spawned object from the prefab of its assetId and reads its initial state.
        /// </summary>
        internal void Spawn(NetworkReader reader)
        {
            NetworkInstanceId netId = reader.ReadNetworkId();
            if (!ClientScene.prefabs.TryGetValue(reader.ReadPackedUInt32(), out GameObject prefab))
            {
                Debug.LogError($"Failed to spawn server object netId {netId}: no prefab registered for its assetId");
                return;
            }
            GameObject copy = Object.Instantiate(prefab);
            foreach (NetworkBehaviour behaviour in copy.GetComponents<NetworkBehaviour>())
            {
                behaviour.TakeUnserializedFields();
            }
            NetworkIdentity identity = copy.GetComponent<NetworkIdentity>();
            identity.netId = netId;
            identity.client = this;
            objects[netId] = identity;
            foreach (NetworkBehaviour behaviour in copy.GetComponents<NetworkBehaviour>())
            {
                behaviour.OnDeserialize(reader, true);
            }
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public bool Send(short msgType, MessageBase msg) => connection.Send(msgType, msg);

        public static void ShutdownAll()
        {
            active = false;
            handlers.Clear();
            ClientScene.objects.Clear();
            ClientScene.readyConnection = null;
        }
    }

    public static class ClientScene
    {
        public static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new();

        internal static readonly Dictionary<uint, GameObject> prefabs = new();

        /// <summary>
        /// Gives the prefab an assetId (kept by its copies) so clients can make their copies of it.
        /// </summary>
        public static void RegisterPrefab(GameObject prefab)
        {
            NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
            if (identity.assetId == 0)
            {
                identity.assetId = (uint)prefabs.Count + 1;
            }
            prefabs[identity.assetId] = prefab;
        }

        public static NetworkConnection readyConnection { get; internal set; }

        public static bool ready => readyConnection != null && readyConnection.isReady;

        /// <summary>
        /// Makes the local client of a host: a connection pair between this process's client and
        /// its (listening) server.
        /// </summary>
        public static NetworkClient ConnectLocalServer()
        {
            var toServer = new ULocalConnectionToServer { connectionId = 0 };
            var toClient = new ULocalConnectionToClient { connectionId = 0, serverSide = true };
            toServer.peer = toClient;
            toClient.peer = toServer;
            NetworkServer.localConnection = toClient;
            NetworkServer.connections.Add(toClient);
            var client = new NetworkClient { connection = toServer };
            NetworkClient.active = true;
            readyConnection = toServer;
            return client;
        }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }

        public bool isServer { get; internal set; }

        public bool isLocalPlayer { get; internal set; }

        public bool hasAuthority { get; internal set; }

        public NetworkConnection connectionToClient { get; internal set; }

        /// <summary>
        /// Which registered prefab the object was made from; copies keep it.
        /// </summary>
        internal uint assetId;

        /// <summary>
        /// The remote client whose copy this is, or null on the server and the host's client.
        /// </summary>
        internal NetworkClient client;

        /// <summary>
        /// A copy made by Instantiate is not spawned until it is spawned itself.
        /// </summary>
        internal void Unspawn()
        {
            netId = default;
            isServer = isLocalPlayer = hasAuthority = false;
            connectionToClient = null;
            client = null;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public delegate void CmdDelegate(NetworkBehaviour obj, NetworkReader reader);

        static readonly Dictionary<int, (Type type, CmdDelegate invoke)> delegates = new();

        NetworkIdentity identity => GetComponent<NetworkIdentity>();

        public NetworkInstanceId netId => identity?.netId ?? default;

        public bool isServer => identity != null && identity.isServer && NetworkServer.active;

        public bool isLocalPlayer => identity != null && identity.isLocalPlayer;

        public bool hasAuthority => identity != null && identity.hasAuthority;

        public NetworkConnection connectionToClient => identity?.connectionToClient;

        protected static void RegisterCommandDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => delegates[cmdHash] = (invokeClass, func);

        protected static void RegisterRpcDelegate(Type invokeClass, int cmdHash, CmdDelegate func) => delegates[cmdHash] = (invokeClass, func);

        /// <summary>
        /// Runs the delegate registered for the hash on the component of its class on the object.
        /// </summary>
        internal static void Invoke(NetworkIdentity identity, int hash, NetworkReader reader)
        {
            if (!delegates.TryGetValue(hash, out var entry))
            {
                Debug.LogError($"Found no receiver for incoming hash [{hash}] on {identity.gameObject.name}");
                return;
            }
            if (identity.GetComponent(entry.type) is not NetworkBehaviour behaviour)
            {
                Debug.LogError($"Found no behaviour {entry.type.Name} on {identity.gameObject.name} for hash [{hash}]");
                return;
            }
            entry.invoke(behaviour, reader);
        }

        /// <summary>
        /// A client sends a command to the server over the client's ready connection.
        /// </summary>
        protected void SendCommandInternal(NetworkWriter writer, int channelId, string cmdName)
        {
            if (!isLocalPlayer && !hasAuthority)
            {
                Debug.LogWarning($"Trying to send command for object without authority: {cmdName}");
                return;
            }
            NetworkConnection connection = identity.client?.connection ?? ClientScene.readyConnection;
            if (connection == null)
            {
                Debug.LogError($"Send command attempted with no client running [client={connection}].");
                return;
            }
            writer.FinishMessage();
            connection.SendWriter(writer, channelId);
        }

        protected void SendTargetRPCInternal(NetworkConnection conn, NetworkWriter writer, int channelId, string rpcName)
        {
            if (!isServer)
            {
                Debug.LogWarning($"TargetRpc call on un-spawned object: {rpcName}");
                return;
            }
            writer.FinishMessage();
            conn.SendWriter(writer, channelId);
        }

        /// <summary>
        /// Unity's Instantiate copies only serialized fields (public or [SerializeField]); the others come from the
        /// constructor. The stand-in's Instantiate copies every field, which would leave a client's copy sharing
        /// collections with the prefab (and so with the host's copies), so a client's copy takes those fields fresh.
        /// </summary>
        internal void TakeUnserializedFields()
        {
            object fresh = Activator.CreateInstance(GetType(), true);
            for (Type type = GetType(); type != typeof(NetworkBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (!field.IsDefined(typeof(SerializeField), false))
                    {
                        field.SetValue(this, field.GetValue(fresh));
                    }
                }
            }
        }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute
    {
    }

    public class NetworkCRC
    {
        public static void RegisterBehaviour(string name, int channel)
        {
        }
    }
}
