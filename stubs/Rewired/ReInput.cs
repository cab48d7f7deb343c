// Stand-in for the Rewired input library (Rewired.ReInput, Rewired.InputManager): plain, no devices are read.
// ReInput is ready from the start with four players and the system player; player 0 holds the keyboard and mouse.
// Actions are made on first use of their name (GetActionId); a test or the start can add actions, map categories and
// joysticks through the hooks named ...StandIn.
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
            mappingHelper = new MappingHelper();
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
        /// The actions, categories and layouts, and the default controller maps.
        /// </summary>
        public partial class MappingHelper
        {
            private readonly List<InputAction> actions = new List<InputAction>();
            private readonly List<InputCategory> actionCategories = new List<InputCategory>();
            private readonly List<InputMapCategory> mapCategories = new List<InputMapCategory>();
            private readonly List<InputLayout> layouts = new List<InputLayout>();
            private readonly List<ControllerMap> defaultMaps = new List<ControllerMap>();

            internal MappingHelper()
            {
                actionCategories.Add(new InputCategory { id = 0, name = "Default", descriptiveName = "Default" });
                mapCategories.Add(new InputMapCategory { id = 0, name = "Default", descriptiveName = "Default" });
                layouts.Add(new InputLayout { id = 0, name = "Default", descriptiveName = "Default" });
            }

            public IList<InputMapCategory> MapCategories
            {
                get { return mapCategories.AsReadOnly(); }
            }

            /// <summary>
            /// The id of the named action; an action not yet known is added (as a button of category "Default").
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
                    action = AddActionStandIn(actionName, InputActionType.Button, "Default");
                }
                return action.id;
            }

            public InputAction GetAction(int actionId)
            {
                return actions.FirstOrDefault(a => a.id == actionId);
            }

            public InputAction GetAction(string actionName)
            {
                return actions.FirstOrDefault(a => a.name == actionName);
            }

            public InputCategory GetActionCategory(int categoryId)
            {
                return actionCategories.FirstOrDefault(c => c.id == categoryId);
            }

            public InputCategory GetActionCategory(string categoryName)
            {
                return actionCategories.FirstOrDefault(c => c.name == categoryName);
            }

            public InputMapCategory GetMapCategory(int categoryId)
            {
                return mapCategories.FirstOrDefault(c => c.id == categoryId);
            }

            public InputMapCategory GetMapCategory(string categoryName)
            {
                return mapCategories.FirstOrDefault(c => c.name == categoryName);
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
                return actions.Where(a => a.categoryId == category.id).ToArray();
            }

            public int GetLayoutId(ControllerType controllerType, string layoutName)
            {
                InputLayout layout = layouts.FirstOrDefault(l => l.name == layoutName);
                return layout != null ? layout.id : -1;
            }

            /// <summary>Stand-in hook: adds an action (and its action category if new); returns the existing one if the name is taken.</summary>
            public InputAction AddActionStandIn(string actionName, InputActionType type, string categoryName, string descriptiveName = null)
            {
                InputAction action = GetAction(actionName);
                if (action != null)
                {
                    return action;
                }
                InputCategory category = GetActionCategory(categoryName);
                if (category == null)
                {
                    category = new InputCategory { id = actionCategories.Count, name = categoryName, descriptiveName = categoryName };
                    actionCategories.Add(category);
                }
                action = new InputAction
                {
                    id = actions.Count,
                    name = actionName,
                    descriptiveName = descriptiveName ?? actionName,
                    type = type,
                    categoryId = category.id,
                };
                actions.Add(action);
                return action;
            }

            /// <summary>Stand-in hook: adds a map category (with an action category of the same name).</summary>
            public InputMapCategory AddMapCategoryStandIn(string categoryName, bool userAssignable = true)
            {
                InputMapCategory category = GetMapCategory(categoryName);
                if (category != null)
                {
                    return category;
                }
                category = new InputMapCategory { id = mapCategories.Count, name = categoryName, descriptiveName = categoryName, userAssignable = userAssignable };
                mapCategories.Add(category);
                if (GetActionCategory(categoryName) == null)
                {
                    actionCategories.Add(new InputCategory { id = actionCategories.Count, name = categoryName, descriptiveName = categoryName, userAssignable = userAssignable });
                }
                foreach (Player player in ReInput.players != null ? ReInput.players.AllPlayers : new Player[0])
                {
                    foreach (Controller controller in player.controllers.AllControllers().ToArray())
                    {
                        player.controllers.maps.EnsureDefaultMaps(controller);
                    }
                }
                return category;
            }

            /// <summary>Stand-in hook: the default map of a controller type, category and layout, which a test may fill
            /// with CreateElementMap; players get a copy of it for each controller.</summary>
            public ControllerMap GetDefaultMapStandIn(ControllerType controllerType, int categoryId, int layoutId)
            {
                ControllerMap map = defaultMaps.FirstOrDefault(m => m.controllerType == controllerType && m.categoryId == categoryId && m.layoutId == layoutId);
                if (map == null)
                {
                    switch (controllerType)
                    {
                        case ControllerType.Keyboard:
                            map = new KeyboardMap(categoryId, layoutId);
                            break;
                        case ControllerType.Mouse:
                            map = new MouseMap(categoryId, layoutId);
                            break;
                        case ControllerType.Joystick:
                            map = new JoystickMap(categoryId, layoutId);
                            break;
                        default:
                            map = new ControllerMap(controllerType, categoryId, layoutId);
                            break;
                    }
                    defaultMaps.Add(map);
                }
                return map.CloneStandIn();
            }
        }
    }

    /// <summary>
    /// The library's manager object: while one exists, ReInput finds the user data store on its object.
    /// </summary>
    public partial class InputManager : MonoBehaviour
    {
        internal static InputManager current;

        private void Awake()
        {
            if (current != null && current != this)
            {
                Destroy(gameObject);
                return;
            }
            current = this;
            DontDestroyOnLoad(gameObject);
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
