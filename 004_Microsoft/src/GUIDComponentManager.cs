/*
 * Indexes GUIDComponents by Guid so callers can find every object carrying an id, and lets callers
 * subscribe to a Guid to hear of assignments and unassignments. Assign and Unassign keep the index
 * up to date and fire those callbacks. Subscribers are not told about components assigned before
 * they subscribed. Each ModGUIDComponent set up by the mod manager also gets a GUIDComponent with
 * the same Guid, updated whenever the mod Guid changes.
 */
using System;
using System.Collections.Generic;
using ModWobblyLife;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.Global, true)]
public class GUIDComponentManager : UnitySingleton<GUIDComponentManager>
{
    /// <summary>
    /// Several components may share a Guid; a key exists only while its list is non-empty.
    /// </summary>
    Dictionary<Guid, List<GUIDComponent>> guidComponents = new Dictionary<Guid, List<GUIDComponent>>();

    /// <summary>
    /// Handlers are stored as one multicast delegate per Guid; the key is removed when its last
    /// handler goes.
    /// </summary>
    Dictionary<Guid, System.Action<GUIDComponent>> onAssignedCallbackDic = new Dictionary<Guid, Action<GUIDComponent>>();
    Dictionary<Guid, System.Action<GUIDComponent>> onUnassignedCallbackDic = new Dictionary<Guid, Action<GUIDComponent>>();

    private ModGUIDComponentManager modComponentManager;


    protected override void Awake()
    {
        base.Awake();

        // Looked up once here; without a mod manager, mod components are not mirrored.
        if (!modComponentManager)
            modComponentManager = ModGUIDComponentManager.Instance;

        if (modComponentManager)
            modComponentManager.AddSetupCallback(OnModGUIDComponentSetup);
    }

    void OnDestroy()
    {
        if (modComponentManager)
            modComponentManager.RemoveSetupCallback(OnModGUIDComponentSetup);
    }

    private void OnModGUIDComponentSetup(ModGUIDComponent component)
    {
        // The new GUIDComponent starts with the mod Guid; the callback below keeps it matching
        // while it exists.
        var new_component = component.gameObject.AddComponent<GUIDComponent>();

        new_component.SetGUID(component.GetGUID());

        component.AddGuidChangedCallback((mod, guid) =>
        {
            if (new_component)
                new_component.SetGUID(guid);
        });
    }

    public void AddAssignedCallback(Guid guid, Action<GUIDComponent> onAssigned)
    {
        System.Action<GUIDComponent> callbacks;
        if (onAssignedCallbackDic.TryGetValue(guid, out callbacks))
        {
            onAssignedCallbackDic[guid] += onAssigned;
        }
        else
        {
            System.Action<GUIDComponent> dic = null;
            dic += onAssigned;
            onAssignedCallbackDic.Add(guid, dic);
        }
    }

    public void RemoveAssignedCallback(Guid guid, Action<GUIDComponent> onAssigned)
    {
        System.Action<GUIDComponent> callbacks;
        if (onAssignedCallbackDic.TryGetValue(guid, out callbacks))
        {
            // Removing a handler yields a new delegate, so the result is written back, or the key
            // is dropped when nothing is left.
            callbacks -= onAssigned;
            if (callbacks == null)
            {
                onAssignedCallbackDic.Remove(guid);
            }
            else
            {
                onAssignedCallbackDic[guid] = callbacks;
            }
        }
    }

    public void AddUnassignedCallback(Guid guid, Action<GUIDComponent> onUnassigned)
    {
        System.Action<GUIDComponent> callbacks;
        if (onUnassignedCallbackDic.TryGetValue(guid, out callbacks))
        {
            onUnassignedCallbackDic[guid] += onUnassigned;
        }
        else
        {
            System.Action<GUIDComponent> dic = null;
            dic += onUnassigned;
            onUnassignedCallbackDic.Add(guid, dic);
        }
    }

    public void RemoveUnassignedCallback(Guid guid, Action<GUIDComponent> onUnassigned)
    {
        System.Action<GUIDComponent> callbacks;
        if (onUnassignedCallbackDic.TryGetValue(guid, out callbacks))
        {
            callbacks -= onUnassigned;
            if (callbacks == null)
            {
                onUnassignedCallbackDic.Remove(guid);
            }
            else
            {
                onUnassignedCallbackDic[guid] = callbacks;
            }
        }
    }

    public void Assign(GUIDComponent guidComponent)
    {
        if (!guidComponent)
            return;

        // Unassign also uses the Guid current at its call, so both calls find the same list only
        // if the Guid is unchanged between them.
        var guid = guidComponent.GetGUID();

        List<GUIDComponent> guidComponentList;
        if (guidComponents.TryGetValue(guid, out guidComponentList))
        {
            // Assigning one component twice lists it twice; each Unassign removes one entry.
            guidComponentList.Add(guidComponent);
        }
        else
        {
            guidComponents.Add(guid, new List<GUIDComponent>() { guidComponent });
        }

        System.Action<GUIDComponent> callbacks;
        // Handlers run after the index is updated, so GetGUIDComponents already lists the
        // component.
        if (onAssignedCallbackDic.TryGetValue(guid, out callbacks) && callbacks != null)
        {
            callbacks(guidComponent);
        }
    }

    public void Unassign(GUIDComponent guidComponent)
    {
        if (!guidComponent)
            return;

        var guid = guidComponent.GetGUID();

        List<GUIDComponent> guidComponentList;
        if (guidComponents.TryGetValue(guid, out guidComponentList))
        {
            guidComponentList.Remove(guidComponent);

            if (guidComponentList.Count == 0)
            {
                guidComponents.Remove(guid);
            }
        }

        System.Action<GUIDComponent> callbacks;
        if (onUnassignedCallbackDic.TryGetValue(guid, out callbacks) && callbacks != null)
        {
            callbacks(guidComponent);
        }
    }

    public List<GUIDComponent> GetGUIDComponents(string guid)
    {
        // Guid.Parse throws a FormatException on text that is not a Guid.
        return GetGUIDComponents(Guid.Parse(guid));
    }


    public List<GUIDComponent> GetGUIDComponents(Guid guid)
    {
        // Returns the stored list itself, or null when no component has this Guid; changing the
        // returned list changes the index.
        List<GUIDComponent> values = null;

        guidComponents.TryGetValue(guid, out values);

        return values;
    }

    public bool Contains(Guid guid)
    {
        return guidComponents.ContainsKey(guid);
    }

    public void TryGetGUIDComponents(Guid guid, out List<GUIDComponent> values)
    {
        guidComponents.TryGetValue(guid, out values);
    }

    public GUIDComponent GetFirstGUIDComponent(Guid guid)
    {
        List<GUIDComponent> guidComponentList = null;
        TryGetGUIDComponents(guid, out guidComponentList);

        if (guidComponentList != null && guidComponentList.Count > 0)
        {
            // This is the earliest assigned entry still listed, since List.Remove keeps the order
            // of the rest.
            return guidComponentList[0];
        }

        return null;
    }
}
