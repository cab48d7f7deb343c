using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace Game.Tests
{
    /// <summary>
    /// A player hosting a game on loopback: the start's registries and scenes, the network prefabs of the
    /// place under test listed in the game's registered behaviours (see SessionKit.NetworkPrefab),
    /// the start's game instance with its content and save slot, and this machine hosting; then the
    /// place, loaded as a scene of the world holding an instance of each of its prefabs, or objects
    /// placed by the host (see CabinetSeat). Run inside Isolated.
    /// </summary>
    public sealed class HostSession
    {
        private const string PlaceAddress = "Game/Scenes/Island/Place";

        public readonly List<string> errors;

        public HostSession()
        {
            EngineLoop.Reset();
            ReInput.ResetStandIn();
            errors = CabinetKit.CaptureErrors();
            HawkNetworkManager.HawkNetworkManagerType = typeof(LiteNetworkManager);
            Application.SetPersistentDataPath(Path.Combine(Path.GetTempPath(), "island-tests", Guid.NewGuid().ToString("N")));
            Program.RegisterResources();
            Program.RegisterAddressables();
            Program.RegisterScenes();
        }

        /// <summary>The game instance wakes and loads its content and the save slot, and this machine hosts.</summary>
        public void Start()
        {
            NetTest.NewManager("Host", "HostPlayer").HostServer(4, NetTest.FreePort());
            SceneManager.WakeSceneObjects(Program.GameInstanceObject());
            if (!NetTest.Pump(() => UnitySingleton<PersistentContentManager>.Instance.IsLoaded() && SaveGameManager.Instance.GetActiveSlotData() != null))
            {
                throw new InvalidOperationException("Persistent content or the save slot did not load: " + string.Join(" | ", errors));
            }
        }

        /// <summary>The session ends: the engine's objects go, and the save's folder.</summary>
        public static void Stop()
        {
            EngineLoop.Reset();
            try
            {
                Directory.Delete(Application.persistentDataPath, true);
            }
            catch (IOException)
            {
                // The save may still be writing; the temporary folder is left behind.
            }
        }

        /// <summary>The place loads with the given prefabs in it; returns their instances there.</summary>
        public GameObject[] Load(params GameObject[] place)
        {
            var instances = new GameObject[place.Length];
            SceneManager.RegisterScene(PlaceAddress + ".unity", scene =>
            {
                for (int i = 0; i < place.Length; i++)
                {
                    instances[i] = UnityEngine.Object.Instantiate(place[i]);
                    instances[i].name = place[i].name;
                }
            });
            HawkSceneManager.LoadSceneAsync(new LoadUnloadSceneData(PlaceAddress, true, LoadSceneMode.Single));
            if (!NetTest.Pump(() => Array.TrueForAll(instances, x => x && (!x.GetComponent<HawkNetworkBehaviour>() || x.GetComponent<HawkNetworkBehaviour>().networkObject != null))))
            {
                throw new InvalidOperationException("The place did not load: " + string.Join(" | ", errors));
            }
            return instances;
        }
    }
}
