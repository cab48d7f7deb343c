/*
 * Gives mods thin wrappers over the game's player-controller components for spectating, input,
 * interaction and gameplay UI. ModComponentLink.Get adds each wrapper beside its game component
 * and links it, and every method here passes its arguments on unchanged to that linked component.
 */
using ModWobblyLife.UI;

namespace ModWobblyLife
{
    public class ModPlayerControllerSpectate : ModComponentLink<PlayerControllerSpectate>
    {
        public void ServerSetSpectating(bool spectate)
        {
            linked.ServerSetSpectating(spectate);
        }
    }

    public class ModPlayerControllerInputManager : ModComponentLink<PlayerControllerInputManager>
    {
        /// <summary>
        /// The handle goes to the game's input manager as it is, so a mod should pass the same
        /// object here and to DisablePlayerTransformInput.
        /// </summary>
        public void EnablePlayerTransformInput(object handle)
        {
            linked.EnablePlayerTransformInput(handle);
        }

        public void DisablePlayerTransformInput(object handle)
        {
            linked.DisablePlayerTransformInput(handle);
        }
    }

    public class ModPlayerControllerInteractor : ModComponentLink<PlayerControllerInteractor>
    {
        public void SetInteratorInputEnabled(object handle, bool bInteratorInputEnabled)
        {
            linked.SetInteratorInputEnabled(handle, bInteratorInputEnabled);
        }
    }

    public class ModPlayerControllerUI : ModComponentLink<PlayerControllerUI>
    {
        /// <summary>
        /// Places a copy of prefab on the player's gameplay canvas, shown or hidden as asked. Null
        /// when the player has no UI yet or the copy has no ModUIElement.
        /// </summary>
        public ModUIElement CreateUIOnGameplayCanvas(ModUIElement prefab, bool bShow)
        {
            ModUIElement element = linked.CreateUIOnGameplayCanvas(prefab);
            // Show or Hide runs only on a copy that exists, so a null result is returned as it is.
            if (element)
            {
                if (bShow)
                {
                    element.Show();
                }
                else
                {
                    element.Hide();
                }
            }
            return element;
        }
    }
}
