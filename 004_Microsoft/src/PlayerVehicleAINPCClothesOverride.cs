/*
 * Holds a clothing asset set in the Inspector and returns it on request.
 */
using UnityEngine;

public class PlayerVehicleAINPCClothesOverride : MonoBehaviour
{
    [SerializeField]
    private ClothingScriptableObject overrideClothing;

    public ClothingScriptableObject GetOverrideClothing()
    {
        return overrideClothing;
    }
}
