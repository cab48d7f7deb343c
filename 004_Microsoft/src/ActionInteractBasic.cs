/*
 * An interaction with no effect of its own, available only while enabled and isAllowedToInteract
 * returns true for the player.
 */
using HawkNetworking;
using UnityEngine;

public class ActionInteractBasic : ActionInteract
{
    public HawkFuncBool<PlayerController> isAllowedToInteract = new HawkFuncBool<PlayerController>();

    public override bool IsAvaliableToEnter(PlayerController playerController) {
        return this.enabled && isAllowedToInteract.Invoke(playerController);
    }

    protected override void OnInteract(PlayerController playerController)
    {

    }
}
