/*
 * Raises a character's jump strength for a limited time, with a particle on the hip and a burst at
 * the feet on each jump. Start applies the multiplier, hooks the sound event, attaches the
 * particle and schedules removal. Update ends the effect early when customs are not allowed, and
 * OnDestroy resets the multiplier to 1, unhooks the handler and returns the particle to the pool.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class WizardEffectCharacterJump : MonoBehaviour
{
    public float jumpScale;
    public float effectLastForSeconds = 10f;

    public BaseParticle fxPrefab;
    public BaseParticle jumpFXPrefab;

    private PlayerCharacterMovement movement;
    private CharacterCustomize characterCustomize;
    private BaseParticle fxInstance;
    private PlayerCharacterSound playerCharacterSound;

    private void Start()
    {
        movement = GetComponent<PlayerCharacterMovement>();
        if (movement)
        {
            movement.SetJumpMultiplier(jumpScale);
        }

        playerCharacterSound = GetComponent<PlayerCharacterSound>();
        if(playerCharacterSound)
        {
            // Jumps are detected through the sound events, and OnDestroy removes this handler
            // again.
            playerCharacterSound.onPlayOneShot += OnPlayOneShot;
        }

        characterCustomize = GetComponent<CharacterCustomize>();
        if (characterCustomize && fxPrefab)
        {
            Transform hipTransform = characterCustomize.GetBone("Hip");
            if (hipTransform)
            {
                fxInstance = ParticleManager.Instance.Pop(fxPrefab);
                fxInstance.transform.parent = hipTransform;
                fxInstance.transform.localPosition = Vector3.zero;
                fxInstance.transform.localRotation = Quaternion.identity;
                fxInstance.Play();
            }
        }

        Destroy(this, effectLastForSeconds);
    }

    private void OnPlayOneShot(PlayerCharacterSound.PlayerSoundEvent playerSoundEvent)
    {
        if ((playerSoundEvent == PlayerCharacterSound.PlayerSoundEvent.Jump) && jumpFXPrefab && movement)
        {
            // The burst is placed at the feet and turned to match the hip rigidbody.
            ParticleManager.Instance.PopPlayPush(jumpFXPrefab, movement.GetCenterFeetPosition(), movement.GetHipRigidbody().rotation);
        }
    }

    private void Update()
    {
        if (characterCustomize && !characterCustomize.IsAllowedCustoms())
        {
            Destroy(this);
        }
    }

    private void OnDestroy()
    {
        if (movement)
        {
            movement.SetJumpMultiplier(1f);
        }

        if(playerCharacterSound)
        {
            playerCharacterSound.onPlayOneShot -= OnPlayOneShot;
        }

        if (fxInstance)
        {
            fxInstance.Stop();
            // The particle is stopped even when the manager is gone, but is pushed back to the
            // pool only while the manager still exists.
            if (ParticleManager.InstanceExists)
            {
                ParticleManager.GetRawInstance().Push(fxPrefab, fxInstance);
            }
        }
    }
}
