/*
 * Adds one-shot particle effects to the per-player material renderer. After the base Show or Hide
 * has updated the flags and material slot, each configured entry spawns its prefab at its spawn
 * point and plays it once. The effect's child objects are then moved to the layer of that player's
 * gameplay camera object.
 */
using System;
using UnityEngine;

[Serializable]
public class PlayerVisibilityMaterialRendererMissionParticleData
{
    /// <summary>
    /// Both fields must be set; an entry with either one missing is skipped.
    /// </summary>
    public Transform spawnTransform = default;
    public BaseParticle prefab = default;
}

public class PlayerVisibilityMaterialRendererMissionParticle : PlayerVisibilityMaterialRenderer
{
    [SerializeField] private PlayerVisibilityMaterialRendererMissionParticleData[] playOnShow = default;
    [SerializeField] private PlayerVisibilityMaterialRendererMissionParticleData[] playOnHide = default;

    public override void Show(PlayerController playerController)
    {
        base.Show(playerController);

        //play something on show?
        if (playOnShow != null)
        {
            foreach (PlayerVisibilityMaterialRendererMissionParticleData data in playOnShow)
            {
                if (data.spawnTransform && data.prefab)
                {
                    // Parented to the spawn point while keeping its world pose, then snapped to
                    // the spawn point's exact position and rotation.
                    BaseParticle particle = Instantiate(data.prefab, data.spawnTransform, true);
                    if (particle)
                    {
                        particle.transform.SetPositionAndRotation(data.spawnTransform.position, data.spawnTransform.rotation);

                        GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
                        if (gameplayCamera)
                        {
                            // Enumerating a Transform visits only its direct children, so the root
                            // object and deeper descendants keep their layers.
                            foreach (Transform t in particle.transform)
                            {
                                t.gameObject.layer = gameplayCamera.gameObject.layer;
                            }
                        }
                        // No reference to the effect is kept, so nothing here stops or tracks it
                        // after it starts.
                        particle.PlayAndDestroy();
                    }
                }
            }
        }
    }

    public override void Hide(PlayerController playerController)
    {
        // Same as Show, but runs the playOnHide list after the base Hide.
        base.Hide(playerController);

        //play something on hide?
        if (playOnHide != null)
        {
            foreach (PlayerVisibilityMaterialRendererMissionParticleData data in playOnHide)
            {
                if (data.spawnTransform && data.prefab)
                {
                    BaseParticle particle = Instantiate(data.prefab, data.spawnTransform, true);
                    if (particle)
                    {
                        particle.transform.SetPositionAndRotation(data.spawnTransform.position, data.spawnTransform.rotation);

                        GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
                        if (gameplayCamera)
                        {
                            foreach (Transform t in particle.transform)
                            {
                                t.gameObject.layer = gameplayCamera.gameObject.layer;
                            }
                        }
                        particle.PlayAndDestroy();
                    }
                }
            }
        }
    }
}
