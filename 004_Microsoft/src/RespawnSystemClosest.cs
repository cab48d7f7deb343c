/*
 * Replaces the automatic choice with the option whose respawn point is nearest to the player's
 * current position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RespawnSystemClosest : RespawnSystem
{
    protected override bool HandleRespawning_SystemChoose(PlayerController playerController, List<RespawnOption> respawnOptions)
    {
        // With no player transform, no choice is made and the method returns false.
        Transform playerTransform = playerController.GetPlayerTransform();
        if (playerTransform)
        {
            Vector3 playerPosition = playerTransform.position;
            float closestDistance = Single.MaxValue;
            RespawnOption closestRespawnOption = null;
            
            foreach (var respawnOption in respawnOptions)
            {
                if (respawnOption)
                {
                    // Squared distance gives the same ranking as real distance without a square
                    // root.
                    float distance = (respawnOption.GetRespawnPointPosition() - playerPosition).sqrMagnitude;
                    // The strict less-than keeps the earlier option on a tie.
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestRespawnOption = respawnOption;
                    }
                }
            }

            if (closestRespawnOption)
            {
                playerController.ClientRequestRespawn(closestRespawnOption.GetIndex());
                return true;
            }
        }
        
        // Also false when every option was null.
        return false;
    }
}
