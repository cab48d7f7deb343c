/*
 * Defines one ice cream order, made of up to three scoops plus optional sauce, optional sprinkles
 * and a rainbow-sprinkles flag, and checks a served ice cream against it. IsSame first requires
 * equal scoop counts and matching topping flags and colours on every served scoop. It then matches
 * scoop colours regardless of their order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

[CreateAssetMenu(fileName = "IceCreamJobOrderData", menuName = "ScriptableObjects/Job/Ice Cream Job/IceCreamJobOrderData", order = 1)]
public class IceCreamJobOrderScriptableObject : ScriptableObject
{
    public IceCreamScriptableObject sauceData;
    public IceCreamScriptableObject sprinklesData;
    public IceCreamScriptableObject[] scoopData;

    public bool bHasRainbowSprinkles;

    /// <summary>
    /// Editor hook that trims the scoop list to three whenever the asset changes; shorter lists are
    /// left alone.
    /// </summary>
    private void OnValidate()
    {
        if(scoopData.Length > 3)
        {
            Array.Resize(ref scoopData, 3);
        }
    }

    /// <summary>
    /// Returns true when both arrays are empty, since every check is skipped.
    /// </summary>
    public bool IsSame(IceCreamData[] iceCreamDatas)
    {
        if(scoopData.Length != iceCreamDatas.Length)
        {
            return false;
        }

        for(int i = 0; i < iceCreamDatas.Length; i++)
        {
            if (iceCreamDatas[i].bHasRainbowSprinkles != bHasRainbowSprinkles)
            {
                return false;
            }
            // The bool is compared with the asset through the asset's implicit bool conversion.
            // This requires sprinkles on the scoop exactly when the order assigns a sprinkles
            // asset; the sauce check below works the same way.
            if (iceCreamDatas[i].bHasSprinkles != sprinklesData)
            {
                return false;
            }
            if(iceCreamDatas[i].bHasSauce != sauceData)
            {
                return false;
            }
            // Rainbow sprinkles skip the colour check; otherwise the custom sprinkle colour must
            // approximately equal the order's colour.
            if (sprinklesData && !bHasRainbowSprinkles && !HawkMathUtils.ColorCompareEst(iceCreamDatas[i].customSprinklesColor, sprinklesData.GetColor()))
            {
                return false;
            }
            if (sauceData && !HawkMathUtils.ColorCompareEst(iceCreamDatas[i].iceCreamSauceColor, sauceData.GetColor()))
            {
                return false;
            }
        }

        // Works on a copy so that matched scoops can be removed, which stops one served scoop from
        // satisfying two ordered ones. Example: the order vanilla, chocolate, vanilla matches the
        // served scoops chocolate, vanilla, vanilla, but the served scoops vanilla, chocolate,
        // chocolate fail on the second vanilla. An unassigned scoop slot never matches.
        List<IceCreamData> iceCreamDatasClone = new List<IceCreamData>(iceCreamDatas);
        for (int i = 0; i < scoopData.Length; i++)
        {
            bool bFound = false;
            for(int j = iceCreamDatasClone.Count - 1; j >= 0; j--)
            {
                if (scoopData[i] && HawkMathUtils.ColorCompareEst(iceCreamDatasClone[j].iceCreamColor, scoopData[i].GetColor()))
                {
                    iceCreamDatasClone.RemoveAt(j);
                    bFound = true;
                    break;
                }
            }
            if (!bFound)
            {
                return false;
            }
        }
        return true;
    }
}
