/*
 * Touch button whose pressed state is mirrored in a BundleButtonSystem found by GUID. NetworkStart
 * forces toggle mode and blocks pressing while off. On the server, NetworkPost links the bundle
 * system now if it is registered, and later through the manager's assigned callback. A linked
 * system that already records this button as pressed switches the button off. Presses that leave
 * the button off are reported to the bundle system under this object's own GUID.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class TouchButtonSetBundleSystem : TouchButtonSet
{
    [SerializeField]
    string bundleButtonSystemGUIDStr;
    /// <summary>
    /// Stays empty if the string does not parse. OnDestroy still uses it to unregister.
    /// </summary>
    System.Guid bundleButtonSystemGUID;

    BundleButtonSystem bundleButtonSystem;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        bToggleWhenPressed = true;
        bAllowPlayersToPressWhenOff = false;
    }
    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (networkObject.IsServer())
        {
            if (System.Guid.TryParse(bundleButtonSystemGUIDStr, out bundleButtonSystemGUID))
            {
                GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(bundleButtonSystemGUID);
                if (guidComponent)
                {
                    OnBundleSystemAssigned(guidComponent);
                }
                // Covers bundle systems registered after this point. The immediate lookup above
                // handles those that already exist.
                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(bundleButtonSystemGUID, OnBundleSystemAssigned);
            }
        }
    }
    void OnBundleSystemAssigned(GUIDComponent component)
    {
        bundleButtonSystem = component.GetComponent<BundleButtonSystem>();
        // Checks this because the callback can fire after this component has been destroyed.
        if (bundleButtonSystem && this)
        {
            GUIDComponent guidComponent = GetComponent<GUIDComponent>();
            if (guidComponent)
            {
                bool bPressed = bundleButtonSystem.IsButtonPressed(guidComponent.GetGUID());
                if (bPressed)
                {
                    SetOn(!bPressed, true, true);
                }
            }
        }
    }
    public override void ButtonPressed()
    {
        base.ButtonPressed();

        // Runs after the base handling, so IsOn reflects the state after the press. Only presses
        // that leave the button off are reported.
        if (!IsOn())
        {
            GUIDComponent guidComponent = GetComponent<GUIDComponent>();
            // bundleButtonSystem is only assigned through the server path, so reporting happens
            // only on the server.
            if (guidComponent && bundleButtonSystem)
            {
                bundleButtonSystem.ButtonPressed(guidComponent.GetGUID());
            }
        }
    }
    private void OnDestroy()
    {
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(bundleButtonSystemGUID, OnBundleSystemAssigned);
        }
    }
}
