/*
 * Bank that, after the base deposit handling, turns a deposited fish into a display fish in a fish
 * pen.
 */
using System.Collections.Generic;
using UnityEngine;

public class FishBank : Bank
{
    [SerializeField]
    private string fishPenGuidStr;

    protected override void OnMoneyBagSuccessfullyDeposited(MoneyBag moneyBag)
    {
        base.OnMoneyBagSuccessfullyDeposited(moneyBag);

        // Money bags without a FishingFish get only the base handling.
        FishingFish  fishingFish = moneyBag.GetComponent<FishingFish>();
        if (fishingFish)
        {
            FishAreaScriptableObject fishAreaScriptableObject;
            FishCatchableScriptableObject fishCatchableScriptableObject;
            fishingFish.GetData(out fishAreaScriptableObject, out fishCatchableScriptableObject);

            // With a valid GUID string, every FishPen registered under that GUID gets the fish.
            // Otherwise the first FishPen found on this object or its parents is used.
            if (!string.IsNullOrEmpty(fishPenGuidStr) && System.Guid.TryParse(fishPenGuidStr, out System.Guid guid))
            {
                List<GUIDComponent> guidComponents = GUIDComponentManager.Instance.GetGUIDComponents(guid);
                if (guidComponents != null)
                {
                    for (int i = 0; i < guidComponents.Count; i++)
                    {
                        FishPen fishPen = guidComponents[i].GetComponent<FishPen>();
                        if (fishPen)
                        {
                            fishPen.ServerSpawnFish(fishAreaScriptableObject, fishCatchableScriptableObject);
                        }
                    }
                }
            }
            else
            {
                FishPen fishPen = GetComponentInParent<FishPen>();

                if (fishPen)
                {
                    fishPen.ServerSpawnFish(fishAreaScriptableObject, fishCatchableScriptableObject);
                }
            }
        }
    }
}
