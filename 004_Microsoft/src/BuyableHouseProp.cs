/*
 * Base for objects that belong to a house; the detector sets their house reference on entry and
 * clears it on exit.
 */
using UnityEngine;

public class BuyableHouseProp : MonoBehaviour
{
    protected BuyableHouse house;

    public virtual void OnHouseAssigned(BuyableHouse house)
    {
        this.house = house;
    }

    public BuyableHouse GetHouse()
    {
        return house;
    }
}
