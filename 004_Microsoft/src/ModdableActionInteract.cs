/*
 * Wraps a mod-defined interact action. Interacting does nothing here, and availability needs both
 * the base check and the mod's own check to pass.
 */
using ModWobblyLife;
using UnityEngine;

public class ModdableActionInteract : ActionInteract
{
    private ModActionInteract modActionInteract;

    public void Setup(ModActionInteract modActionInteract)
    {
        this.modActionInteract = modActionInteract;
    }

    protected override void OnInteract(PlayerController playerController)
    {
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController)) return false;

        if(modActionInteract)
        {
            var modpc = playerController.GetModPlayerController();
            if (modpc)
            {
                return modActionInteract.IsAvaliableToEnter(modpc);
            }
        }

        // Refused when no mod action is set or the player has no mod player controller.
        return false;
    }
}
