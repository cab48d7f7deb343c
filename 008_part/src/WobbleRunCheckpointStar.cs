/*
 * A checkpoint that also gives each local player visual feedback the first time they enter it.
 * Per-player renderers swap from the unreached look to the reached one, and a pooled particle
 * effect plays on the layer of that player's gameplay camera. The server-side reporting comes from
 * the base checkpoint through base.OnPlayerEnter.
 */
using System.Collections.Generic;
using UnityEngine;

public class WobbleRunCheckpointStar : WobbleRunCheckpoint
{
    [SerializeField] private BaseParticle reachedParticlePrefab;
    [SerializeField] private Transform reachedParticleSpawn;

    [SerializeField] private PlayerVisibilityRenderer reachedRenderer;
    [SerializeField] private PlayerVisibilityRenderer unreachedRenderer;

    /// <summary>
    /// Players who have already had the feedback; HashSet.Add returns false on re-entry, so nothing
    /// repeats.
    /// </summary>
    private HashSet<PlayerController> playersReached = new HashSet<PlayerController>();

    protected override void Awake()
    {
        base.Awake();
        // Every player starts on the unreached look.
        reachedRenderer.HideAll();
        unreachedRenderer.ShowAll();
    }

    protected override void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerEnter(playerCharacter);
        PlayerController playerController = playerCharacter.GetPlayerController();
        if(playerController)
        {
            if(playersReached.Add(playerController))
            {
                unreachedRenderer.Hide(playerController);
                reachedRenderer.Show(playerController);
                if(!reachedParticleSpawn)
                {
                    // Without an assigned spawn transform the checkpoint's own transform is used,
                    // and it is stored in the field for later entries.
                    reachedParticleSpawn = transform;
                }
                GameplayCamera gameplayCamera = playerCharacter.GetGameplayCamera();
                if (gameplayCamera && reachedParticlePrefab)
                {
                    BaseParticle spawnedParticle = UnitySingleton<ParticleManager>.Instance.Pop(reachedParticlePrefab);
                    spawnedParticle.transform.SetPositionAndRotation(reachedParticleSpawn.position, reachedParticleSpawn.rotation);
                    // The particle and its direct children take the camera's layer; foreach over a
                    // Transform visits direct children only, not deeper descendants.
                    spawnedParticle.gameObject.layer = gameplayCamera.gameObject.layer;
                    foreach(Transform t in spawnedParticle.transform)
                    {
                        t.gameObject.layer = gameplayCamera.gameObject.layer;
                    }
                    spawnedParticle.PlayAndDestroy();
                }
            }
        }
    }
}
