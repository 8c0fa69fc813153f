/*
 * Rides on every player's network object and tells host and clients which of them run the mod.
 * A client's local player registers with the host by command; the host keeps that connection as a
 * target of the mod's target RPCs and confirms, after which the client knows the host is modded and
 * sends the sources of its blast, bullet and overlap attacks through commands on localUser. The
 * host's own player is served in place and is never a target.
 */
using System;
using System.Collections.Generic;
using ItemStatistics.Networking;
using RoR2;

namespace ItemStatistics.Components
{
    public class TrackModdedUsers : NetworkBehaviour
    {
        /// <summary>
        /// True on a client once the host has confirmed it runs the mod.
        /// </summary>
        public static bool isModdedServer;
        /// <summary>
        /// Set only on the instance that the local player owns. When that instance is destroyed,
        /// this and isModdedServer are cleared, so a new session starts unconfirmed.
        /// </summary>
        public static TrackModdedUsers localUser;

        /// <summary>
        /// Host side: the modded clients' connections, renewed as they register and leave.
        /// </summary>
        public static NetworkConnection[] validTargets = Array.Empty<NetworkConnection>();
        /// <summary>
        /// TrackedInventory.Update checks this, so the host sends no statistics until a remote
        /// modded client has registered.
        /// </summary>
        public static bool hasTargets => validTargets.Length > 0;

        /// <summary>
        /// The list is the working set, and validTargets is rebuilt from it as a new array after
        /// each change. A connection that registers twice is listed twice, and one Remove drops
        /// only one of those entries.
        /// </summary>
        static readonly List<NetworkConnection> targets = new();

        /// <summary>
        /// Each command and target RPC handler is registered under a fixed hash. StartCommand and
        /// CallTargetConfirm write the same constants into outgoing messages, so both peers need
        /// these values to agree for a message to reach its handler.
        /// </summary>
        static TrackModdedUsers()
        {
            kCmdCmdRegister = 1268716254;
            RegisterCommandDelegate(typeof(TrackModdedUsers), kCmdCmdRegister, InvokeCmdCmdRegister);
            kCmdCmdBlastAttack = -1632713904;
            RegisterCommandDelegate(typeof(TrackModdedUsers), kCmdCmdBlastAttack, InvokeCmdCmdBlastAttack);
            kCmdCmdBulletAttack = 884312611;
            RegisterCommandDelegate(typeof(TrackModdedUsers), kCmdCmdBulletAttack, InvokeCmdCmdBulletAttack);
            kCmdCmdOverlapAttack = -392004187;
            RegisterCommandDelegate(typeof(TrackModdedUsers), kCmdCmdOverlapAttack, InvokeCmdCmdOverlapAttack);

            kTargetRpcTargetConfirm = 1551690812;
            RegisterRpcDelegate(typeof(TrackModdedUsers), kTargetRpcTargetConfirm, InvokeRpcTargetConfirm);
            NetworkCRC.RegisterBehaviour("TrackModdedUsers", 0);
        }

        void Start()
        {
            // Only the local player's copy registers, so each client sends one CmdRegister for its
            // own player object.
            if (isLocalPlayer)
            {
                localUser = this;
                // On the host this runs CmdRegister directly, and that call returns early for the
                // local connection.
                CallCmdRegister();
            }
        }

        void OnDestroy()
        {
            if (localUser == this)
            {
                localUser = null;
                isModdedServer = false;
            }
            // A connection is removed only on the host and only if it was listed. The array is
            // rebuilt only when an entry was actually removed, which leaves the host's own player
            // untouched.
            if (NetworkServer.active && targets.Remove(connectionToClient))
            {
                validTargets = targets.ToArray();
            }
        }

        [Command]
        void CmdRegister()
        {
            // The host's own player arrives over a local connection and is never added. In a
            // session with no remote modded client, validTargets therefore stays empty.
            if (connectionToClient is ULocalConnectionToClient)
            {
                return;
            }
            targets.Add(connectionToClient);
            validTargets = targets.ToArray();
            // The confirmation goes only to the client that just registered.
            CallTargetConfirm(new[] { connectionToClient });
        }

        [TargetRpc]
        void TargetConfirm(NetworkConnection[] targets)
        {
            // The targets parameter is not read here. Receiving the RPC is the confirmation.
            isModdedServer = true;
        }

        /// <summary>
        /// The game's own handling of a reported blast, with the source the message carries.
        /// </summary>
        [Command]
        void CmdBlastAttack(BlastMessage message)
        {
            BlastAttack.PerformDamageServer(in message.blastAttack);
        }

        /// <summary>
        /// The buffer is the whole bullet message as the client wrote it, so its size and type
        /// are read past before the generated handler reads the hits.
        /// </summary>
        [Command]
        void CmdBulletAttack(BulletMessage message)
        {
            var reader = new NetworkReader(message.buffer);
            reader.ReadUInt16();
            reader.ReadInt16();
            // The null-conditional call skips delivery when no handler has been assigned. The
            // source index is passed along with the reader, which is now positioned at the hit
            // data.
            NetworkHooks.modified_HandleBulletDamage?.Invoke(reader, message.source_index);
        }

        [Command]
        void CmdOverlapAttack(OverlapMessage message)
        {
            // As with bullets, this does nothing when no handler has been assigned.
            NetworkHooks.modified_HandleOverlapAttackHits?.Invoke(message);
        }

        #region NETWORK GENERATED CODE!

        /// <summary>
        /// Each Invoke method is a registered receiver. It refuses to run where no server is
        /// active, then reads the arguments in the order the matching Call method wrote them.
        /// </summary>
        protected static void InvokeCmdCmdRegister(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdRegister called on client.");
                return;
            }
            ((TrackModdedUsers)obj).CmdRegister();
        }

        protected static void InvokeCmdCmdBlastAttack(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdBlastAttack called on client.");
                return;
            }
            ((TrackModdedUsers)obj).CmdBlastAttack(BlastMessage.Deserialize(reader));
        }

        protected static void InvokeCmdCmdBulletAttack(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdBulletAttack called on client.");
                return;
            }
            ((TrackModdedUsers)obj).CmdBulletAttack(BulletMessage.Deserialize(reader));
        }

        protected static void InvokeCmdCmdOverlapAttack(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("Command CmdOverlapAttack called on client.");
                return;
            }
            ((TrackModdedUsers)obj).CmdOverlapAttack(OverlapMessage.Deserialize(reader));
        }

        /// <summary>
        /// The message carries nothing after its header, so TargetConfirm receives null for its
        /// targets.
        /// </summary>
        protected static void InvokeRpcTargetConfirm(NetworkBehaviour obj, NetworkReader reader)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("TargetRPC TargetConfirm called on server.");
                return;
            }
            ((TrackModdedUsers)obj).TargetConfirm(null);
        }

        /// <summary>
        /// On the host, each Call method runs the command body directly without building a message.
        /// On a client, it builds the shared header and sends the command on channel 0.
        /// </summary>
        public void CallCmdRegister()
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdRegister called on server.");
                return;
            }
            if (base.isServer)
            {
                CmdRegister();
                return;
            }
            NetworkWriter networkWriter = StartCommand(kCmdCmdRegister);
            SendCommandInternal(networkWriter, 0, "CmdRegister");
        }

        public void CallCmdBlastAttack(BlastMessage message)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdBlastAttack called on server.");
                return;
            }
            if (base.isServer)
            {
                CmdBlastAttack(message);
                return;
            }
            NetworkWriter networkWriter = StartCommand(kCmdCmdBlastAttack);
            // The order written here must match BlastMessage.Deserialize in
            // InvokeCmdCmdBlastAttack.
            BlastMessage.Serialize(networkWriter, message);
            SendCommandInternal(networkWriter, 0, "CmdBlastAttack");
        }

        public void CallCmdBulletAttack(BulletMessage message)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdBulletAttack called on server.");
                return;
            }
            if (base.isServer)
            {
                CmdBulletAttack(message);
                return;
            }
            NetworkWriter networkWriter = StartCommand(kCmdCmdBulletAttack);
            // The whole message goes out, buffer included. CmdBulletAttack reads past the buffer's
            // own leading size and type before it passes the buffer on.
            BulletMessage.Serialize(networkWriter, message);
            SendCommandInternal(networkWriter, 0, "CmdBulletAttack");
        }

        public void CallCmdOverlapAttack(OverlapMessage message)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError("Command function CmdOverlapAttack called on server.");
                return;
            }
            if (base.isServer)
            {
                CmdOverlapAttack(message);
                return;
            }
            NetworkWriter networkWriter = StartCommand(kCmdCmdOverlapAttack);
            OverlapMessage.Serialize(networkWriter, message);
            SendCommandInternal(networkWriter, 0, "CmdOverlapAttack");
        }

        /// <summary>
        /// One message is built and sent unchanged to each listed connection. An empty array sends
        /// nothing.
        /// </summary>
        public void CallTargetConfirm(NetworkConnection[] targets)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("TargetRPC Function TargetConfirm called on client.");
                return;
            }
            NetworkWriter networkWriter = new NetworkWriter();
            // The header matches the one StartCommand builds but uses a different second short.
            // The hash and netId then let the client find the handler and the object.
            networkWriter.Write((short)0);
            networkWriter.Write((short)2);
            networkWriter.WritePackedUInt32((uint)kTargetRpcTargetConfirm);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            for (int i = 0; i < targets.Length; i++)
            {
                SendTargetRPCInternal(targets[i], networkWriter, 0, "TargetConfirm");
            }
        }

        /// <summary>
        /// This header is shared by every command: two shorts, the handler hash as a packed uint,
        /// then this object's netId, which the host uses to find the instance to call.
        /// </summary>
        NetworkWriter StartCommand(int hash)
        {
            NetworkWriter networkWriter = new NetworkWriter();
            networkWriter.Write((short)0);
            networkWriter.Write((short)5);
            networkWriter.WritePackedUInt32((uint)hash);
            networkWriter.Write(GetComponent<NetworkIdentity>().netId);
            return networkWriter;
        }

        /// <summary>
        /// These values are assigned once, in the static constructor, before any message can be
        /// sent or received.
        /// </summary>
        private static int kCmdCmdRegister;
        private static int kCmdCmdBlastAttack;
        private static int kCmdCmdBulletAttack;
        private static int kCmdCmdOverlapAttack;
        private static int kTargetRpcTargetConfirm;
        #endregion
    }
}
