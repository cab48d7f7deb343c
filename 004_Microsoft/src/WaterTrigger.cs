/*
 * Turns a trigger into a water volume: it counts the non-trigger colliders of each
 * water-interacting object inside it and calls OnEnteredWater on the first entry and OnExitedWater
 * on the last exit, passing the Water found among its parents. RemoveFromWater forgets an object
 * without calling the exit callback.
 */
using System.Collections.Generic;
using UnityEngine;
using PELLANOR.DWP2.WaterData;

[DisallowMultipleComponent]
public class WaterTrigger : MonoBehaviour
{
    /// <summary>
    /// Number of non-trigger colliders of each object currently inside the volume.
    /// </summary>
    private Dictionary<IWaterInteract, int> alreadyInWater = new Dictionary<IWaterInteract, int>();

    private Water water;

    void Awake()
    {
        water = GetComponentInParent<Water>();

        // When no parent supplies water data, a flat provider is added to this object.
        var dataProvider = GetComponentInParent<WaterDataProvider>();
        if (!dataProvider)
        {
            gameObject.AddComponent<FlatWaterDataProvider>();
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        IWaterInteract waterInteract = other.GetComponentElseParent<IWaterInteract>();
        if (waterInteract != null && other.isTrigger == false)
        {
            // Inactive objects are skipped on enter, but exit does not check this, so an object
            // counted earlier can still leave.
            if (waterInteract.GetGameObject().activeInHierarchy == true)
            {
                if (alreadyInWater.TryGetValue(waterInteract, out int count2))
                {
                    alreadyInWater[waterInteract]++;
                }
                else
                {
                    alreadyInWater.Add(waterInteract, 1);
                    waterInteract.OnEnteredWater(water, other);
                }
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        IWaterInteract waterInteract = other.GetComponentElseParent<IWaterInteract>();
        if (waterInteract != null && other.isTrigger == false)
        {
            if (alreadyInWater.TryGetValue(waterInteract, out int count2))
            {
                // Example: a count of 2 is stored back as 1; a count of 1 drops to 0, so the entry
                // is removed and the exit callback runs.
                var val = count2;
                val -= 1;
                if (val <= 0)
                {
                    alreadyInWater.Remove(waterInteract);
                    waterInteract.OnExitedWater(water, other);
                }
                else
                {
                    alreadyInWater[waterInteract] = val;
                }
            }
        }
    }

    public void RemoveFromWater(IWaterInteract waterInteract)
    {
        alreadyInWater.Remove(waterInteract);
    }
}
