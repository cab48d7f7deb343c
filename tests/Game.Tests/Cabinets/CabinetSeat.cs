using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Tests.Cabinets
{
    /// <summary>
    /// How the game starts a cabinet for a player. The cabinet stands in the world as a
    /// networked object (a StaticObject) with a one-seat ActionEnterExitInteract; the game's
    /// session (the start's registries, the game instance, this machine hosting offline) spawns
    /// each local player's controller as the gamemode does and gives it its local id, which
    /// gives it its Rewired player. The player asks the seat to enter; the server seats the
    /// player and the seat reports its new driver, which starts the cabinet's game.
    /// </summary>
    public static class CabinetSeat
    {
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static string dataPath;

        /// <summary>
        /// Brings the game's session up: what the start registers, the first scene's game
        /// instance, and this machine hosting offline.
        /// </summary>
        private static void StartSession()
        {
            dataPath = Path.Combine(Path.GetTempPath(), "cabinet-tests", Guid.NewGuid().ToString("N"));
            Application.SetPersistentDataPath(dataPath);
            typeof(Program).GetMethod("RegisterResources", Static).Invoke(null, null);
            typeof(Program).GetMethod("RegisterAddressables", Static).Invoke(null, null);

            // Each local player's UI, which the player's local id assignment loads.
            GameObject playerUI = EngineLoop.NewPrefab("Player-Based-UI", typeof(PlayerBasedUI));
            UIPlayerBasedGameplayCanvas gameplayCanvas = CabinetKit.Child(playerUI, "Gameplay-Canvas", Vector3.zero).AddComponent<UIPlayerBasedGameplayCanvas>();
            CabinetKit.Set(gameplayCanvas, "externalCanvas", CabinetKit.Child(gameplayCanvas.gameObject, "External", Vector3.zero).AddComponent<UIPlayerBasedCanvas>());
            CabinetKit.Set(playerUI.GetComponent<PlayerBasedUI>(), "gameplayCanvas", gameplayCanvas);
            UnityEngine.AddressableAssets.Addressables.Register("Game/Prefabs/UI/Player-Based-UI.prefab", playerUI);

            var gameInstance = new GameObject("GameInstance");
            gameInstance.SetActive(false);
            gameInstance.AddComponent<GameInstance>();
            SceneManager.WakeSceneObjects(gameInstance);
            if (!EngineLoop.RunUntil(() => UnitySingleton<PersistentContentManager>.Instance.IsLoaded() && SaveGameManager.Instance.GetActiveSlotData() != null, 600))
            {
                throw new InvalidOperationException("Persistent content or the save slot did not load");
            }

            HawkNetworkManager.DefaultInstance.Offline();
            EngineLoop.Step();
        }

        /// <summary>
        /// A fresh engine and input, the errors logged from here on, and the game's session.
        /// </summary>
        public static List<string> BeginSession()
        {
            EngineLoop.Reset();
            ReInput.ResetStandIn();
            List<string> errors = CabinetKit.CaptureErrors();
            StartSession();
            return errors;
        }

        public static void StopSession()
        {
            EngineLoop.Reset();
            try
            {
                Directory.Delete(dataPath, true);
            }
            catch (IOException)
            {
                // The save may still be writing; the temporary folder is left behind.
            }
        }

        /// <summary>
        /// A cabinet prefab's root: the networked object and its one-seat enter/exit action.
        /// </summary>
        public static GameObject NewCabinetPrefab(string name)
        {
            GameObject root = EngineLoop.NewPrefab(name, typeof(StaticObject), typeof(ActionEnterExitInteract));
            PlayerSeat seat = CabinetKit.Child(root, "Seat", Vector3.zero).AddComponent<PlayerSeat>();
            object allocation = CabinetKit.Get<object>(root.GetComponent<ActionEnterExitInteract>(), "seatAllocation");
            CabinetKit.Set(allocation, "playerSeats", new[] { seat });
            return root;
        }

        /// <summary>The host places a networked prefab in the world; returns the instance.</summary>
        public static GameObject Place(GameObject prefab)
        {
            HawkNetworkBehaviour behaviour = prefab.GetComponent<HawkNetworkBehaviour>();
            CabinetKit.Set(behaviour, "assetID", Guid.NewGuid().ToString());
            HawkNetworkManager.DefaultInstance.RegisterPrefab(behaviour);
            return HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(prefab, (Vector3?)null).gameObject;
        }

        /// <summary>
        /// The local player of local id <paramref name="localPlayerid"/>: its controller spawned
        /// for this machine's connection and given its local id, as the gamemode does.
        /// </summary>
        public static PlayerController SpawnLocalPlayer(int localPlayerid)
        {
            GameObject prefab = EngineLoop.NewPrefab("PlayerController", typeof(PlayerController));
            PlayerController prefabController = prefab.GetComponent<PlayerController>();
            CabinetKit.Set(prefabController, "playerCharacterPrefab", EngineLoop.NewPrefab("PlayerCharacter", typeof(PlayerCharacter)).GetComponent<PlayerCharacter>());
            CabinetKit.Set(prefabController, "assetID", Guid.NewGuid().ToString());
            HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;
            manager.RegisterPrefab(prefabController);
            var controller = (PlayerController)manager.InstantiateNetworkPrefab(prefab, null, null, manager.GetMe());
            controller.SetLocalPlayerid(localPlayerid);
            EngineLoop.Step();
            return controller;
        }

        /// <summary>The player asks the cabinet's seat to enter, and the frames run on until seated.</summary>
        public static void Enter(GameObject cabinet, PlayerController controller)
        {
            ActionEnterExitInteract seat = cabinet.GetComponent<ActionEnterExitInteract>();
            seat.RequestEnter(controller);
            EngineLoop.RunUntil(() => seat.GetDriverController() == controller, 30);
        }

        /// <summary>The player asks the cabinet's seat to leave, and the frames run on until gone.</summary>
        public static void Exit(GameObject cabinet, PlayerController controller)
        {
            ActionEnterExitInteract seat = cabinet.GetComponent<ActionEnterExitInteract>();
            seat.RequestExit(controller);
            EngineLoop.RunUntil(() => seat.GetDriverController() != controller, 30);
        }

        /// <summary>
        /// A local player (local id <paramref name="localPlayerid"/>) sits down at the cabinet;
        /// returns the Rewired player of that local id.
        /// </summary>
        public static Player SitDown(GameObject cabinet, int localPlayerid)
        {
            PlayerController controller = SpawnLocalPlayer(localPlayerid);
            Enter(cabinet, controller);
            return PlatformInstance.Instance.GetRewiredPlayerByLocalID(localPlayerid);
        }
    }
}
