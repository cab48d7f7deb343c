/*
 * Renders only the registered characters, under its own light. Start limits the culling mask to
 * the Visible layer and creates a disabled child directional light. Before each cull, registered
 * characters move onto Visible, the day-night lights are switched off and this light on. After
 * rendering, the characters are put on the Ragdoll layer, the day-night lights come back and this
 * light goes off, so other cameras never see the swap.
 */
using System.Collections.Generic;
using UnityEngine;

public class WobblyOnlyShowCharacterCamera : WobblyCamera
{
    int ragdollLayer;
    int visibleLayer;

    List<CharacterCustomize> characterCustomizes = new List<CharacterCustomize>();

    Light light;

    DayNightCycle dayNight;

    void Start()
    {
        ragdollLayer = LayerMask.NameToLayer("Ragdoll");
        visibleLayer = LayerMask.NameToLayer("Visible");

        Camera camera = GetCamera();
        if (camera)
        {
            // Only the Visible layer's bit is set, so anything not moved onto that layer is left
            // out of this camera's view.
            camera.cullingMask = 1 << visibleLayer;
            camera.useOcclusionCulling = false;
        }

        // The light is parented to the camera, pitched 8 degrees about x relative to it, and stays
        // disabled except between pre-cull and post-render.
        var lightObject = new GameObject("Directional Light");
        lightObject.transform.parent = transform;
        light = lightObject.gameObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.transform.localRotation = Quaternion.Euler(8f, 0, 0);
        light.enabled = false;

        dayNight = DayNightCycle.Instance;
    }

    public void Assign(CharacterCustomize characterCustomize)
    {
        // Duplicates are allowed; Unassign removes one occurrence per call.
        characterCustomizes.Add(characterCustomize);
    }

    public void Unassign(CharacterCustomize characterCustomize)
    {
        characterCustomizes.Remove(characterCustomize);
    }

    protected override void OnPreCull()
    {
        base.OnPreCull();
        for(int i = 0; i < characterCustomizes.Count; ++i)
        {
            // Destroyed characters left in the list fail Unity's null check and are skipped.
            if(characterCustomizes[i])
            {
                characterCustomizes[i].SetLayer(visibleLayer);
            }
        }

        if (dayNight)
        {
            dayNight.SetLightsEnabled(false);
        }
        light.enabled = true;
    }

    protected override void OnPostRender()
    {
        base.OnPostRender();
        for (int i = 0; i < characterCustomizes.Count; ++i)
        {
            if (characterCustomizes[i])
            {
                // Characters are always returned to Ragdoll, not to whatever layer they had before
                // pre-cull.
                characterCustomizes[i].SetLayer(ragdollLayer);
            }
        }

        if (dayNight)
        {
            dayNight.SetLightsEnabled(true);
        }
        light.enabled = false;
    }
}
