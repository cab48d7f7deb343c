// Stand-in for the Rewired input library (Rewired.InputMapper): listens for the next input to bind to an action. No
// device is polled: a test or the start supplies the input with the stand-in hooks PollStandIn and PressKeyStandIn. Conflicts with the
// player's own maps are reported through ConflictFoundEvent and answered by its response callback.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public partial class InputMapper
    {
        public enum Status
        {
            Idle,
            Listening,
        }

        public enum ConflictResponse
        {
            Cancel,
            Replace,
            Add,
            Ignore,
        }

        public partial class Options
        {
            /// <summary>
            /// Nothing in this stub reads timeout, so listening lasts until Stop or Clear is
            /// called. In Rewired, listening ends once this many seconds pass with no input.
            /// </summary>
            public float timeout = 5f;
            public bool allowAxes = true;
            /// <summary>
            /// Nothing in this stub reads allowButtons, so button input is still taken when it is
            /// false. In Rewired, buttons are then ignored.
            /// </summary>
            public bool allowButtons = true;
            public bool checkForConflicts = true;
            public bool checkForConflictsWithAllPlayers;
            public bool checkForConflictsWithSelf = true;
            public bool checkForConflictsWithSystemPlayer;
            public Predicate<ControllerPollingInfo> isElementAllowedCallback;
        }

        public partial class Context
        {
            public int actionId;
            public AxisRange actionRange;
            public ControllerMap controllerMap;
            public ActionElementMap actionElementMapToReplace;
        }

        public partial class ConflictFoundEventData
        {
            public InputMapper inputMapper { get; internal set; }
            public IList<ElementAssignmentConflictInfo> conflicts { get; internal set; }
            public bool isProtected { get; internal set; }
            public Action<ConflictResponse> responseCallback { get; internal set; }
        }

        public partial class InputMappedEventData
        {
            public InputMapper inputMapper { get; internal set; }
            public ActionElementMap actionElementMap { get; internal set; }
        }

        public partial class StoppedEventData
        {
            public InputMapper inputMapper { get; internal set; }
            public Context context { get; internal set; }
        }

        private static readonly List<InputMapper> listening = new List<InputMapper>();
        private Context context;

        public Options options { get; set; } = new Options();
        public Status status { get; private set; }

        public event Action<ConflictFoundEventData> ConflictFoundEvent;
        public event Action<InputMappedEventData> InputMappedEvent;
        public event Action<StoppedEventData> StoppedEvent;

        public bool Start(Context mappingContext)
        {
            if (mappingContext == null || mappingContext.controllerMap == null)
            {
                return false;
            }
            context = mappingContext;
            status = Status.Listening;
            listening.Add(this);
            return true;
        }

        public void Stop()
        {
            if (status != Status.Listening)
            {
                return;
            }
            status = Status.Idle;
            listening.Remove(this);
            Context stoppedContext = context;
            context = null;
            StoppedEvent?.Invoke(new StoppedEventData { inputMapper = this, context = stoppedContext });
        }

        /// <summary>
        /// Stops listening without raising events.
        /// </summary>
        public void Clear()
        {
            status = Status.Idle;
            listening.Remove(this);
            context = null;
        }

        public void RemoveAllEventListeners()
        {
            ConflictFoundEvent = null;
            InputMappedEvent = null;
            StoppedEvent = null;
        }

        /// <summary>
        /// Stand-in hook: the input the mapper hears while listening, from the controller of the map being edited.
        /// Returns whether it was taken (the mapper was listening and the element is allowed).
        /// </summary>
        public bool PollStandIn(ControllerElementType elementType, int elementIdentifierId, string elementIdentifierName, Pole axisPole = Pole.Positive, KeyCode keyboardKey = KeyCode.None)
        {
            if (status != Status.Listening)
            {
                return false;
            }
            ControllerMap map = context.controllerMap;
            if (elementType == ControllerElementType.Axis && !options.allowAxes)
            {
                return false;
            }
            Player player = map.player;
            ControllerPollingInfo pollingInfo = new ControllerPollingInfo(map.controller, player != null ? player.id : 0, elementType, elementIdentifierId, elementIdentifierName, axisPole, keyboardKey);
            if (options.isElementAllowedCallback != null && !options.isElementAllowedCallback(pollingInfo))
            {
                return false;
            }

            List<ElementAssignmentConflictInfo> conflicts = FindConflicts(map, elementIdentifierId, keyboardKey);
            if (conflicts.Count == 0)
            {
                Assign(pollingInfo);
                return true;
            }

            Context pollContext = context;
            bool bProtected = conflicts.Any(c => !c.isUserAssignable);
            ConflictFoundEvent?.Invoke(new ConflictFoundEventData
            {
                inputMapper = this,
                conflicts = conflicts,
                isProtected = bProtected,
                responseCallback = response =>
                {
                    if (status != Status.Listening || context != pollContext)
                    {
                        return;
                    }
                    switch (response)
                    {
                        case ConflictResponse.Cancel:
                            Stop();
                            break;
                        case ConflictResponse.Replace:
                            if (!bProtected)
                            {
                                foreach (ElementAssignmentConflictInfo conflict in conflicts)
                                {
                                    conflict.controllerMap.DeleteElementMap(conflict.elementMapId);
                                }
                            }
                            Assign(pollingInfo);
                            break;
                        case ConflictResponse.Add:
                            Assign(pollingInfo);
                            break;
                        case ConflictResponse.Ignore:
                            break;
                    }
                },
            });
            return true;
        }

        /// <summary>Stand-in hook: a key pressed on the keyboard, heard by each mapper listening on a keyboard map.</summary>
        public static void PressKeyStandIn(KeyCode key)
        {
            foreach (InputMapper mapper in listening.ToArray())
            {
                if (mapper.status == Status.Listening && mapper.context.controllerMap.controllerType == ControllerType.Keyboard)
                {
                    mapper.PollStandIn(ControllerElementType.Button, (int)key, key.ToString(), Pole.Positive, key);
                }
            }
        }

        private List<ElementAssignmentConflictInfo> FindConflicts(ControllerMap map, int elementIdentifierId, KeyCode keyboardKey)
        {
            List<ElementAssignmentConflictInfo> conflicts = new List<ElementAssignmentConflictInfo>();
            if (!options.checkForConflicts)
            {
                return conflicts;
            }
            List<Player> players = new List<Player>();
            if (options.checkForConflictsWithAllPlayers)
            {
                players.AddRange(ReInput.players.Players);
            }
            else if (options.checkForConflictsWithSelf && map.player != null)
            {
                players.Add(map.player);
            }
            if (options.checkForConflictsWithSystemPlayer)
            {
                players.Add(ReInput.players.GetSystemPlayer());
            }
            foreach (Player player in players.Distinct())
            {
                foreach (ControllerMap otherMap in player.controllers.maps.GetAllMaps())
                {
                    if (otherMap.controllerType != map.controllerType || otherMap.controllerId != map.controllerId)
                    {
                        continue;
                    }
                    foreach (ActionElementMap elementMap in otherMap.AllMaps)
                    {
                        if (elementMap == context.actionElementMapToReplace || elementMap.elementIdentifierId != elementIdentifierId)
                        {
                            continue;
                        }
                        InputAction action = ReInput.mapping.GetAction(elementMap.actionId);
                        InputMapCategory category = ReInput.mapping.GetMapCategory(otherMap.categoryId);
                        conflicts.Add(new ElementAssignmentConflictInfo
                        {
                            isConflict = true,
                            isUserAssignable = (action == null || action.userAssignable) && (category == null || category.userAssignable),
                            playerId = player.id,
                            controllerType = otherMap.controllerType,
                            controllerId = otherMap.controllerId,
                            controllerMapId = otherMap.id,
                            elementMapId = elementMap.id,
                            actionId = elementMap.actionId,
                            elementIdentifierId = elementMap.elementIdentifierId,
                            controllerMap = otherMap,
                            elementMap = elementMap,
                        });
                    }
                }
            }
            return conflicts;
        }

        private void Assign(ControllerPollingInfo pollingInfo)
        {
            ControllerMap map = context.controllerMap;
            ActionElementMap elementMap = context.actionElementMapToReplace;
            if (elementMap == null || elementMap.controllerMap != map)
            {
                elementMap = new ActionElementMap();
                map.AddElementMap(elementMap);
            }
            bool bFullAxis = pollingInfo.elementType == ControllerElementType.Axis && context.actionRange == AxisRange.Full;
            elementMap.actionId = context.actionId;
            elementMap.elementType = pollingInfo.elementType;
            elementMap.elementIdentifierId = pollingInfo.elementIdentifierId;
            elementMap.elementIdentifierName = pollingInfo.elementIdentifierName;
            elementMap.keyCode = pollingInfo.keyboardKey;
            elementMap.axisRange = bFullAxis ? AxisRange.Full : (pollingInfo.elementType == ControllerElementType.Axis ? (pollingInfo.axisPole == Pole.Positive ? AxisRange.Positive : AxisRange.Negative) : AxisRange.Positive);
            elementMap.axisContribution = context.actionRange == AxisRange.Negative ? Pole.Negative : Pole.Positive;

            InputMappedEvent?.Invoke(new InputMappedEventData { inputMapper = this, actionElementMap = elementMap });
            Stop();
        }
    }
}
