/*
 * Describes one breakable piece of the block: its intact and damaged visuals, the collider object
 * that reports hits, and its current mode. ArtStudioModelBlock calls Awake to listen on the
 * CollisionEvent and receives hits through onCollisionEnter. SetBlockMode swaps which objects are
 * active and plays the break sound when the piece reaches Destroyed.
 */
using System;
using FMODUnity;
using UnityEngine;

[Serializable]
class ArtStudioModelBlockData
{
    /// <summary>
    /// The numeric order matters: the owner steps a block by adding 1 and sends the value as a
    /// byte, so reordering the members changes both.
    /// </summary>
    internal enum ArtStudioModelBlockDataMode : byte
    {
        Normal,
        Damaged,
        Destroyed
    }

    /// <summary>
    /// Raised with this block and the collision whenever the CollisionEvent reports an enter.
    /// </summary>
    public Action<ArtStudioModelBlockData, Collision> onCollisionEnter;
    
    [SerializeField] GameObject nonDamagedGameObject;
    [SerializeField] GameObject damagedGameObject;
    [SerializeField] CollisionEvent collisionEvent;
    
    [SerializeField, EventRef] private string destroyedSound = "event:/Objects/ArtJob/Objects_ArtJob_Sculpture_PartBreak";
    
    [SerializeField] BaseParticle hitParticlePrefab;
    
    private ArtStudioModelBlockDataMode currentMode = ArtStudioModelBlockDataMode.Normal;

    public void Awake()
    {
        collisionEvent.onCollisionEnter.AddListener(OnCollisionEnter);
    }

    private void OnCollisionEnter(CollisionEvent collisionEvent, Collision collision)
    {
        onCollisionEnter?.Invoke(this, collision);
    }

    public void SetBlockMode(ArtStudioModelBlockDataMode mode)
    {
        // Returning on an unchanged mode lets the owner reapply every mode without replaying the
        // break sound.
        if (mode == currentMode)
        {
            return;
        }
        switch (mode)
        {
            case ArtStudioModelBlockDataMode.Normal:
                nonDamagedGameObject.SetActive(true);
                damagedGameObject.SetActive(false);
                collisionEvent.gameObject.SetActive(true);
                break;
            case ArtStudioModelBlockDataMode.Damaged:
                nonDamagedGameObject.SetActive(false);
                damagedGameObject.SetActive(true);
                collisionEvent.gameObject.SetActive(true);
                break;
            case ArtStudioModelBlockDataMode.Destroyed:
                nonDamagedGameObject.SetActive(false);
                damagedGameObject.SetActive(false);
                // Deactivating the collision object stops this block from reporting further hits.
                collisionEvent.gameObject.SetActive(false);
                if (!string.IsNullOrEmpty(destroyedSound))
                {
                    RuntimeManager.PlayOneShot(destroyedSound, nonDamagedGameObject.transform.position);
                }
                break;
        }

        currentMode = mode;
    }

    public void PlayHitParticle(Vector3 position)
    {
        if (hitParticlePrefab)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(hitParticlePrefab, position, Quaternion.identity, 1f, SoundRoom.None);
        }
    }

    public ArtStudioModelBlockDataMode GetCurrentMode()
    {
        return currentMode;
    }
}
