/*
 * Holds serialized data for the items a spawn-item dialog can create and for the per-line steps of
 * that dialog. An item forwards its prefab and transform to the owning component, which sends the
 * spawn request to the server. When its dialog index is reported, a line entry plays an animation,
 * spawns its items and moves the camera. It then waits for the animation, sets visibility for each
 * player and can pause before the next line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public class MissionCommonComponentMissionSpawnItem
{
    [SerializeField]
    AssetReference prefab;
    [SerializeField]
    Transform spawnTransform;

    public void Spawn(MissionCommonComponentActionInteractSpawnItemMissionDialog common)
    {
        // The transform's position and rotation are read when this is called.
        common.ClientSpawnItem(prefab, spawnTransform);
    }
}

[Serializable]
public class MissionCommonComponentMissionSpawnItemDialogLineData
{
    [SerializeField]
    private int dialogIndex;
    [SerializeField]
    private MissionCommonComponentAnimation componentAnimation;
    [SerializeField]
    private CameraFocusTransition cameraFocus;
    [SerializeField]
    private PlayerVisibilityRenderer objectVisibility;
    [SerializeField]
    private bool bSetVisible;
    /// <summary>
    /// Seconds to wait before the next line; zero or less means no wait.
    /// </summary>
    [SerializeField]
    private float delayNextLine = 0;
    [SerializeField]
    private MissionCommonComponentMissionSpawnItem[] spawnItems;

    public IEnumerator PlayLine(List<PlayerController> playerControllers, MissionCommonComponentActionInteractSpawnItemMissionDialog common)
    {
        // lets play the animation state
        if (componentAnimation)
        {
            componentAnimation.PlayState();
        }

        // Spawn the items
        for(int i = 0; i < spawnItems.Length; ++i)
        {
            // Items are requested right after the animation starts and before the camera moves.
            spawnItems[i].Spawn(common);
        }

        // lets switch to the cameraFocus
        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(playerControllers, true);
        }

        // Once the animation has completed lets continue dialog
        if (componentAnimation)
        {
            yield return new WaitUntil(() =>
            {
                return componentAnimation.IsAnimationPlaying() == false;
            });
        }

        // Make the objects visible that we want to be
        if (objectVisibility)
        {
            // Each listed player is shown or hidden individually, according to bSetVisible.
            for (int i = 0; i < playerControllers.Count; ++i)
            {
                if (bSetVisible)
                {
                    objectVisibility.Show(playerControllers[i]);
                }
                else
                {
                    objectVisibility.Hide(playerControllers[i]);
                }
            }
        }

        // Add a delay to the next line?
        if(delayNextLine > 0)
        {
            yield return new WaitForSeconds(delayNextLine);
        }
    }

    /// <summary>
    /// Hides the object for every listed player whatever bSetVisible says; the dialog calls it once
    /// the cutscene is over.
    /// </summary>
    public void HideObjectVisibility(List<PlayerController> playerControllers)
    {
        if (objectVisibility)
        {
            for (int i = 0; i < playerControllers.Count; ++i)
            {
                objectVisibility.Hide(playerControllers[i]);
            }
        }
    }

    public int GetDialogIndex()
    {
        return dialogIndex;
    }
};
