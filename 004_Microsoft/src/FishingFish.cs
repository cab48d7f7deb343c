/*
 * Holds which fish area and catchable entry a caught fish came from. SetData stores the pair and
 * GetData returns it; FishBank, for example, reads it on deposit.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FishingFish : MonoBehaviour
{
    private FishAreaScriptableObject fishAreaScriptableObject;
    private FishCatchableScriptableObject fishCatchableScriptableObject;

    public void SetData(FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject fishCatchableScriptableObject)
    {
        this.fishAreaScriptableObject = fishAreaScriptableObject;
        this.fishCatchableScriptableObject = fishCatchableScriptableObject;
    }

    public void GetData(out FishAreaScriptableObject fishAreaScriptableObject, out FishCatchableScriptableObject fishCatchableScriptableObject)
    {
        fishAreaScriptableObject = this.fishAreaScriptableObject;
        fishCatchableScriptableObject = this.fishCatchableScriptableObject;
    }

    public bool IsAFish()
    {
        // Returns false when no catchable data has been set.
        return fishCatchableScriptableObject != null && fishCatchableScriptableObject.IsAFish();
    }
}
