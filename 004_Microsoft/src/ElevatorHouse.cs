/*
 * On the server, keeps touch buttons in step with whether linked houses have owners. Each entry
 * pairs a house GUID string with a button. Enabling builds a GUID lookup, hooks houses already
 * registered with GUIDComponentManager and registers callbacks for houses that come and go. Each
 * hooked house's first-owned and last-sold events then refresh its button, and disabling unhooks
 * everything and clears the lookup.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[Serializable]
public class ElevatorHouseData
{
    public string houseGuid;
    public TouchButtonSet touchButton;
}

public class ElevatorHouse : MonoBehaviour
{
    private Dictionary<Guid, ElevatorHouseData> dataDic = new();

    [SerializeField] private ElevatorHouseData[] datas;

    private void OnEnable()
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            var manager = GUIDComponentManager.Instance;

            if (manager && datas != null)
            {
                foreach (var data in datas)
                {
                    if (Guid.TryParse(data.houseGuid, out var guid))
                    {
                        // Dictionary.Add throws if a GUID is listed twice; entries whose string
                        // does not parse are skipped entirely.
                        dataDic.Add(guid, data);
                        var component = manager.GetFirstGUIDComponent(guid);
                        if (component)
                        {
                            OnHouseAssigned(component);
                        }

                        manager.AddAssignedCallback(guid, OnHouseAssigned);
                        manager.AddUnassignedCallback(guid, OnHouseUnassigned);
                    }
                }
            }
        }
    }

    private void OnDisable()
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            var manager = GUIDComponentManager.GetRawInstance();
            if (manager && datas != null)
            {
                foreach (var data in datas)
                {
                    if (Guid.TryParse(data.houseGuid, out var guid))
                    {
                        var component = manager.GetFirstGUIDComponent(guid);
                        if (component)
                        {
                            OnHouseUnassigned(component);
                        }

                        manager.RemoveAssignedCallback(guid, OnHouseAssigned);
                        manager.RemoveUnassignedCallback(guid, OnHouseUnassigned);
                    }
                }
            }

            // Cleared so a later enable can add the same GUIDs again without Add throwing.
            dataDic.Clear();
        }
    }

    private void OnHouseUnassigned(GUIDComponent component)
    {
        var house = component.GetComponent<BuyableHouse>();
        if (house)
        {
            house.onHouseOwnedFirst -= OnHouseOpened;
            house.onHouseSoldLast -= OnHouseClosed;
        }
    }

    private void OnHouseAssigned(GUIDComponent component)
    {
        var house = component.GetComponent<BuyableHouse>();
        if (house)
        {
            // The button is set from the house's present ownership as soon as it is hooked, not
            // only on later changes.
            OnHouseUpdated(house);

            house.onHouseOwnedFirst += OnHouseOpened;
            house.onHouseSoldLast += OnHouseClosed;
        }
    }

    private void OnHouseClosed(BuyableHouse house, PlayerController controller)
    {
        OnHouseUpdated(house);
    }

    private void OnHouseOpened(BuyableHouse house, PlayerController controller)
    {
        OnHouseUpdated(house);
    }

    /// <summary>
    /// Houses missing from the lookup are ignored; otherwise the button turns on exactly when the
    /// house has owners.
    /// </summary>
    private void OnHouseUpdated(BuyableHouse house)
    {
        var guid = house.GetHouseGUID();
        if (dataDic.TryGetValue(guid, out var data))
        {
            data.touchButton.SetOn(house.HasOwners(), false, true);
        }
    }
}
