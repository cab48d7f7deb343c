using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Game.Tests.Cabinets;
using Game.Tests.Networking;
using HawkNetworking;
using ModWobblyLife;
using ModWobblyLife.Network;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace Game.Tests.WobbleRun
{
    /// <summary>
    /// A Wobble Run session as the game brings it up: the start's registrations, the game instance,
    /// a host with remote players (each a peer in its own load context), and the race scene loaded
    /// through the network's scene manager: the start's map (the mod's network manager with the
    /// race's prefabs, the WobbleRunGamemode with its intro camera, spawn points and podium) and
    /// the course (the position line, checkpoints, the finish, a death area and an obstacle). The mod's gamemode then spawns each
    /// player's WobbleRunPlayerController and, in the intro, their characters.
    /// </summary>
    public sealed class WobbleRunRig : IDisposable
    {
        public const string SceneAddress = "Arcade/WobbleRun/Scenes/WobbleRun";
        public const string ScenePath = "Arcade/WobbleRun/Scenes/WobbleRun.unity";

        public LiteNetworkManager host;
        public WobbleRunGamemode gamemode;
        public WobbleRunCheckpoint checkpointNear;
        public WobbleRunCheckpoint checkpointFar;
        public WobbleRunWinCheckpoint finish;
        public WobbleRunDeathArea deathArea;
        public WobbleRunObstaclePointToPoint obstacle;
        public WobblyPlayerCharacterTrigger obstacleArea;
        public Rigidbody obstacleBody;
        public ushort port;

        private readonly List<Task<string>> peers = new List<Task<string>>();
        private Type previousManagerType;
        private volatile bool stopPeers;

        /// <summary>The host's player and one remote player, the mode's settings as given.</summary>
        public static WobbleRunRig Build(Dictionary<string, object> settings = null)
        {
            var rig = new WobbleRunRig();
            EngineLoop.Reset();
            Addressables.ResetRegistry();
            NetTest.ResetSceneQueue();
            NetTest.CaptureErrors();
            DropStaleModHandlers();

            rig.previousManagerType = HawkNetworkManager.HawkNetworkManagerType;
            HawkNetworkManager.HawkNetworkManagerType = typeof(LiteNetworkManager);

            Program.RegisterResources();
            Program.RegisterAddressables();
            SceneManager.RegisterScene(ScenePath, scene => SceneManager.WakeSceneObjects(Program.WobbleRun().Concat(rig.Course()).ToArray()));

            rig.port = NetTest.FreePort();
            rig.host = NetTest.NewManager("Host", "HostPlayer");
            rig.host.HostServer(8, rig.port);

            SceneManager.WakeSceneObjects(Program.GameInstanceObject());
            if (!NetTest.Pump(() => UnitySingleton<PersistentContentManager>.Instance.IsLoaded()))
            {
                throw new InvalidOperationException("Persistent content did not load");
            }
            if (settings != null)
            {
                // What the lobby hands on from the mode's settings screen.
                UnitySingleton<ArcadeGamemodeSettingsManager>.Instance.ApplyModifiedSettings(settings);
            }

            rig.AddRemotePlayer();

            HawkSceneManager.LoadSceneAsync(new LoadUnloadSceneData(SceneAddress, true, LoadSceneMode.Single));
            if (!NetTest.Pump(() => rig.Controllers().Count == 2, 10000))
            {
                throw new InvalidOperationException("The gamemode did not spawn the race's controllers: " + string.Join(" | ", NetTest.Errors));
            }
            rig.gamemode = UnityEngine.Object.FindObjectOfType<WobbleRunGamemode>();
            SessionKit.AwaitLocalPlayersUI();
            return rig;
        }

        /// <summary>A remote player joins the host (during the race, a late joiner).</summary>
        public void AddRemotePlayer()
        {
            int before = host.GetPlayers().Count;
            Task<string> peer = NetTest.StartPeer(typeof(WobbleRunPeer), nameof(WobbleRunPeer.RunClient), (int)port, ScenePath, (Func<bool>)(() => stopPeers));
            peers.Add(peer);
            if (!NetTest.Pump(() => host.GetPlayers().Count == before + 1, 10000))
            {
                throw new InvalidOperationException("The remote player was not accepted by the host: " + (peer.IsCompleted ? peer.Exception?.ToString() ?? peer.Result : "peer running"));
            }
        }

        /// <summary>
        /// The mod API's static prepare events outlive EngineLoop.Reset; the handler of an earlier
        /// test's world would still answer them. A new process starts without them.
        /// </summary>
        private static void DropStaleModHandlers()
        {
            foreach (Type type in new[] { typeof(ModBaseGamemode), typeof(ModNetworkBehaviour), typeof(ModNetworkObject), typeof(ModTransformSync), typeof(ModSurfaceMaterial), typeof(ModCameraFocus), typeof(ModPlatform), typeof(ModNetworkManager), typeof(ModWobblyLife.UI.ModUIElement) })
            {
                foreach (EventInfo e in type.GetEvents(BindingFlags.Static | BindingFlags.Public))
                {
                    type.GetField(e.Name, BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, null);
                }
            }
        }

        // ---- content -------------------------------------------------------------------------

        private static ModPlayerCharacterSpawnPoint SpawnPoint(GameObject parent, string name, Vector3 position)
        {
            return CabinetKit.Child(parent, name, position).AddComponent<ModPlayerCharacterSpawnPoint>();
        }

        /// <summary>A networked trigger of the course: its own network object, a trigger collider.</summary>
        private static T Trigger<T>(string name, Vector3 position, List<GameObject> roots) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = position;
            go.AddComponent<StaticObject>();
            go.AddComponent<BoxCollider>().isTrigger = true;
            roots.Add(go);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// The race course. It runs along a line from (0,0,0) to (0,0,10) to (10,0,10), 20 long;
        /// the finish is at its end.
        /// </summary>
        internal List<GameObject> Course()
        {
            var roots = new List<GameObject>();

            var line = new GameObject("PositionLine");
            line.SetActive(false);
            GameObject points = CabinetKit.Child(line, "Points", Vector3.zero);
            CabinetKit.Child(points, "P0", new Vector3(0f, 0f, 0f));
            CabinetKit.Child(points, "P1", new Vector3(0f, 0f, 10f));
            CabinetKit.Child(points, "P2", new Vector3(10f, 0f, 10f));
            CabinetKit.Set(line.AddComponent<WobbleRunPositionLineSystem>(), "pointParent", points.transform);
            roots.Add(line);

            var checkpoints = new GameObject("CheckpointSystem");
            checkpoints.SetActive(false);
            checkpoints.AddComponent<WobbleRunCheckpointSystem>();
            roots.Add(checkpoints);

            checkpointNear = Trigger<WobbleRunCheckpoint>("CheckpointNear", new Vector3(0f, 0f, 4f), roots);
            CabinetKit.Set(checkpointNear, "spawnPoints", new[] { SpawnPoint(checkpointNear.gameObject, "Respawn", new Vector3(0f, 0f, 1f)) });
            checkpointFar = Trigger<WobbleRunCheckpoint>("CheckpointFar", new Vector3(5f, 0f, 10f), roots);
            CabinetKit.Set(checkpointFar, "spawnPoints", new[] { SpawnPoint(checkpointFar.gameObject, "Respawn", new Vector3(1f, 0f, 0f)) });
            finish = Trigger<WobbleRunWinCheckpoint>("Finish", new Vector3(10f, 0f, 10f), roots);

            var death = new GameObject("DeathArea");
            death.SetActive(false);
            death.AddComponent<BoxCollider>().isTrigger = true;
            deathArea = death.AddComponent<WobbleRunDeathArea>();
            roots.Add(death);

            // An obstacle: a pusher moving between two points while a player is in its area,
            // knocking out whoever it hits hard enough.
            var obstacleObject = new GameObject("Pusher");
            obstacleObject.SetActive(false);
            obstacleObject.transform.position = new Vector3(0f, 0f, 6f);
            obstacle = obstacleObject.AddComponent<WobbleRunObstaclePointToPoint>();
            GameObject area = CabinetKit.Child(obstacleObject, "Area", Vector3.zero);
            area.AddComponent<BoxCollider>().isTrigger = true;
            obstacleArea = area.AddComponent<WobblyPlayerCharacterTrigger>();
            GameObject pusher = CabinetKit.Child(obstacleObject, "Arm", new Vector3(-3f, 0f, 0f));
            obstacleBody = pusher.AddComponent<Rigidbody>();
            obstacleBody.isKinematic = true;
            pusher.AddComponent<BoxCollider>();
            pusher.AddComponent<WobblyRunKnockoutOnImpact>();
            var pointsData = new WobbleRunObstaclePointToPointData
            {
                rigidbody = obstacleBody,
                points = new[] { CabinetKit.Child(obstacleObject, "Left", new Vector3(-3f, 0f, 0f)).transform, CabinetKit.Child(obstacleObject, "Right", new Vector3(3f, 0f, 0f)).transform },
                speed = 0.5f,
            };
            CabinetKit.Set(obstacle, "areaTrigger", obstacleArea);
            CabinetKit.Set(obstacle, "pointsData", new[] { pointsData });
            roots.Add(obstacleObject);

            return roots;
        }

        // ---- the session -----------------------------------------------------------------------

        /// <summary>The race's controllers as the mod sees them, in the order they arrived.</summary>
        public List<WobbleRunPlayerController> Controllers()
        {
            var list = new List<ModPlayerController>();
            ModInstance.Instance.GetModPlayerControllers(list);
            return list.ConvertAll(x => x as WobbleRunPlayerController);
        }

        public WobbleRunPlayerController HostPlayer => Controllers().Find(x => x.GetPlayerControllerRaw().networkObject.GetOwner().IsHost);

        public WobbleRunPlayerController RemotePlayer => Controllers().Find(x => !x.GetPlayerControllerRaw().networkObject.GetOwner().IsHost);

        public ulong Timestep => host.GetTimestep();

        /// <summary>A time as the podium and the stopwatch show it: m:ss. then the milliseconds smaller.</summary>
        public static string Shown(ulong milliseconds)
        {
            TimeSpan ts = TimeSpan.FromMilliseconds(milliseconds);
            return ts.Minutes + ":" + ts.Seconds.ToString("D2") + ".<size=60%>" + ts.Milliseconds.ToString("D3") + "</size>";
        }

        /// <summary>
        /// The moment the host player's finish countdown runs out, as its HUD counts to it; 0
        /// while none is shown.
        /// </summary>
        public ulong FinishCountdownEnd()
        {
            foreach (UIPlayerBasedWobbleRunGameplayCountdownTimer timer in UnityEngine.Object.FindObjectsOfType<UIPlayerBasedWobbleRunGameplayCountdownTimer>())
            {
                if (timer.gameObject.scene.IsValid() && timer.IsShowing())
                {
                    return CabinetKit.Get<ulong>(timer, "endTimestep");
                }
            }
            return 0;
        }

        public static PlayerCharacter CharacterOf(ModPlayerController controller)
        {
            return controller.GetPlayerControllerRaw().GetPlayerCharacter();
        }

        /// <summary>The collider of a player's body, as physics would report it to a trigger.</summary>
        public static Collider BodyOf(ModPlayerController controller)
        {
            return CharacterOf(controller).GetPlayerBody().GetComponent<Collider>();
        }

        /// <summary>Where a player's character is: its feet, which the spawn places.</summary>
        public static Vector3 PositionOf(ModPlayerController controller)
        {
            return CharacterOf(controller).GetCenterFeetPosition();
        }

        /// <summary>Physics reports the player's body entering the trigger.</summary>
        public static void Enter(Component trigger, ModPlayerController controller)
        {
            trigger.gameObject.SendMessage("OnTriggerEnter", BodyOf(controller));
        }

        public static void Exit(Component trigger, ModPlayerController controller)
        {
            trigger.gameObject.SendMessage("OnTriggerExit", BodyOf(controller));
        }

        /// <summary>Whether the gamemode holds the player's transform input off.</summary>
        public bool IsInputHeld(ModPlayerController controller)
        {
            PlayerControllerInputManager input = controller.GetPlayerControllerRaw().GetPlayerControllerInputManager();
            return System.Linq.Enumerable.Contains(System.Linq.Enumerable.Cast<object>(CabinetKit.Get<System.Collections.IEnumerable>(input, "inputDisableHandles")), gamemode);
        }

        /// <summary>The errors logged from the race's own code.</summary>
        public static List<string> RaceErrors()
        {
            lock (NetTest.Errors)
            {
                return NetTest.Errors.FindAll(e => e.Contains("WobbleRun") || e.Contains("ModWobblyLife"));
            }
        }

        /// <summary>Runs the race from the scene's start until the players race.</summary>
        public void RunToGame()
        {
            if (!NetTest.Pump(() => Controllers().TrueForAll(x => x.GetControllerStopWatch().GetDuration() > 0), 15000))
            {
                throw new InvalidOperationException("The race did not start: " + string.Join(" | ", NetTest.Errors));
            }
        }

        public void Dispose()
        {
            stopPeers = true;
            foreach (Task<string> peer in peers)
            {
                NetTest.Pump(() => peer.IsCompleted, 3000);
            }
            // The session's scripts are switched off as at the end of the game, so their
            // OnDisable drops what they hooked into static events; one switched off may touch a
            // singleton that comes anew, so this repeats until nothing is left on.
            host.Disconnect();
            for (int pass = 0; pass < 5; pass++)
            {
                MonoBehaviour[] enabled = Array.FindAll(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(), x => x && x.enabled);
                if (enabled.Length == 0)
                {
                    break;
                }
                foreach (MonoBehaviour behaviour in enabled)
                {
                    try
                    {
                        behaviour.enabled = false;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            NetTest.Shutdown(host);
            HawkNetworkManager.HawkNetworkManagerType = previousManagerType;
        }
    }
}
