using System;
using System.Collections.Generic;

/// <summary>
/// Registry of the buyable houses in the loaded scenes, looked up by house guid. Unlocking or
/// selling a house in a player's data is passed on to the house.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, true, "", false, true)]
public class BuyableHouseManager : UnitySingleton<BuyableHouseManager>
{
    private readonly Dictionary<Guid, BuyableHouse> houses = new Dictionary<Guid, BuyableHouse>();

    public void Assign(BuyableHouse house)
    {
        if (house)
        {
            houses[house.GetHouseGUID()] = house;
        }
    }

    public void Unassign(BuyableHouse house)
    {
        if (house && houses.TryGetValue(house.GetHouseGUID(), out BuyableHouse registered) && registered == house)
        {
            houses.Remove(house.GetHouseGUID());
        }
    }

    public BuyableHouse GetHouse(Guid houseGUID)
    {
        houses.TryGetValue(houseGUID, out BuyableHouse house);
        return house;
    }

    /// <summary>
    /// The player now owns the house (when it is loaded).
    /// </summary>
    public void HouseUnlocked(PlayerController playerController, Guid houseGUID)
    {
        BuyableHouse house = GetHouse(houseGUID);
        if (house && playerController)
        {
            house.HouseOwned(playerController);
        }
    }

    /// <summary>
    /// The player no longer owns the house (when it is loaded).
    /// </summary>
    public void HouseSold(PlayerController playerController, Guid houseGUID)
    {
        BuyableHouse house = GetHouse(houseGUID);
        if (house && playerController)
        {
            house.HouseSold(playerController);
        }
    }
}
