/*
 * Limits an AutomaticAnimatedDoor on the same object to player characters wearing the configured
 * clothing, by installing IsAllowedFunc as the door's filter in Start. With no clothing asset, or
 * with a collider that has no PlayerCharacter parent, the filter returns false, so the door then
 * admits nothing.
 */
using System;
using UnityEngine;

public class AutomaticAnimatedDoorWobblyClothesDetection : MonoBehaviour
{
    [SerializeField]
    private ClothingScriptableObject requiredClothesData;

    Func<Collider, bool> isAllowedFunc;
    public AutomaticAnimatedDoorWobblyClothesDetection()
    {
        isAllowedFunc = IsAllowedFunc;
    }
    private void Start()
    {
        AutomaticAnimatedDoor animated = GetComponent<AutomaticAnimatedDoor>();
        if(animated)
        {
            animated.isAllowedFunc = isAllowedFunc;
        }
    }


    bool IsAllowedFunc(Collider collider)
    {
        if(requiredClothesData)
        {
            PlayerCharacter character = collider.GetComponentInParent<PlayerCharacter>();
            if (character)
            {
                return ClothingManager.IsWearing(character.GetPlayerCharacterCustomize(), requiredClothesData);
            }
        }
        return false;
    }
}
