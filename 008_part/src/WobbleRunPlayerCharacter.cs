/*
 * Player character that adds a grab filter to both hands once ready, so its hands cannot grab any
 * player character.
 */
using ModWobblyLife;
using UnityEngine;

public class WobbleRunPlayerCharacter : ModPlayerCharacter
{
    protected override void ModNetworkStart(ModWobblyLife.Network.ModNetworkObject modNetworkObject)
    {
        base.ModNetworkStart(modNetworkObject);
    }


    protected override void ModReady()
    {
        base.ModReady();

        var body = GetPlayerBody();
        if (body)
        {
            var leftHand = body.GetLeftHandJoint();
            var rightHand = body.GetRightHandJoint();

            if (rightHand)
            {
                rightHand.AddIsAllowedToGrab(IsAllowedToGrab);
            }

            if (leftHand)
            {
                leftHand.AddIsAllowedToGrab(IsAllowedToGrab);
            }
        }
    }

    /// <summary>
    /// Returns false for any object inside a player character's hierarchy, including this player's
    /// own, and true for everything else.
    /// </summary>
    bool IsAllowedToGrab(GameObject gameObject)
    {
        var player = gameObject.GetComponentInParent<ModPlayerCharacter>();
        if (player)
        {
            return false;
        }

        return true;
    }
}
