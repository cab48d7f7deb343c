/*
 * Stands in for a minimap icon by linking to a separate baked MinimapIcon, found through the GUID
 * string stored on this component, and passing its visibility on to that icon. CreateBakedIcon
 * builds the baked icon, copies this icon's settings onto it and writes the new GUID into
 * minimapIconGUIDStr. Start parses that string and links to any GUIDComponent already registered
 * under it. It also subscribes for later assignments, so the link forms whichever side appears
 * first. OnDestroy removes the subscription.
 */
using System;
using UnityEngine;
using HawkNetworking;

/// <summary>
/// Links this icon to a baked minimap icon found by its GUID and passes its visibility on to it.
/// </summary>
public class BakeMinimapIcon : MinimapIcon
{
    [SerializeField][HawkReadOnly] private string minimapIconGUIDStr;

    Guid minimapIconGUID;
    MinimapIcon minimapIcon;

    /// <summary>
    /// Left empty and without a base call, so the base MinimapIcon setup does not run for this
    /// component; OnEnable and OnDisable are overridden the same way.
    /// </summary>
    protected override void Awake()
    {
    }

    protected override void Start()
    {
        // If the string does not parse, minimapIconGUID keeps its default value and both lookups
        // below use that value.
        Guid.TryParse(minimapIconGUIDStr, out minimapIconGUID);
        if (GUIDComponentManager.Instance)
        {
            var guidComponent = GUIDComponentManager.Instance.GetFirstGUIDComponent(minimapIconGUID);
            if (guidComponent)
            {
                OnMinimapIconAssigned(guidComponent);
            }
            GUIDComponentManager.Instance.AddAssignedCallback(minimapIconGUID, OnMinimapIconAssigned);
        }
    }

    protected override void OnEnable()
    {
    }

    protected override void OnDisable()
    {
    }

    public override void SetVisibility(PlayerVisibility visibility)
    {
        // The value is kept on this component too, so OnMinimapIconAssigned can hand the current
        // visibility to an icon that links later.
        base.SetVisibility(visibility);

        if (minimapIcon)
        {
            minimapIcon.SetVisibility(visibility);
        }
    }

    private void OnDestroy()
    {
        if (GUIDComponentManager.InstanceExists)
        {
            GUIDComponentManager.Instance.RemoveAssignedCallback(minimapIconGUID, OnMinimapIconAssigned);
        }
    }

    private void OnMinimapIconAssigned(GUIDComponent guidComponent)
    {
        // Replaces any earlier link; if the assigned object has no MinimapIcon, the field becomes
        // null and forwarding stops.
        minimapIcon = guidComponent.GetComponent<MinimapIcon>();
        if (minimapIcon)
        {
            minimapIcon.SetVisibility(GetPlayerVisibility());
        }
    }

    /// <summary>
    /// Clone this data onto a new baked icon under the given parent.
    /// </summary>
    public MinimapIcon CreateBakedIcon(Transform parent)
    {
        var newObj = new GameObject("BakedIcon");
        if (newObj)
        {
            newObj.transform.parent = parent;

            var guidComponent = newObj.AddComponent<GUIDComponent>();
            if (guidComponent)
            {
                guidComponent.GenerateNewGUID();
                // Storing the generated GUID here is what lets Start on this component find the
                // baked icon again.
                minimapIconGUIDStr = guidComponent.GetGUIDString();    
            }

            // This local shadows the minimapIcon field, so the field is only set later through the
            // GUID callback.
            var minimapIcon = newObj.AddComponent<MinimapIcon>();
            if (minimapIcon)
            {
                minimapIcon.SetClampToMinimap(bClampToMinimap);
                minimapIcon.SetUseCameraRotation(bUseCameraRotation);
                minimapIcon.SetIcon(iconSprite, minimapCategory);
                minimapIcon.SetInfoData(infoData);

                minimapIcon.SetBaked(true);

                Transform iconTransform = GetIconTransform();
                if (!iconTransform)
                {
                    // Falls back to this component's own transform when no icon transform is set.
                    iconTransform = transform;
                }

                // Set the icon transform when creating it here
                if (iconTransform)
                {
                    minimapIcon.transform.position = iconTransform.position;
                    minimapIcon.transform.rotation = iconTransform.rotation;                    
                }
                return minimapIcon;
            }
        }
        return null;
    }
}
