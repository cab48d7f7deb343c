/*
 * Spreads ManagerUpdate calls over frames. Each LateUpdate walks the registered list backwards
 * from where the previous frame stopped, wrapping at the start. It updates up to 15 live objects
 * and removes destroyed ones as it reaches them.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// WorldDynamicObjects register themselves here to be updated in a fixed order, a limited number per frame.
/// Destroyed objects are removed from the list as they are reached.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, true, "", false, true)]
public class WorldDynamicObjectManager : UnitySingleton<WorldDynamicObjectManager>
{
    private int lastIndex;
    private const int UpdatePerFrame = 15;

    List<WorldDynamicObject> worldDynamicObjects = new List<WorldDynamicObject>();

    protected override void Awake()
    {
        base.Awake();
        WorldManager.TouchInstance();
    }

    public void Assign(WorldDynamicObject worldDynamicObject)
    {
        worldDynamicObjects.Add(worldDynamicObject);
    }

    private void LateUpdate()
    {
        int numUpdated = 0;
        int steps = 0;
        int index = lastIndex;
        int count = worldDynamicObjects.Count;

        if (count <= 0)
            return;

        if (index >= count)
        {
            index = 0;
        }

        while (numUpdated < UpdatePerFrame)
        {
            // Visits at most as many slots as the list held at the start of the frame, so a list
            // with fewer than 15 live objects is not looped over twice.
            if (steps++ >= count)
                break;

            if (worldDynamicObjects.Count == 0)
                break;

            if (index >= count || index < 0)
            {
                index = 0;
            }
            var worldDynamicObj = worldDynamicObjects[index];
            if (worldDynamicObj)
            {
                worldDynamicObj.ManagerUpdate();
                ++numUpdated;
            }
            else
            {
                worldDynamicObjects.RemoveAt(index);
            }

            // Walking backwards means a removal never shifts the next entry to visit. Example:
            // with 40 objects and a start at index 0, the frame updates 0 and then 39 down to 26,
            // and the next frame resumes at 25.
            --index;
            if (index < 0)
            {
                index = worldDynamicObjects.Count - 1;
            }
        }

        lastIndex = index;
    }
}
