// Stand-in for the Rewired input library (controllers: Controller, Keyboard, Mouse, Joystick): plain devices with no
// hardware behind them. Joysticks are connected by a test or the start with ReInput.controllers.ConnectJoystickStandIn.
using System;
using UnityEngine;

namespace Rewired
{
    public partial class Controller
    {
        private static int nextId;

        public Controller(ControllerType type, string name)
        {
            this.type = type;
            this.name = name;
            hardwareName = name;
            id = type == ControllerType.Joystick ? nextId++ : 0;
        }

        public int id { get; internal set; }
        public string name { get; internal set; }
        public string hardwareName { get; internal set; }
        public ControllerType type { get; private set; }
        public Guid hardwareTypeGuid { get; internal set; }
        public bool isConnected { get; internal set; } = true;

        internal static void ResetIdsStandIn()
        {
            nextId = 0;
        }
    }

    public partial class ControllerWithAxes : Controller
    {
        public ControllerWithAxes(ControllerType type, string name) : base(type, name)
        {
        }
    }

    public partial class Keyboard : Controller
    {
        public Keyboard() : base(ControllerType.Keyboard, "Keyboard")
        {
        }
    }

    /// <summary>
    /// The mouse: its screen position delta is what a test or the start sets with SetScreenPositionDeltaStandIn.
    /// </summary>
    public partial class Mouse : ControllerWithAxes
    {
        public Mouse() : base(ControllerType.Mouse, "Mouse")
        {
        }

        public Vector2 screenPositionDelta { get; private set; }

        /// <summary>Stand-in hook: sets the mouse movement that screenPositionDelta reports.</summary>
        public void SetScreenPositionDeltaStandIn(Vector2 delta)
        {
            screenPositionDelta = delta;
        }
    }

    /// <summary>
    /// A gamepad: holds the last vibration it was asked for.
    /// </summary>
    public partial class Joystick : ControllerWithAxes
    {
        public Joystick(string name, Guid hardwareTypeGuid) : base(ControllerType.Joystick, name)
        {
            this.hardwareTypeGuid = hardwareTypeGuid;
        }

        public float leftMotorVibration { get; private set; }
        public float rightMotorVibration { get; private set; }

        public void SetVibration(float leftMotorLevel, float rightMotorLevel)
        {
            leftMotorVibration = leftMotorLevel;
            rightMotorVibration = rightMotorLevel;
        }
    }

    public delegate void ActiveControllerChangedDelegate(Controller controller);

    public delegate void PlayerActiveControllerChangedDelegate(Player player, Controller controller);
}
