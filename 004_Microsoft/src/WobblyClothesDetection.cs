/*
 * Acts as a predicate that is true when at least one player overlapping the trigger wears exactly
 * the required outfit. A player matches when they have as many attached pieces as requiredClothes
 * has entries and every non-null attached piece matches some required piece by GUID.
 */
using System.Collections.Generic;
using UnityEngine;

public class WobblyClothesDetection : WobblyPlayerCharacterTrigger, IPredicateComponent
{
	[SerializeField] ClothingPiece[] requiredClothes;

	public bool HasAtleastOnePlayerWithRequiredClothes()
	{
        bool bResult = false;
        List<PlayerCharacter> players = GetOverlappingPlayers();
        for (int i = 0; i < players.Count; i++)
        {
            PlayerCharacter player = players[i];
            if (player)
            {
                CharacterCustomize characterCustomize = player.GetPlayerCharacterCustomize();
                if (characterCustomize)
                {
                    List<ClothingPiece> attachedClothing = characterCustomize.GetAttachedClothing();
					// The counts must be equal: with two required pieces, a player wearing three
					// fails even when two of them match.
					if(attachedClothing != null && requiredClothes != null && attachedClothing.Count == requiredClothes.Length)
                    {
                        bool bAllRequiredClothes = true;
						for (int k = 0; k < attachedClothing.Count; k++)
						{
                            ClothingPiece clothingPiece = attachedClothing[k];
                            // Null attached pieces are skipped; two attached pieces with the same
                            // required GUID both pass.
                            if (clothingPiece && !IsRequiredClothing(clothingPiece))
							{
                                bAllRequiredClothes = false;
								break;
							}
						}

						// The loop goes on after a match, but the result stays true.
						if(bAllRequiredClothes)
                        {
                            bResult = true;
                        }
                    }
                }
            }
        }

        return bResult;
	}

    private bool IsRequiredClothing(ClothingPiece clothingPiece)
    {
		for (int i = 0; i < requiredClothes.Length; i++)
		{
			if (requiredClothes[i] && requiredClothes[i].GetGuid() == clothingPiece.GetGuid())
			{
                return true;
			}
		}

        return false;

	}

    public bool IsTrue()
    {
        return HasAtleastOnePlayerWithRequiredClothes();
    }
}
