/*
 * Holds a list of UICamera components that register and unregister themselves; duplicates are not
 * filtered, and each Unassign call removes one occurrence.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// UICameraManager groups all UICamera components, allowing iteration
/// </summary>
[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateOnNewGameObject, true, "", false, true)]
public class UICameraManager : UnitySingleton<UICameraManager>
{
    private List<UICamera> cameras = new List<UICamera>();

    public void Assign(UICamera uiCamera)
    {
        cameras.Add(uiCamera);
    }
    
    public void Unassign(UICamera uiCamera)
    { 
        cameras.Remove(uiCamera);
    }
}
