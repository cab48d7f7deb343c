/*
 * Connects a TouchInteractButton press to a GreenScreen found by GUID and asks it to switch to
 * this button's material index. GreenScreen.SetMaterialIndex does nothing unless it runs on the
 * server.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(TouchInteractButton))]
public class GreenScreenButton : MonoBehaviour
{
    [SerializeField]
    private string greenScreenGuid;
    [SerializeField]
    private byte materialIndex;



    private void Start()
    {
        TouchInteractButton touchInteractButton = GetComponent<TouchInteractButton>();
        if(touchInteractButton)
        {
            touchInteractButton.onButtonPressed.AddListener(OnButtonPressed);
        }
    }

    private void OnButtonPressed()
    {
        // A GUID string that does not parse makes the press do nothing.
        if(Guid.TryParse(greenScreenGuid, out Guid guid))
        {
            GUIDComponent component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if(component)
            {
                GreenScreen greenScreen = component.GetComponent<GreenScreen>();
                if(greenScreen)
                {
                    greenScreen.SetMaterialIndex(materialIndex);
                }
            }
        }
    }
}
