using System;
using System.Threading;
using Game.Tests.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Tests.WobbleRun
{
    /// <summary>
    /// A remote player: a second copy of the game in its own load context (see NetTest.StartPeer:
    /// its own engine and networking statics, as a second process would have), which joins the
    /// host and runs its frames until told to stop. It follows the host into the race scene;
    /// everything the race does is decided on the host.
    /// </summary>
    public static class WobbleRunPeer
    {
        public static string RunClient(int port, string scenePath, Func<bool> stop)
        {
            EngineLoop.Reset();
            NetTest.ResetSceneQueue();
            SceneManager.RegisterScene(scenePath);
            var client = NetTest.NewManager("Client", "RemotePlayer");
            // The game's copy answers the host's version check, as its network manager sets up.
            client.SetAuthenticator(new ConnectAuthentication());
            try
            {
                client.JoinServer("127.0.0.1", (ushort)port);
                while (!stop())
                {
                    EngineLoop.Step();
                    Thread.Sleep(1);
                }
                return client.IsConnected() ? "connected" : "disconnected";
            }
            finally
            {
                client.Disconnect();
            }
        }
    }
}
