using System.Collections.Generic;
using HawkNetworking;
using Rewired;
using UnityEngine;

namespace Game.Tests.Cabinets
{
    /// <summary>
    /// How the game starts a cabinet for a player. The cabinet stands in the world as a
    /// networked object (a StaticObject) with a one-seat ActionEnterExitInteract; the game's
    /// session (see HostSession) spawns each local player's controller (the start's) as the
    /// gamemode does and gives it its local id, which gives it its Rewired player. The player
    /// asks the seat to enter; the server seats the player and the seat reports its new driver,
    /// which starts the cabinet's game.
    /// </summary>
    public static class CabinetSeat
    {
        /// <summary>
        /// A fresh engine and input, the errors logged from here on, and the game's session (see
        /// HostSession).
        /// </summary>
        public static List<string> BeginSession()
        {
            var session = new HostSession();
            session.Start();
            return session.errors;
        }

        public static void StopSession()
        {
            HostSession.Stop();
        }

        /// <summary>
        /// A cabinet prefab's root: the networked object and its one-seat enter/exit action.
        /// </summary>
        public static GameObject NewCabinetPrefab(string name)
        {
            GameObject root = SessionKit.NetworkPrefab("Game/Prefabs/Arcade/" + name + ".prefab", typeof(StaticObject), typeof(ActionEnterExitInteract));
            PlayerSeat seat = CabinetKit.Child(root, "Seat", Vector3.zero).AddComponent<PlayerSeat>();
            object allocation = CabinetKit.Get<object>(root.GetComponent<ActionEnterExitInteract>(), "seatAllocation");
            CabinetKit.Set(allocation, "playerSeats", new[] { seat });
            return root;
        }

        /// <summary>The host places a networked prefab in the world; returns the instance.</summary>
        public static GameObject Place(GameObject prefab)
        {
            return HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(prefab, (Vector3?)null).gameObject;
        }

        /// <summary>
        /// The local player of local id <paramref name="localPlayerid"/>: the start's player
        /// controller spawned for this machine's connection and given its local id, as the
        /// gamemode does; returns once its UI is there.
        /// </summary>
        public static PlayerController SpawnLocalPlayer(int localPlayerid)
        {
            HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;
            GameObject prefab = PersistentContentManager.Instance.GetDefaultPlayerControllerPrefab().gameObject;
            var controller = (PlayerController)manager.InstantiateNetworkPrefab(prefab, null, null, manager.GetMe());
            controller.SetLocalPlayerid(localPlayerid);
            EngineLoop.RunUntil(() => controller.GetPlayerBasedUI() != null, 30);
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
