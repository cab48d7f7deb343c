/*
 * Applies one serialized clothing entry to this character in Start, then removes the component.
 */
using UnityEngine;

public class CharacterSetOutfit : MonoBehaviour
{
    [SerializeField]
    CharacterSetClothesData outfit = null;

    
    CharacterCustomize characterCustomize;

    private void Start()
    {
        characterCustomize = GetComponent <CharacterCustomize>();

        outfit.ApplyClothing(characterCustomize);

        Destroy(this);
    }
}
