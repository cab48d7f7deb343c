/*
 * In Start, adds a clothing predicate to the AutomaticDoor on the same object. A player
 * character's collider passes only while wearing requiredClothesData. With no asset set, or for
 * colliders without a PlayerCharacter parent, the predicate returns true.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(AutomaticDoor))]
public class AutomaticDoorWobblyClothesDetection : MonoBehaviour
{
    [SerializeField]
    private ClothingScriptableObject requiredClothesData;
    private void Start()
    {
        AutomaticDoor animated = GetComponent<AutomaticDoor>();
        animated.AddIsAllowedFunc(IsAllowedFunc);
    }


    bool IsAllowedFunc(Collider collider)
    {
        if (requiredClothesData)
        {
            PlayerCharacter character = collider.GetComponentInParent<PlayerCharacter>();
            if (character)
            {
                return ClothingManager.IsWearing(character.GetPlayerCharacterCustomize(), requiredClothesData);
            }
        }
        return true;
    }
}
