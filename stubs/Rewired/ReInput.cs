// Stand-in for the Rewired input library (Rewired.ReInput, Rewired.InputManager): plain, no devices are read.
// ReInput is ready from the start with four players and the system player; player 0 holds the keyboard and mouse.
// The mapping (actions, categories, default maps) is the input manager's data (Rewired.Data.UserData) once it wakes;
// an action the data lacks is made on first use of its name (GetActionId). Joysticks come through ...StandIn hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public static partial class ReInput
    {
        public const int DefaultPlayerCountStandIn = 4;

        private static PlayerHelper playerHelper;
        private static ControllerHelper controllerHelper;
        private static MappingHelper mappingHelper;

        static ReInput()
        {
            ResetStandIn();
        }

        public static bool isReady
        {
            get { return true; }
        }

        public static PlayerHelper players
        {
            get { return playerHelper; }
        }

        public static ControllerHelper controllers
        {
            get { return controllerHelper; }
        }

        public static MappingHelper mapping
        {
            get { return mappingHelper; }
        }

        /// <summary>
        /// The user data store on the InputManager's object, as the library finds it; null without one.
        /// </summary>
        public static Rewired.Interfaces.IUserDataStore userDataStore
        {
            get
            {
                InputManager manager = InputManager.current;
                if (manager == null)
                {
                    return null;
                }
                Rewired.Data.UserDataStore store = manager.GetComponent<Rewired.Data.UserDataStore>();
                return store != null ? store : null;
            }
        }

        /// <summary>
        /// Stand-in hook: starts over with playerCount players (plus the system player), a keyboard and mouse on player 0,
        /// no joysticks, one map category "Default" and no actions.
        /// </summary>
        public static void ResetStandIn(int playerCount = DefaultPlayerCountStandIn)
        {
            Controller.ResetIdsStandIn();
            mappingHelper = new MappingHelper(new Rewired.Data.UserData());
            controllerHelper = new ControllerHelper();
            playerHelper = new PlayerHelper(playerCount);
            if (playerCount > 0)
            {
                Player first = playerHelper.GetPlayer(0);
                first.controllers.AddController(controllerHelper.Keyboard, false);
                first.controllers.AddController(controllerHelper.Mouse, false);
                first.controllers.SetLastActiveControllerStandIn(controllerHelper.Keyboard);
            }
        }

        /// <summary>The input manager's data becomes the mapping; each player's controllers get its default maps.</summary>
        internal static void InitializeStandIn(Rewired.Data.UserData data)
        {
            mappingHelper = new MappingHelper(data);
            foreach (Player player in playerHelper.AllPlayers)
            {
                player.controllers.maps.LoadDefaultMaps(ControllerType.Keyboard);
                player.controllers.maps.LoadDefaultMaps(ControllerType.Mouse);
                player.controllers.maps.LoadDefaultMaps(ControllerType.Joystick);
            }
        }

        public partial class PlayerHelper
        {
            private readonly List<Player> players = new List<Player>();
            private readonly List<Player> allPlayers = new List<Player>();
            private readonly Player systemPlayer;

            internal PlayerHelper(int playerCount)
            {
                systemPlayer = new Player(9999999, "SYSTEM", true);
                allPlayers.Add(systemPlayer);
                for (int i = 0; i < playerCount; i++)
                {
                    Player player = new Player(i, "Player" + i, false);
                    players.Add(player);
                    allPlayers.Add(player);
                }
            }

            public int playerCount
            {
                get { return players.Count; }
            }

            public int allPlayerCount
            {
                get { return allPlayers.Count; }
            }

            public IList<Player> Players
            {
                get { return players.AsReadOnly(); }
            }

            public IList<Player> AllPlayers
            {
                get { return allPlayers.AsReadOnly(); }
            }

            public Player SystemPlayer
            {
                get { return systemPlayer; }
            }

            public Player GetPlayer(int playerId)
            {
                return allPlayers.FirstOrDefault(p => p.id == playerId);
            }

            public Player GetPlayer(string playerName)
            {
                return allPlayers.FirstOrDefault(p => p.name == playerName);
            }

            public Player GetSystemPlayer()
            {
                return systemPlayer;
            }
        }

        public partial class ControllerHelper
        {
            private readonly List<Joystick> joysticks = new List<Joystick>();
            private readonly List<ActiveControllerChangedDelegate> lastActiveControllerChanged = new List<ActiveControllerChangedDelegate>();
            private Controller lastActiveController;

            internal ControllerHelper()
            {
                Keyboard = new Keyboard();
                Mouse = new Mouse();
            }

            public Keyboard Keyboard { get; private set; }
            public Mouse Mouse { get; private set; }

            public IList<Joystick> Joysticks
            {
                get { return joysticks.AsReadOnly(); }
            }

            public int joystickCount
            {
                get { return joysticks.Count; }
            }

            public Controller GetController(ControllerType controllerType, int controllerId)
            {
                switch (controllerType)
                {
                    case ControllerType.Keyboard:
                        return Keyboard;
                    case ControllerType.Mouse:
                        return Mouse;
                    case ControllerType.Joystick:
                        return joysticks.FirstOrDefault(j => j.id == controllerId);
                }
                return null;
            }

            public Controller GetLastActiveController()
            {
                return lastActiveController;
            }

            public ControllerType GetLastActiveControllerType()
            {
                return lastActiveController != null ? lastActiveController.type : ControllerType.Keyboard;
            }

            public void AddLastActiveControllerChangedDelegate(ActiveControllerChangedDelegate callback)
            {
                if (callback != null)
                {
                    lastActiveControllerChanged.Add(callback);
                }
            }

            public void RemoveLastActiveControllerChangedDelegate(ActiveControllerChangedDelegate callback)
            {
                lastActiveControllerChanged.Remove(callback);
            }

            internal void SetLastActiveControllerStandIn(Controller controller)
            {
                if (controller == lastActiveController)
                {
                    return;
                }
                lastActiveController = controller;
                foreach (ActiveControllerChangedDelegate callback in lastActiveControllerChanged.ToArray())
                {
                    callback(controller);
                }
            }

            /// <summary>
            /// Gives each joystick that no player holds to the first playing player without a joystick who is not
            /// excluded from auto-assignment.
            /// </summary>
            public void AutoAssignJoysticks()
            {
                foreach (Joystick joystick in joysticks)
                {
                    if (ReInput.players.AllPlayers.Any(p => p.controllers.ContainsController(joystick)))
                    {
                        continue;
                    }
                    Player player = ReInput.players.Players.FirstOrDefault(p => p.isPlaying && !p.controllers.excludeFromControllerAutoAssignment && p.controllers.joystickCount == 0);
                    if (player != null)
                    {
                        player.controllers.AddController(joystick, false);
                    }
                }
            }

            /// <summary>Stand-in hook: plugs in a joystick and auto-assigns it, as the library does on connection.</summary>
            public Joystick ConnectJoystickStandIn(string name, Guid hardwareTypeGuid)
            {
                Joystick joystick = new Joystick(name, hardwareTypeGuid);
                joysticks.Add(joystick);
                AutoAssignJoysticks();
                return joystick;
            }

            /// <summary>Stand-in hook: unplugs a joystick; its player loses it.</summary>
            public void DisconnectJoystickStandIn(Joystick joystick)
            {
                if (joystick == null || !joysticks.Remove(joystick))
                {
                    return;
                }
                joystick.isConnected = false;
                foreach (Player player in ReInput.players.AllPlayers)
                {
                    player.controllers.RemoveController(joystick);
                }
                if (lastActiveController == joystick)
                {
                    lastActiveController = null;
                }
            }
        }

        /// <summary>
        /// The actions, categories and layouts, and the default controller maps: those of the input
        /// manager's data once it has woken, before that an empty set of the stand-in's own.
        /// </summary>
        public partial class MappingHelper
        {
            private readonly Rewired.Data.UserData data;

            internal MappingHelper(Rewired.Data.UserData data)
            {
                this.data = data;
            }

            public IList<InputMapCategory> MapCategories
            {
                get { return data.mapCategories.AsReadOnly(); }
            }

            /// <summary>
            /// The id of the named action; an action the data does not hold is added (as a button of category "Default").
            /// </summary>
            public int GetActionId(string actionName)
            {
                if (actionName == null)
                {
                    return -1;
                }
                InputAction action = GetAction(actionName);
                if (action == null)
                {
                    action = data.AddActionStandIn(actionName, InputActionType.Button, "Default");
                }
                return action.id;
            }

            public InputAction GetAction(int actionId)
            {
                return data.actions.FirstOrDefault(a => a.id == actionId);
            }

            public InputAction GetAction(string actionName)
            {
                return data.actions.FirstOrDefault(a => a.name == actionName);
            }

            public InputCategory GetActionCategory(int categoryId)
            {
                return data.actionCategories.FirstOrDefault(c => c.id == categoryId);
            }

            public InputCategory GetActionCategory(string categoryName)
            {
                return data.actionCategories.FirstOrDefault(c => c.name == categoryName);
            }

            public InputMapCategory GetMapCategory(int categoryId)
            {
                return data.mapCategories.FirstOrDefault(c => c.id == categoryId);
            }

            public InputMapCategory GetMapCategory(string categoryName)
            {
                return data.mapCategories.FirstOrDefault(c => c.name == categoryName);
            }

            /// <summary>
            /// The actions of the action category of that name.
            /// </summary>
            public IList<InputAction> ActionsInCategory(string categoryName)
            {
                InputCategory category = GetActionCategory(categoryName);
                if (category == null)
                {
                    return new InputAction[0];
                }
                return data.actions.Where(a => a.categoryId == category.id).ToArray();
            }

            public int GetLayoutId(ControllerType controllerType, string layoutName)
            {
                InputLayout layout = data.layouts.FirstOrDefault(l => l.name == layoutName);
                return layout != null ? layout.id : -1;
            }

            /// <summary>A copy of the data's default map of a controller type, category and layout, for a player's controller.</summary>
            internal ControllerMap GetDefaultMap(ControllerType controllerType, int categoryId, int layoutId)
            {
                return data.GetDefaultMapStandIn(controllerType, categoryId, layoutId).CloneStandIn();
            }
        }
    }

    /// <summary>
    /// The library's manager object: it holds the input data (the library's editor data) that ReInput takes
    /// when it wakes, and while it exists ReInput finds the user data store on its object.
    /// </summary>
    public partial class InputManager : MonoBehaviour
    {
        internal static InputManager current;

        [SerializeField]
        private Rewired.Data.UserData _userData = new Rewired.Data.UserData();

        public Rewired.Data.UserData userData
        {
            get { return _userData; }
        }

        private void Awake()
        {
            if (current != null && current != this)
            {
                Destroy(gameObject);
                return;
            }
            current = this;
            DontDestroyOnLoad(gameObject);
            ReInput.InitializeStandIn(_userData);
            Rewired.Data.UserDataStore store = GetComponent<Rewired.Data.UserDataStore>();
            if (store != null)
            {
                store.InitializeStandIn();
            }
        }

        private void OnDestroy()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }
}

namespace Rewired.Interfaces
{
    public partial interface IUserDataStore
    {
        void Save();

        void Load();
    }
}

namespace Rewired.Data
{
    /// <summary>
    /// Base of a component that saves and loads the players' controller maps.
    /// </summary>
    public abstract partial class UserDataStore : MonoBehaviour, Rewired.Interfaces.IUserDataStore
    {
        public abstract void Save();

        public abstract void Load();

        protected virtual void OnInitialize()
        {
        }

        internal void InitializeStandIn()
        {
            OnInitialize();
        }
    }
}
