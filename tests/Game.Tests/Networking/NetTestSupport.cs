using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Game.Tests.Networking
{
    /// <summary>
    /// A networked test object: one RPC per receiver kind, each recording what it received.
    /// </summary>
    public class NetTestBehaviour : HawkNetworkBehaviour
    {
        public byte RPC_TO_SERVER;
        public byte RPC_TO_ALL;
        public byte RPC_TO_OTHERS;
        public byte RPC_TO_OWNER;
        public byte RPC_BUFFERED;

        [NonSerialized]
        public List<string> received = new List<string>();

        [NonSerialized]
        public List<bool> ownershipChanges = new List<bool>();

        protected override void RegisterRPCs(HawkNetworkObject networkObject)
        {
            base.RegisterRPCs(networkObject);
            RPC_TO_SERVER = networkObject.RegisterRPC((reader, info) => received.Add("server:" + reader.ReadString()));
            RPC_TO_ALL = networkObject.RegisterRPC((reader, info) => received.Add("all:" + reader.ReadInt32()));
            RPC_TO_OTHERS = networkObject.RegisterRPC((reader, info) => received.Add("others:" + reader.ReadBoolean()));
            RPC_TO_OWNER = networkObject.RegisterRPC((reader, info) => received.Add("owner:" + reader.ReadVector3()));
            RPC_BUFFERED = networkObject.RegisterRPC((reader, info) => received.Add("buffered:" + reader.ReadUInt32()));
        }

        protected override void NetworkStart(HawkNetworkObject networkObject)
        {
            base.NetworkStart(networkObject);
            networkObject.ownershipChanged.AddCallback(bIsOwner => ownershipChanges.Add(bIsOwner));
        }

        public int Count(string entry)
        {
            return received.FindAll(x => x == entry).Count;
        }
    }

    /// <summary>
    /// A sub-behaviour on a child of a NetTestBehaviour: it takes part in the setup phases and
    /// registers an RPC of its own.
    /// </summary>
    public class NetTestSubBehaviour : HawkNetworkSubBehaviour
    {
        public byte RPC_SUB;

        [NonSerialized]
        public List<string> phases = new List<string>();

        [NonSerialized]
        public List<string> received = new List<string>();

        public override void RegisterRPCs(HawkNetworkObject networkObject)
        {
            base.RegisterRPCs(networkObject);
            phases.Add("RegisterRPCs");
            RPC_SUB = networkObject.RegisterRPC((reader, info) => received.Add("sub:" + reader.ReadString()));
        }

        public override void NetworkStart(HawkNetworkObject networkObject)
        {
            base.NetworkStart(networkObject);
            phases.Add("NetworkStart");
        }

        public override void NetworkPost(HawkNetworkObject networkObject)
        {
            base.NetworkPost(networkObject);
            phases.Add("NetworkPost");
        }
    }

    public static class NetTest
    {
        private static readonly FieldInfo AssetIdField = typeof(HawkNetworkBehaviour).GetField("assetID", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A free UDP port on the loopback address.
        /// </summary>
        public static ushort FreePort()
        {
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return (ushort)((IPEndPoint)socket.Client.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Runs frames (letting the transport's thread work between them) until the condition
        /// holds or the time is up.
        /// </summary>
        public static bool Pump(Func<bool> condition, int timeoutMs = 5000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                if (condition())
                {
                    return true;
                }
                EngineLoop.Step();
                Thread.Sleep(1);
            }
            return condition();
        }

        public static void PumpFrames(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.Step();
                Thread.Sleep(1);
            }
        }

        public static LiteNetworkManager NewManager(string name, string playerName)
        {
            var gameObject = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            var manager = gameObject.AddComponent<LiteNetworkManager>();
            manager.playerName = playerName;
            return manager;
        }

        /// <summary>
        /// A network prefab with the given asset id, as the editor would set it.
        /// </summary>
        public static NetTestBehaviour NewPrefab(string name, Guid assetId)
        {
            GameObject prefab = EngineLoop.NewPrefab(name, typeof(NetTestBehaviour));
            var child = new GameObject(name + "Part");
            child.transform.SetParent(prefab.transform, false);
            child.AddComponent<NetTestSubBehaviour>();
            var behaviour = prefab.GetComponent<NetTestBehaviour>();
            AssetIdField.SetValue(behaviour, assetId.ToString());
            return behaviour;
        }

        /// <summary>
        /// Hosts on a free port and joins one client to it; both accepted.
        /// </summary>
        public static (LiteNetworkManager host, LiteNetworkManager client, ushort port) HostAndJoin(int maxPlayers = 4)
        {
            ushort port = FreePort();
            var host = NewManager("Host", "HostPlayer");
            var client = NewManager("Client", "ClientPlayer");
            host.HostServer(maxPlayers, port);
            client.JoinServer("127.0.0.1", port);
            bool accepted = Pump(() => host.GetPlayers().Count == 2 && client.GetPlayers().Count == 1 && client.HasFlushed());
            if (!accepted)
            {
                throw new InvalidOperationException("The client was not accepted by the host");
            }
            return (host, client, port);
        }

        /// <summary>
        /// Errors and exceptions logged since the last call of CaptureErrors.
        /// </summary>
        public static readonly List<string> Errors = new List<string>();
        private static bool capturing;

        public static void CaptureErrors()
        {
            lock (Errors)
            {
                Errors.Clear();
            }
            if (!capturing)
            {
                capturing = true;
                Application.logMessageReceivedThreaded += (condition, stackTrace, type) =>
                {
                    if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                    {
                        lock (Errors)
                        {
                            Errors.Add(condition);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Empties HawkSceneManager's static request queue, which outlives EngineLoop.Reset, so a
        /// load left unfinished by an earlier test cannot hold this one up.
        /// </summary>
        public static void ResetSceneQueue()
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
            Type type = typeof(HawkSceneManager);
            foreach (string name in new[] { "pendingLoadingUnloading", "loadedAddressableScenes", "loadingScenes", "unloadingScenes", "stackDestroyObjects" })
            {
                object collection = type.GetField(name, Static)?.GetValue(null);
                collection?.GetType().GetMethod("Clear")?.Invoke(collection, null);
            }
            type.GetField("processingCount", Static)?.SetValue(null, 0);
            type.GetField("activeSceneData", Static)?.SetValue(null, null);
        }

        /// <summary>
        /// Runs the public static method <paramref name="method"/> of <paramref name="type"/> on a
        /// thread of its own in a load context of its own (its own engine, game and networking
        /// statics, as a second copy of the game would have); only system types cross over.
        /// </summary>
        public static Task<string> StartPeer(Type type, string method, params object[] args)
        {
            MethodInfo run = Isolated.Load(type, method);
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // Types named at run time (the save files' BinaryFormatter) resolve in the peer's own context, not its starter's.
                    using (AssemblyLoadContext.GetLoadContext(run.DeclaringType.Assembly).EnterContextualReflection())
                    {
                        return (string)run.Invoke(null, args);
                    }
                }
                catch (TargetInvocationException e)
                {
                    return e.InnerException.ToString();
                }
            }, TaskCreationOptions.LongRunning);
        }

        public static void Shutdown(params HawkNetworkManager[] managers)
        {
            foreach (var manager in managers)
            {
                if (manager)
                {
                    manager.Disconnect();
                }
            }
            EngineLoop.Reset();
            Addressables.ResetRegistry();
        }
    }
}
