/*
 * Sets, clears or flips a predicate on every object registered under one configured GUID whenever
 * the sibling TouchInteractButton fires its press event. Start subscribes to the press event once.
 * Each press looks the targets up again, so objects registered after Start are still reached.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

[RequireComponent(typeof(HawkNetworking.HawkNetworkBehaviour))]
[RequireComponent(typeof(TouchInteractButton))]
public class ButtonSetPredicateWhenPressed : MonoBehaviour
{
    [SerializeField]
    string setPredicateGUIDStr;
    [SerializeField]
    ButtonSetPredicateMode mode;

    // Start is called before the first frame update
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
        // setPredicateGUIDStr must be a well-formed GUID string, because Guid.Parse throws on
        // anything else and the press would then affect nothing.
        List<GUIDComponent> components = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(Guid.Parse(setPredicateGUIDStr));
        foreach (GUIDComponent component in components)
        {
            SetPredicateComponent setPredicate = component.GetComponent<SetPredicateComponent>();
            // Objects that share the GUID but have no SetPredicateComponent are skipped.
            if (setPredicate)
            {
                switch (mode)
                {
                    case ButtonSetPredicateMode.On:
                        setPredicate.SetTrue(true, true);
                        break;
                    case ButtonSetPredicateMode.Off:
                        setPredicate.SetTrue(false, true);
                        break;
                    case ButtonSetPredicateMode.Toggle:
                        // Toggle reads each target's own state, so targets that start out of sync
                        // stay out of sync. For example, one true and one false become false and
                        // true.
                        setPredicate.SetTrue(!setPredicate.IsTrue(), true);
                        break;
                }
            }
        }
    }
}
