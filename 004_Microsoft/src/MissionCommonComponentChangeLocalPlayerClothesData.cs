/*
 * Applies a hat, top and bottom to the local player's character and then passes the resulting
 * clothes data to the player controller's ClientUpdateClothes. Controllers that are not local, or
 * that have no character or customize component, are left unchanged.
 */
using HawkNetworking;
using UnityEngine;

[System.Serializable]
public class MissionCommonComponentChangeLocalPlayerClothesData
{
    public CharacterSetClothesData clothingHat;
    public CharacterSetClothesData clothingTop;
    public CharacterSetClothesData clothingBottom;

    public void Apply(PlayerController playerController)
    {
        if (playerController)
        {
            // Controllers that are not local are skipped entirely.
            if (playerController.IsLocal())
            {
                PlayerCharacter pc = playerController.GetPlayerCharacter();
                if (pc)
                {
                    CharacterCustomize characterCustomize = pc.GetPlayerCharacterCustomize();
                    if (characterCustomize)
                    {
                        clothingHat.ApplyClothing(characterCustomize);
                        clothingTop.ApplyClothing(characterCustomize);
                        clothingBottom.ApplyClothing(characterCustomize);

                        // Sends the full clothes data as it stands after all three changes, not
                        // just the changed pieces.
                        playerController.ClientUpdateClothes(characterCustomize.GetClothesData());
                    }
                }
            }
        }
    }
}
