// Stand-in for the Rewired input library (Rewired.PlayerMouse, Rewired.Integration.UnityUI.RewiredStandaloneInputModule,
// Rewired.Data.Mapping.HardwareJoystickMap and the namespaces the project only imports): plain, holds its settings.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    /// <summary>
    /// A player-driven pointer; the project only hands it to the UI input module.
    /// </summary>
    public partial class PlayerMouse
    {
        public int playerId { get; set; }
        public Vector2 screenPosition { get; set; }
    }
}

namespace Rewired.Integration.UnityUI
{
    /// <summary>
    /// The UI input module that reads Rewired players: the stand-in reads no device and only holds its settings and
    /// mouse sources.
    /// </summary>
    public partial class RewiredStandaloneInputModule : UnityEngine.EventSystems.PointerInputModule
    {
        private readonly List<Rewired.PlayerMouse> mouseInputSources = new List<Rewired.PlayerMouse>();

        public bool UseAllRewiredGamePlayers { get; set; } = true;
        public bool UseRewiredSystemPlayer { get; set; }
        public bool UsePlayingPlayersOnly { get; set; }
        public bool allowTouchInput { get; set; } = true;
        public bool allowMouseInput { get; set; } = true;

        public void AddMouseInputSource(Rewired.PlayerMouse playerMouse)
        {
            if (playerMouse != null && !mouseInputSources.Contains(playerMouse))
            {
                mouseInputSources.Add(playerMouse);
            }
        }

        public void RemoveMouseInputSource(Rewired.PlayerMouse playerMouse)
        {
            mouseInputSources.Remove(playerMouse);
        }

        public override void Process()
        {
        }
    }
}

namespace Rewired.Data.Mapping
{
    /// <summary>
    /// The definition of one kind of gamepad; the project only reads its Guid.
    /// </summary>
    public partial class HardwareJoystickMap : ScriptableObject
    {
        [SerializeField]
        private string guid = string.Empty;

        public Guid Guid
        {
            get
            {
                Guid value;
                return Guid.TryParse(guid, out value) ? value : Guid.Empty;
            }
        }
    }
}

namespace Rewired.UI.ControlMapper
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Rewired.ComponentControls
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Rewired.MouseCursorExtension
{
    internal static class NamespaceAnchor
    {
    }
}
