/*
 * Interaction hook that forwards a player's interact to the Shower component on the same object.
 */
using UnityEngine;

public class ShowerInteract : ActionInteract
{
    protected override void OnInteract(PlayerController playerController)
    {
        Shower showerComponent = GetComponent<Shower>();
        if (showerComponent)
        {
            showerComponent.ToggleShower(playerController);
        }
    }
}
