/*
 * Flips every IWobblySetBool found on or under each object registered with the configured GUID,
 * once per press of the sibling TouchInteractButton.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

[DisallowMultipleComponent]
[RequireComponent(typeof(TouchInteractButton))]
public class TouchButtonToggle : MonoBehaviour
{
    [SerializeField]
    string wobblySetBoolGUID;

    void Start()
    {
        TouchInteractButton interactButton = GetComponent<TouchInteractButton>();
        if (interactButton)
        {
            interactButton.onButtonPressed.AddListener(OnButtonPressed);
        }
    }
    void OnButtonPressed()
    {
        if (!UnitySingleton<GUIDComponentManager>.Instance) { return; }

        Guid guid;
        // TryParse means a malformed GUID makes presses do nothing instead of throwing.
        if (Guid.TryParse(wobblySetBoolGUID, out guid))
        {
            List<GUIDComponent> components = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guid);
            foreach (GUIDComponent component in components)
            {
                // Includes the component's own GameObject as well as its children.
                IWobblySetBool[] setBools = component.GetComponentsInChildren<IWobblySetBool>();
                foreach (IWobblySetBool wobblySetBool in setBools)
                {
                    wobblySetBool.Toggle();
                }
            }
        }
    }
}
