/*
 * Puts a construction house and a resource bag placement, each found by a GUID string set in the
 * inspector, into a preset state. Setup runs once the network object is posted and again on each
 * later enable. It applies the state to any component already registered under the GUID. It also
 * registers a callback, so components assigned later get the same state. Unsetup on disable
 * removes those callbacks. The mode and bag changes are made only on the server.
 */
using System;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionJobDispensorHousePreSetup : HawkNetworkSubBehaviour
{
    [SerializeField] private string constructionHouseGuidStr;
    [SerializeField] private string constructionResourceBagPlacementGuidStr;
    [SerializeField] private ConstructionHouseMode houseMode;
    [SerializeField] private bool bEmptyResourcePlacementBag = false;

    /// <summary>
    /// Set in NetworkPost. Until then, OnEnable and OnDisable leave the GUID manager and
    /// networkObject alone.
    /// </summary>
    private bool bReady = false;

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        bReady = true;

        // If the object is inactive at this point, Setup is left to OnEnable, which runs when the
        // object is later activated.
        if (gameObject.activeInHierarchy)
        {
            Setup();
        }
    }

    private void OnEnable()
    {
        if (bReady)
        {
            Setup();
        }
    }

    private void OnDisable()
    {
        if (bReady)
        {
            Unsetup();
        }
    }
    
    private void Setup()
    {
        // House
        if (!string.IsNullOrEmpty(constructionHouseGuidStr) && System.Guid.TryParse(constructionHouseGuidStr, out Guid guid))
        {
            // This lookup handles a house registered before this component; the callback below
            // handles one registered afterwards.
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if (guidComponent)
            {
                OnHouseAssigned(guidComponent);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(guid, OnHouseAssigned);
        }

        // Resource bag placement
        if (!string.IsNullOrEmpty(constructionResourceBagPlacementGuidStr) && System.Guid.TryParse(constructionResourceBagPlacementGuidStr, out Guid bagGuid))
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(bagGuid);
            if (guidComponent)
            {
                OnResourceBagAssigned(guidComponent);
            }
            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(bagGuid, OnResourceBagAssigned);
        }
    }

    private void Unsetup()
    {
        // House
        if (!string.IsNullOrEmpty(constructionHouseGuidStr) && System.Guid.TryParse(constructionHouseGuidStr, out Guid guid))
        {
            if (UnitySingleton<GUIDComponentManager>.InstanceExists)
            {
                UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(guid, OnHouseAssigned);
            }
        }

        // Resource bag placement
        if (!string.IsNullOrEmpty(constructionResourceBagPlacementGuidStr) && System.Guid.TryParse(constructionResourceBagPlacementGuidStr, out Guid bagGuid))
        {
            if (UnitySingleton<GUIDComponentManager>.InstanceExists)
            {
                UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(bagGuid, OnResourceBagAssigned);
            }
        }
    }

    private void OnHouseAssigned(GUIDComponent component)
    {
        ConstructionHouse constructionHouse = component.GetComponent<ConstructionHouse>();
        // Components without a ConstructionHouse are ignored, and on clients nothing happens; only
        // the server sets the mode.
        if (constructionHouse && networkObject.IsServer())
        {
            constructionHouse.ServerSetCurrentMode(houseMode);
        }
    }

    private void OnResourceBagAssigned(GUIDComponent component)
    {
        ConstructionResourceBagPlacement resourceBagPlacement = component.GetComponent<ConstructionResourceBagPlacement>();
        if (resourceBagPlacement && networkObject.IsServer())
        {
            if (bEmptyResourcePlacementBag)
            {
                resourceBagPlacement.ServerSetBagsVisible(0);
            }
            else
            {
                // When not emptying, an existing bag count is kept. Only a placement showing zero
                // bags is set to 65535.
                if (resourceBagPlacement.GetBagsVisible() == 0)
                {
                    resourceBagPlacement.ServerSetBagsVisible(65535);
                }
            }
        }
    }
}
