using System;
using UnityEngine;

namespace ModWobblyLife.UI
{
    /// <summary>
    /// A mod UI element. The game puts its own element beside it, on Awake for plain elements and
    /// canvases, or when it places a player-based one on a player's canvas; Show and Hide go to
    /// that element.
    /// </summary>
    public class ModUIElement : MonoBehaviour
    {
        public static event Action<ModUIElement> onPrepare;

        [NonSerialized]
        private UIElement uiElement;

        private void Awake()
        {
            onPrepare?.Invoke(this);
            ModAwake();
        }

        private void OnDestroy()
        {
            ModOnDestroy();
        }

        protected virtual void ModAwake()
        {
        }

        protected virtual void ModOnDestroy()
        {
        }

        public void AssignUIElement(UIElement uiElement)
        {
            this.uiElement = uiElement;
        }

        protected UIElement GetUIElement()
        {
            return uiElement;
        }

        public void Show()
        {
            if (uiElement)
            {
                uiElement.Show();
            }
        }

        public void Hide()
        {
            if (uiElement)
            {
                uiElement.Hide();
            }
        }
    }

    public class ModUICanvas : ModUIElement
    {
    }

    /// <summary>
    /// A canvas of one player's screen.
    /// </summary>
    public class ModUIPlayerBasedCanvas : ModUICanvas
    {
        public ModPlayerController GetModPlayerController()
        {
            UIPlayerBasedCanvas canvas = GetUIElement() as UIPlayerBasedCanvas;
            PlayerController playerController = canvas ? canvas.GetPlayerController() : null;
            return playerController ? playerController.GetModPlayerController() : null;
        }
    }

    /// <summary>
    /// An element of one player's screen.
    /// </summary>
    public class ModUIPlayerBasedElement : ModUIElement
    {
        public ModPlayerController GetModPlayerController()
        {
            UIPlayerBasedElement element = GetUIElement() as UIPlayerBasedElement;
            PlayerController playerController = element ? element.GetPlayerController() : null;
            return playerController ? playerController.GetModPlayerController() : null;
        }
    }
}
