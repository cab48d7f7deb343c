// Stand-in for the Rewired input library (Rewired.Player): plain, no devices are read. The value of each action is
// what a test or the start sets with the stand-in hooks SetButtonStandIn / SetAxisStandIn; a button is "down" (or
// "up") during the frame after the frame in which it changed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public partial class Player
    {
        private class ActionState
        {
            public float value;
            public float previousValue;
            public AxisCoordinateMode coordinateMode;
            public int changeFrame = int.MinValue;
        }

        private readonly Dictionary<int, ActionState> actionStates = new Dictionary<int, ActionState>();

        internal Player(int id, string name, bool isSystem)
        {
            this.id = id;
            this.name = name;
            descriptiveName = name;
            this.isSystem = isSystem;
            controllers = new ControllerHelper(this);
        }

        public int id { get; private set; }
        public string name { get; private set; }
        public string descriptiveName { get; private set; }
        public bool isPlaying { get; set; } = true;
        internal bool isSystem { get; private set; }
        public ControllerHelper controllers { get; private set; }

        /// <summary>Stand-in hook: presses (true) or releases (false) the named action.</summary>
        public void SetButtonStandIn(string actionName, bool pressed)
        {
            SetAxisStandIn(ReInput.mapping.GetActionId(actionName), pressed ? 1f : 0f);
        }

        /// <summary>Stand-in hook: presses (true) or releases (false) the action with this id.</summary>
        public void SetButtonStandIn(int actionId, bool pressed)
        {
            SetAxisStandIn(actionId, pressed ? 1f : 0f);
        }

        /// <summary>Stand-in hook: sets the named action's axis value (-1 .. 1; negative pushes its negative button).</summary>
        public void SetAxisStandIn(string actionName, float value)
        {
            SetAxisStandIn(ReInput.mapping.GetActionId(actionName), value);
        }

        /// <summary>Stand-in hook: sets the axis value of the action with this id.</summary>
        public void SetAxisStandIn(int actionId, float value)
        {
            ActionState state;
            if (!actionStates.TryGetValue(actionId, out state))
            {
                state = new ActionState();
                actionStates[actionId] = state;
            }
            if (state.value != value)
            {
                state.previousValue = state.value;
                state.value = value;
                state.changeFrame = Time.frameCount;
            }
        }

        /// <summary>Stand-in hook: marks the named action's axis as relative (a mouse delta) or absolute (a stick).</summary>
        public void SetAxisCoordinateModeStandIn(string actionName, AxisCoordinateMode mode)
        {
            int actionId = ReInput.mapping.GetActionId(actionName);
            ActionState state;
            if (!actionStates.TryGetValue(actionId, out state))
            {
                state = new ActionState();
                actionStates[actionId] = state;
            }
            state.coordinateMode = mode;
        }

        /// <summary>Stand-in hook: releases every action of this player.</summary>
        public void ClearInputStandIn()
        {
            foreach (int actionId in actionStates.Keys.ToArray())
            {
                SetAxisStandIn(actionId, 0f);
            }
        }

        private ActionState GetState(int actionId)
        {
            ActionState state;
            return actionStates.TryGetValue(actionId, out state) ? state : null;
        }

        private ActionState GetState(string actionName)
        {
            return GetState(ReInput.mapping.GetActionId(actionName));
        }

        private static bool IsChangeFrame(ActionState state)
        {
            // A value set during frame 10 reads as down or up only in frame 11; a read during
            // frame 10 itself still gives false. Rewired reports the change in the frame in which
            // its input update first sees it.
            return state.changeFrame != int.MinValue && Time.frameCount == state.changeFrame + 1;
        }

        private static bool Pressed(ActionState state)
        {
            return state != null && state.value > 0f;
        }

        private static bool NegativePressed(ActionState state)
        {
            return state != null && state.value < 0f;
        }

        private static bool Down(ActionState state)
        {
            return state != null && IsChangeFrame(state) && state.value > 0f && !(state.previousValue > 0f);
        }

        private static bool Up(ActionState state)
        {
            return state != null && IsChangeFrame(state) && !(state.value > 0f) && state.previousValue > 0f;
        }

        private static bool NegativeDown(ActionState state)
        {
            return state != null && IsChangeFrame(state) && state.value < 0f && !(state.previousValue < 0f);
        }

        private static float Axis(ActionState state)
        {
            return state != null ? state.value : 0f;
        }

        public bool GetButton(int actionId)
        {
            return Pressed(GetState(actionId));
        }

        public bool GetButton(string actionName)
        {
            return Pressed(GetState(actionName));
        }

        public bool GetButtonDown(int actionId)
        {
            return Down(GetState(actionId));
        }

        public bool GetButtonDown(string actionName)
        {
            return Down(GetState(actionName));
        }

        public bool GetButtonUp(int actionId)
        {
            return Up(GetState(actionId));
        }

        public bool GetButtonUp(string actionName)
        {
            return Up(GetState(actionName));
        }

        public bool GetNegativeButton(int actionId)
        {
            return NegativePressed(GetState(actionId));
        }

        public bool GetNegativeButton(string actionName)
        {
            return NegativePressed(GetState(actionName));
        }

        public bool GetNegativeButtonDown(int actionId)
        {
            return NegativeDown(GetState(actionId));
        }

        public bool GetNegativeButtonDown(string actionName)
        {
            return NegativeDown(GetState(actionName));
        }

        public bool GetAnyButton()
        {
            return actionStates.Values.Any(Pressed);
        }

        /// <summary>
        /// Returns the stored value unchanged, exactly as GetAxisRaw does. Rewired's GetAxis passes
        /// the value through the action's input behavior, while GetAxisRaw leaves that out.
        /// </summary>
        public float GetAxis(int actionId)
        {
            return Axis(GetState(actionId));
        }

        public float GetAxis(string actionName)
        {
            return Axis(GetState(actionName));
        }

        public float GetAxisRaw(int actionId)
        {
            return Axis(GetState(actionId));
        }

        public float GetAxisRaw(string actionName)
        {
            return Axis(GetState(actionName));
        }

        public AxisCoordinateMode GetAxisCoordinateMode(int actionId)
        {
            ActionState state = GetState(actionId);
            return state != null ? state.coordinateMode : AxisCoordinateMode.Absolute;
        }

        public AxisCoordinateMode GetAxisCoordinateMode(string actionName)
        {
            ActionState state = GetState(actionName);
            return state != null ? state.coordinateMode : AxisCoordinateMode.Absolute;
        }

        public Vector2 GetAxis2D(int xAxisActionId, int yAxisActionId)
        {
            return new Vector2(GetAxis(xAxisActionId), GetAxis(yAxisActionId));
        }

        public Vector2 GetAxis2D(string xAxisActionName, string yAxisActionName)
        {
            return new Vector2(GetAxis(xAxisActionName), GetAxis(yAxisActionName));
        }

        /// <summary>
        /// The player's controllers, the last one used, and the player's controller maps.
        /// </summary>
        public partial class ControllerHelper
        {
            private readonly Player player;
            private readonly List<Joystick> joysticks = new List<Joystick>();
            private readonly List<PlayerActiveControllerChangedDelegate> lastActiveControllerChanged = new List<PlayerActiveControllerChangedDelegate>();
            private Controller lastActiveController;

            internal ControllerHelper(Player player)
            {
                this.player = player;
                maps = new MapHelper(player);
            }

            public MapHelper maps { get; private set; }
            public bool excludeFromControllerAutoAssignment { get; set; }
            public bool hasKeyboard { get; internal set; }
            public bool hasMouse { get; internal set; }

            public IList<Joystick> Joysticks
            {
                get { return joysticks.AsReadOnly(); }
            }

            public int joystickCount
            {
                get { return joysticks.Count; }
            }

            public Keyboard Keyboard
            {
                get { return hasKeyboard ? ReInput.controllers.Keyboard : null; }
            }

            public Mouse Mouse
            {
                get { return hasMouse ? ReInput.controllers.Mouse : null; }
            }

            internal IEnumerable<Controller> AllControllers()
            {
                if (hasKeyboard)
                {
                    yield return ReInput.controllers.Keyboard;
                }
                if (hasMouse)
                {
                    yield return ReInput.controllers.Mouse;
                }
                foreach (Joystick joystick in joysticks)
                {
                    yield return joystick;
                }
            }

            public bool ContainsController(Controller controller)
            {
                return controller != null && AllControllers().Contains(controller);
            }

            public void AddController(Controller controller, bool removeFromOtherPlayers)
            {
                if (controller == null)
                {
                    return;
                }
                if (removeFromOtherPlayers)
                {
                    foreach (Player other in ReInput.players.AllPlayers)
                    {
                        if (other != player)
                        {
                            other.controllers.RemoveController(controller);
                        }
                    }
                }
                switch (controller.type)
                {
                    case ControllerType.Keyboard:
                        hasKeyboard = true;
                        break;
                    case ControllerType.Mouse:
                        hasMouse = true;
                        break;
                    case ControllerType.Joystick:
                        if (!joysticks.Contains(controller))
                        {
                            joysticks.Add((Joystick)controller);
                        }
                        break;
                }
                maps.EnsureDefaultMaps(controller);
            }

            public void AddController(ControllerType controllerType, int controllerId, bool removeFromOtherPlayers)
            {
                AddController(ReInput.controllers.GetController(controllerType, controllerId), removeFromOtherPlayers);
            }

            public bool RemoveController(Controller controller)
            {
                if (controller == null || !ContainsController(controller))
                {
                    return false;
                }
                switch (controller.type)
                {
                    case ControllerType.Keyboard:
                        hasKeyboard = false;
                        break;
                    case ControllerType.Mouse:
                        hasMouse = false;
                        break;
                    case ControllerType.Joystick:
                        joysticks.Remove((Joystick)controller);
                        break;
                }
                maps.RemoveMapsOf(controller);
                if (lastActiveController == controller)
                {
                    lastActiveController = null;
                }
                return true;
            }

            public bool RemoveController(ControllerType controllerType, int controllerId)
            {
                return RemoveController(ReInput.controllers.GetController(controllerType, controllerId));
            }

            public Controller GetLastActiveController()
            {
                return lastActiveController;
            }

            public Controller GetLastActiveController(ControllerType controllerType)
            {
                if (lastActiveController != null && lastActiveController.type == controllerType)
                {
                    return lastActiveController;
                }
                return AllControllers().FirstOrDefault(c => c.type == controllerType);
            }

            /// <summary>Stand-in hook: makes one of the player's controllers the last one used, as if it had been touched.</summary>
            public void SetLastActiveControllerStandIn(Controller controller)
            {
                if (controller == lastActiveController)
                {
                    return;
                }
                lastActiveController = controller;
                ReInput.controllers.SetLastActiveControllerStandIn(controller);
                foreach (PlayerActiveControllerChangedDelegate callback in lastActiveControllerChanged.ToArray())
                {
                    callback(player, controller);
                }
            }

            public void AddLastActiveControllerChangedDelegate(PlayerActiveControllerChangedDelegate callback)
            {
                if (callback != null)
                {
                    lastActiveControllerChanged.Add(callback);
                }
            }

            public void RemoveLastActiveControllerChangedDelegate(PlayerActiveControllerChangedDelegate callback)
            {
                lastActiveControllerChanged.Remove(callback);
            }

            public void ClearLastActiveControllerChangedDelegates()
            {
                lastActiveControllerChanged.Clear();
            }
        }

        /// <summary>
        /// The player's controller maps, one per controller, map category and layout.
        /// </summary>
        public partial class MapHelper
        {
            private readonly Player player;
            private readonly List<ControllerMap> controllerMaps = new List<ControllerMap>();

            internal MapHelper(Player player)
            {
                this.player = player;
            }

            internal void EnsureDefaultMaps(Controller controller)
            {
                foreach (InputMapCategory category in ReInput.mapping.MapCategories)
                {
                    if (GetMap(controller.type, controller.id, category.id, 0) == null)
                    {
                        AddMap(controller, ReInput.mapping.GetDefaultMap(controller.type, category.id, 0));
                    }
                }
            }

            internal void RemoveMapsOf(Controller controller)
            {
                controllerMaps.RemoveAll(m => m.controller == controller);
            }

            public IEnumerable<ControllerMap> GetAllMaps()
            {
                return controllerMaps.ToArray();
            }

            public IEnumerable<ControllerMap> GetAllMaps(ControllerType controllerType)
            {
                return controllerMaps.Where(m => m.controllerType == controllerType).ToArray();
            }

            public ControllerMap GetMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
            {
                return controllerMaps.FirstOrDefault(m => m.controllerType == controllerType && m.controllerId == controllerId && m.categoryId == categoryId && m.layoutId == layoutId);
            }

            public ActionElementMap GetFirstElementMapWithAction(Controller controller, int actionId, bool skipDisabledMaps)
            {
                if (controller == null)
                {
                    return null;
                }
                foreach (ControllerMap map in controllerMaps)
                {
                    if (map.controller != controller || (skipDisabledMaps && !map.enabled))
                    {
                        continue;
                    }
                    ActionElementMap elementMap = map.AllMaps.FirstOrDefault(m => m.actionId == actionId && (!skipDisabledMaps || m.enabled));
                    if (elementMap != null)
                    {
                        return elementMap;
                    }
                }
                return null;
            }

            /// <summary>
            /// Adds a map for a controller, replacing the one of the same category and layout.
            /// </summary>
            public void AddMap(Controller controller, ControllerMap map)
            {
                if (controller == null || map == null)
                {
                    return;
                }
                controllerMaps.RemoveAll(m => m.controller == controller && m.categoryId == map.categoryId && m.layoutId == map.layoutId);
                map.controller = controller;
                map.controllerId = controller.id;
                map.player = player;
                controllerMaps.Add(map);
            }

            public bool AddMapFromXml(ControllerType controllerType, int controllerId, string xmlString)
            {
                ControllerMap map = ControllerMap.CreateFromXml(controllerType, xmlString);
                Controller controller = ReInput.controllers.GetController(controllerType, controllerId);
                if (map == null || controller == null)
                {
                    return false;
                }
                AddMap(controller, map);
                return true;
            }

            public int AddMapsFromXml(ControllerType controllerType, int controllerId, List<string> xmlStrings)
            {
                int count = 0;
                if (xmlStrings != null)
                {
                    foreach (string xml in xmlStrings)
                    {
                        if (AddMapFromXml(controllerType, controllerId, xml))
                        {
                            count++;
                        }
                    }
                }
                return count;
            }

            /// <summary>
            /// The userAssignableOnly argument is ignored, so every map of the controller type is
            /// removed. Rewired, when that argument is true, clears only the maps whose category is
            /// user-assignable.
            /// </summary>
            public void ClearMaps(ControllerType controllerType, bool userAssignableOnly)
            {
                controllerMaps.RemoveAll(m => m.controllerType == controllerType);
            }

            /// <summary>
            /// Puts back the default maps (the ones ReInput.mapping holds) for the player's controllers of a type.
            /// </summary>
            public void LoadDefaultMaps(ControllerType controllerType)
            {
                controllerMaps.RemoveAll(m => m.controllerType == controllerType);
                foreach (Controller controller in player.controllers.AllControllers().Where(c => c.type == controllerType).ToArray())
                {
                    EnsureDefaultMaps(controller);
                }
            }

            public void SetMapsEnabled(bool state, string categoryName)
            {
                InputMapCategory category = ReInput.mapping.GetMapCategory(categoryName);
                if (category != null)
                {
                    SetMapsEnabled(state, category.id);
                }
            }

            public void SetMapsEnabled(bool state, int categoryId)
            {
                foreach (ControllerMap map in controllerMaps)
                {
                    if (map.categoryId == categoryId)
                    {
                        map.enabled = state;
                    }
                }
            }
        }
    }
}
