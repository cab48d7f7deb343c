using System;
using System.Collections.Generic;
using Game.Tests.Cabinets;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Game.Tests.Island
{
    /// <summary>
    /// The island's local players in a game session hosted offline (see CabinetSeat): each
    /// player's UI (the gameplay, gamemode and job canvases, the job canvas with its objective and
    /// answer panel) and minimap, and the players' controllers, spawned as the gamemode spawns them.
    /// </summary>
    public static class IslandPlayers
    {
        /// <summary>A network prefab registered with the host, as the game's registered behaviours list it.</summary>
        public static T Register<T>(T prefab) where T : HawkNetworkBehaviour
        {
            CabinetKit.Set(prefab, "assetID", Guid.NewGuid().ToString());
            HawkNetworkManager.DefaultInstance.RegisterPrefab(prefab);
            return prefab;
        }

        /// <summary>The game's session (see CabinetSeat) with the island players' UI; returns the errors logged from here on.</summary>
        public static List<string> BeginSession()
        {
            List<string> errors = CabinetSeat.BeginSession();
            RegisterPlayerUI();
            return errors;
        }

        private static void RegisterPlayerUI()
        {
            GameObject playerUI = EngineLoop.NewPrefab("Player-Based-UI", typeof(PlayerBasedUI));
            PlayerBasedUI ui = playerUI.GetComponent<PlayerBasedUI>();
            UIPlayerBasedGameplayCanvas gameplayCanvas = CabinetKit.Child(playerUI, "Gameplay-Canvas", Vector3.zero).AddComponent<UIPlayerBasedGameplayCanvas>();
            CabinetKit.Set(gameplayCanvas, "externalCanvas", CabinetKit.Child(gameplayCanvas.gameObject, "External", Vector3.zero).AddComponent<UIPlayerBasedCanvas>());
            CabinetKit.Set(ui, "gameplayCanvas", gameplayCanvas);
            CabinetKit.Set(ui, "gamemodeCanvas", CabinetKit.Child(playerUI, "Gamemode-Canvas", Vector3.zero).AddComponent<UIPlayerBasedGamemodeCanvas>());

            UIPlayerBasedJobCanvas jobCanvas = CabinetKit.Child(playerUI, "Job-Canvas", Vector3.zero).AddComponent<UIPlayerBasedJobCanvas>();
            UIJobComponentCanvas components = CabinetKit.Child(jobCanvas.gameObject, "Components", Vector3.zero).AddComponent<UIJobComponentCanvas>();
            UIJobComponentJobIconObjective objective = CabinetKit.Child(components.gameObject, "Objective", Vector3.zero).AddComponent<UIJobComponentJobIconObjective>();
            GameObject objectiveParent = CabinetKit.Child(objective.gameObject, "Text", Vector3.zero);
            CabinetKit.Set(objective, "objectiveParent", objectiveParent);
            CabinetKit.Set(objective, "objectiveText", objectiveParent.AddComponent<TextMeshProUGUI>());
            CabinetKit.Set(components, "jobObjective", objective);
            CabinetKit.Set(components, "jobAnswerButtons", CabinetKit.Child(components.gameObject, "Answers", Vector3.zero).AddComponent<UIJobComponentJobAnswerButtons>());
            CabinetKit.Set(jobCanvas, "uIJobComponentCanvas", components);
            CabinetKit.Set(ui, "jobCanvas", jobCanvas);
            Addressables.Register("Game/Prefabs/UI/Player-Based-UI.prefab", playerUI);
            // The free-roam player's minimap.
            Addressables.Register("Game/Prefabs/Camera/MinimapCamera.prefab", EngineLoop.NewPrefab("MinimapCamera", typeof(Camera), typeof(MinimapCamera)));
        }

        /// <summary>
        /// A local player: the controller (of the given components) spawned for this machine's
        /// connection and given its local id, as the gamemode does; returns once its UI is there.
        /// </summary>
        public static T SpawnLocalPlayer<T>(int localPlayerid, params Type[] more) where T : PlayerController
        {
            var types = new List<Type> { typeof(T) };
            types.AddRange(more);
            GameObject prefab = EngineLoop.NewPrefab(typeof(T).Name, types.ToArray());
            HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;
            var controller = (T)manager.InstantiateNetworkPrefab(Register(prefab.GetComponent<T>()).gameObject, null, null, manager.GetMe());
            controller.SetLocalPlayerid(localPlayerid);
            EngineLoop.RunUntil(() => controller.GetPlayerBasedUI() != null, 30);
            return controller;
        }
    }
}
