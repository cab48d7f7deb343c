// Stand-in for the Rewired input library (mapping data: actions, categories, layouts, controller maps and their element
// maps): the data a remap screen edits and saves, held in memory. Maps save to and load from an XML string.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace Rewired
{
    public partial class InputAction
    {
        public int id { get; internal set; }
        public string name { get; internal set; }
        public string descriptiveName { get; internal set; }
        public string positiveDescriptiveName { get; internal set; }
        public string negativeDescriptiveName { get; internal set; }
        public InputActionType type { get; internal set; }
        public int categoryId { get; internal set; }
        public bool userAssignable { get; internal set; } = true;
    }

    public partial class InputCategory
    {
        public int id { get; internal set; }
        public string name { get; internal set; }
        public string descriptiveName { get; internal set; }
        public bool userAssignable { get; internal set; } = true;
    }

    public partial class InputMapCategory : InputCategory
    {
        public bool checkConflictsWithAllCategories { get; internal set; } = true;
    }

    public partial class InputLayout
    {
        public int id { get; internal set; }
        public string name { get; internal set; }
        public string descriptiveName { get; internal set; }
    }

    /// <summary>
    /// One binding: an action on one element (key, button or axis) of a controller.
    /// </summary>
    public partial class ActionElementMap
    {
        private static int nextId = 1;

        internal ActionElementMap()
        {
            id = nextId++;
        }

        public int id { get; private set; }
        public int actionId { get; internal set; }
        public ControllerElementType elementType { get; internal set; }
        public int elementIdentifierId { get; internal set; }
        public string elementIdentifierName { get; internal set; }
        public Pole axisContribution { get; internal set; }
        public AxisRange axisRange { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public ModifierKeyFlags modifierKeyFlags { get; internal set; }
        public bool invert { get; internal set; }
        public bool enabled { get; set; } = true;
        public ControllerMap controllerMap { get; internal set; }

        public string actionDescriptiveName
        {
            get
            {
                InputAction action = ReInput.mapping.GetAction(actionId);
                if (action == null)
                {
                    return string.Empty;
                }
                if (elementType == ControllerElementType.Button || axisRange != AxisRange.Full)
                {
                    string poleName = axisContribution == Pole.Positive ? action.positiveDescriptiveName : action.negativeDescriptiveName;
                    if (!string.IsNullOrEmpty(poleName))
                    {
                        return poleName;
                    }
                }
                return action.descriptiveName;
            }
        }

        /// <summary>
        /// Whether this binding belongs in a remap field of the given range: a full-axis field shows full-axis
        /// bindings (and a button action's bindings), a positive or negative field the buttons and half axes that
        /// push that way.
        /// </summary>
        public bool ShowInField(AxisRange fieldAxisRange)
        {
            if (fieldAxisRange == AxisRange.Full)
            {
                InputAction action = ReInput.mapping.GetAction(actionId);
                return elementType == ControllerElementType.Axis && axisRange == AxisRange.Full || action != null && action.type == InputActionType.Button && axisContribution == Pole.Positive;
            }
            if (elementType == ControllerElementType.Axis && axisRange == AxisRange.Full)
            {
                return false;
            }
            return fieldAxisRange == AxisRange.Positive ? axisContribution == Pole.Positive : axisContribution == Pole.Negative;
        }
    }

    /// <summary>
    /// The bindings of one controller in one map category and layout.
    /// </summary>
    public partial class ControllerMap
    {
        private static int nextId = 1;
        private readonly List<ActionElementMap> elementMaps = new List<ActionElementMap>();

        public ControllerMap(ControllerType controllerType, int categoryId, int layoutId)
        {
            id = nextId++;
            this.controllerType = controllerType;
            this.categoryId = categoryId;
            this.layoutId = layoutId;
        }

        public int id { get; private set; }
        public ControllerType controllerType { get; private set; }
        public int controllerId { get; internal set; }
        public int categoryId { get; private set; }
        public int layoutId { get; private set; }
        public bool enabled { get; set; } = true;
        public Controller controller { get; internal set; }
        public Player player { get; internal set; }

        public IEnumerable<ActionElementMap> AllMaps
        {
            get { return elementMaps; }
        }

        public ActionElementMap[] GetElementMapsWithAction(int actionId)
        {
            return elementMaps.Where(m => m.actionId == actionId).ToArray();
        }

        public bool DeleteElementMap(int elementMapId)
        {
            return elementMaps.RemoveAll(m => m.id == elementMapId) > 0;
        }

        /// <summary>
        /// Binds a keyboard key to an action.
        /// </summary>
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            AddElementMap(new ActionElementMap
            {
                actionId = actionId,
                axisContribution = axisContribution,
                keyCode = keyCode,
                modifierKeyFlags = modifierKeyFlags,
                elementType = ControllerElementType.Button,
                elementIdentifierId = (int)keyCode,
                elementIdentifierName = keyCode.ToString(),
                axisRange = AxisRange.Positive,
            });
            return true;
        }

        /// <summary>
        /// Binds a button or axis, by its element identifier, to an action.
        /// </summary>
        public bool CreateElementMap(int actionId, Pole axisContribution, int elementIdentifierId, ControllerElementType elementType, AxisRange axisRange, bool invert)
        {
            // Builds the element name from the id, giving for example "Element 3". Rewired takes
            // the name from the controller's own element identifier.
            AddElementMap(new ActionElementMap
            {
                actionId = actionId,
                axisContribution = axisContribution,
                elementIdentifierId = elementIdentifierId,
                elementIdentifierName = "Element " + elementIdentifierId,
                elementType = elementType,
                axisRange = axisRange,
                invert = invert,
            });
            return true;
        }

        internal void AddElementMap(ActionElementMap elementMap)
        {
            elementMap.controllerMap = this;
            elementMaps.Add(elementMap);
        }

        public string ToXmlString()
        {
            XElement root = new XElement("ControllerMap",
                new XAttribute("controllerType", controllerType),
                new XAttribute("categoryId", categoryId),
                new XAttribute("layoutId", layoutId),
                new XAttribute("enabled", enabled));
            foreach (ActionElementMap m in elementMaps)
            {
                root.Add(new XElement("ActionElementMap",
                    new XAttribute("actionId", m.actionId),
                    new XAttribute("elementType", m.elementType),
                    new XAttribute("elementIdentifierId", m.elementIdentifierId),
                    new XAttribute("elementIdentifierName", m.elementIdentifierName ?? string.Empty),
                    new XAttribute("axisContribution", m.axisContribution),
                    new XAttribute("axisRange", m.axisRange),
                    new XAttribute("keyCode", m.keyCode),
                    new XAttribute("modifierKeyFlags", m.modifierKeyFlags),
                    new XAttribute("invert", m.invert)));
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads a map written by ToXmlString; null when the string is not one.
        /// </summary>
        public static ControllerMap CreateFromXml(ControllerType controllerType, string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString))
            {
                return null;
            }
            XElement root;
            try
            {
                root = XElement.Parse(xmlString);
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
            if (root.Name != "ControllerMap")
            {
                return null;
            }
            ControllerMap map = new ControllerMap(controllerType,
                int.Parse((string)root.Attribute("categoryId"), CultureInfo.InvariantCulture),
                int.Parse((string)root.Attribute("layoutId"), CultureInfo.InvariantCulture));
            map.enabled = (bool)root.Attribute("enabled");
            foreach (XElement e in root.Elements("ActionElementMap"))
            {
                map.AddElementMap(new ActionElementMap
                {
                    actionId = (int)e.Attribute("actionId"),
                    elementType = (ControllerElementType)Enum.Parse(typeof(ControllerElementType), (string)e.Attribute("elementType")),
                    elementIdentifierId = (int)e.Attribute("elementIdentifierId"),
                    elementIdentifierName = (string)e.Attribute("elementIdentifierName"),
                    axisContribution = (Pole)Enum.Parse(typeof(Pole), (string)e.Attribute("axisContribution")),
                    axisRange = (AxisRange)Enum.Parse(typeof(AxisRange), (string)e.Attribute("axisRange")),
                    keyCode = (KeyCode)Enum.Parse(typeof(KeyCode), (string)e.Attribute("keyCode")),
                    modifierKeyFlags = (ModifierKeyFlags)Enum.Parse(typeof(ModifierKeyFlags), (string)e.Attribute("modifierKeyFlags")),
                    invert = (bool)e.Attribute("invert"),
                });
            }
            return map;
        }

        internal ControllerMap CloneStandIn()
        {
            ControllerMap copy = CreateFromXml(controllerType, ToXmlString());
            copy.controllerId = controllerId;
            copy.controller = controller;
            copy.player = player;
            return copy;
        }
    }

    public partial class KeyboardMap : ControllerMap
    {
        public KeyboardMap(int categoryId, int layoutId) : base(ControllerType.Keyboard, categoryId, layoutId)
        {
        }
    }

    public partial class MouseMap : ControllerMap
    {
        public MouseMap(int categoryId, int layoutId) : base(ControllerType.Mouse, categoryId, layoutId)
        {
        }
    }

    public partial class JoystickMap : ControllerMap
    {
        public JoystickMap(int categoryId, int layoutId) : base(ControllerType.Joystick, categoryId, layoutId)
        {
        }
    }

    /// <summary>
    /// An existing binding that a new one would clash with.
    /// </summary>
    public partial class ElementAssignmentConflictInfo
    {
        public bool isConflict { get; internal set; }
        public bool isUserAssignable { get; internal set; }
        public int playerId { get; internal set; }
        public ControllerType controllerType { get; internal set; }
        public int controllerId { get; internal set; }
        public int controllerMapId { get; internal set; }
        public int elementMapId { get; internal set; }
        public int actionId { get; internal set; }
        public int elementIdentifierId { get; internal set; }
        public ControllerMap controllerMap { get; internal set; }
        public ActionElementMap elementMap { get; internal set; }

        public InputAction action
        {
            get { return ReInput.mapping.GetAction(actionId); }
        }
    }

    /// <summary>
    /// One input read while listening for a new binding.
    /// </summary>
    public partial struct ControllerPollingInfo
    {
        public ControllerPollingInfo(Controller controller, int playerId, ControllerElementType elementType, int elementIdentifierId, string elementIdentifierName, Pole axisPole, KeyCode keyboardKey)
        {
            success = true;
            this.controller = controller;
            this.playerId = playerId;
            this.elementType = elementType;
            this.elementIdentifierId = elementIdentifierId;
            this.elementIdentifierName = elementIdentifierName;
            this.axisPole = axisPole;
            this.keyboardKey = keyboardKey;
        }

        public bool success { get; private set; }
        public Controller controller { get; private set; }
        public int playerId { get; private set; }
        public ControllerElementType elementType { get; private set; }
        public int elementIdentifierId { get; private set; }
        public string elementIdentifierName { get; private set; }
        public Pole axisPole { get; private set; }
        public KeyCode keyboardKey { get; private set; }

        public ControllerType controllerType
        {
            get { return controller != null ? controller.type : ControllerType.Keyboard; }
        }

        public int controllerId
        {
            get { return controller != null ? controller.id : 0; }
        }
    }
}
