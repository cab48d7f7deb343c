/*
 * Tracks each registered Water together with the trigger colliders found under it, and tells
 * listeners when a water's triggers are added or removed. Other code can walk every trigger, or
 * every water with its triggers, through callbacks.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manages all water in the world.
/// </summary>
[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateOnNewGameObject, true, "", false, true)]
public class WaterManager : UnitySingleton<WaterManager>
{
    public System.Action<Water, List<Collider>> onWaterTriggersAssigned;
    public System.Action<Water, List<Collider>> onWaterTriggersUnassigned;

    private Dictionary<Water, List<Collider>> waterTriggers = new Dictionary<Water, List<Collider>>();
    private List<Collider> triggerCache = new List<Collider>();

    public void Assign(Water water)
    {
        // triggerCache is shared scratch space; each water still gets its own new list, because
        // that list is stored and passed to listeners.
        triggerCache.Clear();
        water.GetComponentsInChildren(triggerCache);

        List<Collider> triggers = new List<Collider>();
        for (int index = 0; index < triggerCache.Count; ++index)
        {
            var collider = triggerCache[index];
            if (!collider.isTrigger)
                continue;

            triggers.Add(collider);
        }
        // Dictionary.Add throws if the same Water is assigned twice without an Unassign in
        // between.
        waterTriggers.Add(water, triggers);

        onWaterTriggersAssigned?.Invoke(water, triggers);
    }

    public void Unassign(Water water)
    {
        if (waterTriggers.TryGetValue(water, out List<Collider> triggers))
        {
            // Listeners still receive the removed list after it has left the dictionary.
            waterTriggers.Remove(water);

            onWaterTriggersUnassigned?.Invoke(water, triggers);
        }
    }

    public void IterateAllTriggers(System.Action<Collider> callback)
    {
        foreach (var trigger in waterTriggers)
        {
            for (int index = 0; index < trigger.Value.Count; ++index)
            {
                callback?.Invoke(trigger.Value[index]);
            }
        }
    }

    public void IterateAllWaterTriggers(System.Action<Water, List<Collider>> callback)
    {
        foreach (var trigger in waterTriggers)
        {
            callback?.Invoke(trigger.Key, trigger.Value);
        }
    }
}
