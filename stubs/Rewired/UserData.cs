// Stand-in for the Rewired input library (Rewired.Data.UserData): the input data that the library's editor saves on the
// InputManager: action categories and actions, map categories, layouts and default controller maps, each id given in
// the order of adding. The start fills it through the hooks named ...StandIn.
using System.Collections.Generic;
using System.Linq;

namespace Rewired.Data
{
    public partial class UserData
    {
        internal readonly List<InputAction> actions = new List<InputAction>();
        internal readonly List<InputCategory> actionCategories = new List<InputCategory>();
        internal readonly List<InputMapCategory> mapCategories = new List<InputMapCategory>();
        internal readonly List<InputLayout> layouts = new List<InputLayout>();
        private readonly List<ControllerMap> defaultMaps = new List<ControllerMap>();

        public UserData()
        {
            AddMapCategoryStandIn("Default");
            layouts.Add(new InputLayout { id = 0, name = "Default", descriptiveName = "Default" });
        }

        /// <summary>Stand-in hook: adds an action (and its action category if new); returns the existing one if the name is taken.</summary>
        public InputAction AddActionStandIn(string actionName, InputActionType type, string categoryName, string descriptiveName = null, string positiveDescriptiveName = null, string negativeDescriptiveName = null)
        {
            InputAction action = actions.FirstOrDefault(a => a.name == actionName);
            if (action != null)
            {
                return action;
            }
            action = new InputAction
            {
                id = actions.Count,
                name = actionName,
                descriptiveName = descriptiveName ?? actionName,
                positiveDescriptiveName = positiveDescriptiveName,
                negativeDescriptiveName = negativeDescriptiveName,
                type = type,
                categoryId = ActionCategory(categoryName, true).id,
            };
            actions.Add(action);
            return action;
        }

        /// <summary>Stand-in hook: adds a map category, with an action category of the same name.</summary>
        public InputMapCategory AddMapCategoryStandIn(string categoryName, bool userAssignable = true)
        {
            InputMapCategory category = mapCategories.FirstOrDefault(c => c.name == categoryName);
            if (category == null)
            {
                category = new InputMapCategory { id = mapCategories.Count, name = categoryName, descriptiveName = categoryName, userAssignable = userAssignable };
                mapCategories.Add(category);
                ActionCategory(categoryName, userAssignable);
            }
            return category;
        }

        /// <summary>Stand-in hook: the default map of a controller type, category and layout, to fill with CreateElementMap; players get a copy of it for each controller.</summary>
        public ControllerMap GetDefaultMapStandIn(ControllerType controllerType, int categoryId, int layoutId)
        {
            ControllerMap map = defaultMaps.FirstOrDefault(m => m.controllerType == controllerType && m.categoryId == categoryId && m.layoutId == layoutId);
            if (map == null)
            {
                map = controllerType == ControllerType.Keyboard ? new KeyboardMap(categoryId, layoutId)
                    : controllerType == ControllerType.Mouse ? new MouseMap(categoryId, layoutId)
                    : controllerType == ControllerType.Joystick ? new JoystickMap(categoryId, layoutId)
                    : new ControllerMap(controllerType, categoryId, layoutId);
                defaultMaps.Add(map);
            }
            return map;
        }

        private InputCategory ActionCategory(string categoryName, bool userAssignable)
        {
            InputCategory category = actionCategories.FirstOrDefault(c => c.name == categoryName);
            if (category == null)
            {
                category = new InputCategory { id = actionCategories.Count, name = categoryName, descriptiveName = categoryName, userAssignable = userAssignable };
                actionCategories.Add(category);
            }
            return category;
        }
    }
}
