/*
 * Multiplies a character's movement speed for a limited time, with a hip particle and a looping
 * movement sound. Start applies the multiplier and attaches the particle and sound to the hip
 * bone. Update ends the effect early when customs are not allowed and feeds the current speed to
 * the sound. OnDestroy resets the multiplier to 1 and releases the sound and particle.
 */
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class WizardEffectCharacterSpeed : MonoBehaviour
{
    public float effectLastForSeconds;
    public float speedScale;
    public string speedMovementSound = "event:/Objects/Wizard/Objects_Wizard_Potion_Speed_Movement";
    public BaseParticle fxPrefab;

    private PlayerCharacterMovement movement;
    private CharacterCustomize characterCustomize;
    private BaseParticle fxInstance;
    private FMOD.Studio.EventInstance speedMovementSoundInstance;

    private void Start()
    {
        movement = GetComponent<PlayerCharacterMovement>();
        if (movement)
        {
            movement.SetSpeedMultiplier(speedScale);
        }

        characterCustomize = GetComponent<CharacterCustomize>();
        if (characterCustomize)
        {
            Transform hipTransform = characterCustomize.GetBone("Hip");
            if (hipTransform)
            {
                if (fxPrefab)
                {
                    fxInstance = ParticleManager.Instance.Pop(fxPrefab);
                    fxInstance.transform.parent = hipTransform;
                    fxInstance.transform.localPosition = Vector3.zero;
                    fxInstance.transform.localRotation = Quaternion.identity;
                    fxInstance.Play();
                }

                // The sound is created only when a hip bone exists, so the isValid checks below
                // cover a character without one.
                speedMovementSoundInstance = RuntimeManager.CreateInstance(speedMovementSound);
                RuntimeManager.AttachInstanceToGameObject(speedMovementSoundInstance, hipTransform);
                speedMovementSoundInstance.start();
            }
        }

        Destroy(this, effectLastForSeconds);
    }

    private void Update()
    {
        if (characterCustomize && !characterCustomize.IsAllowedCustoms())
        {
            Destroy(this);
        }

        if (speedMovementSoundInstance.isValid() && movement)
        {
            // Updated every frame from the velocity magnitude, so the parameter follows speed but
            // not direction.
            speedMovementSoundInstance.setParameterByName("Speed", movement.GetVelocity().magnitude);
        }
    }

    private void OnDestroy()
    {
        if (movement)
        {
            movement.SetSpeedMultiplier(1f);
        }

        if (speedMovementSoundInstance.isValid())
        {
            // ALLOWFADEOUT lets the loop fade out before release frees the instance.
            speedMovementSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            speedMovementSoundInstance.release();
        }

        if (fxInstance)
        {
            fxInstance.Stop();
            if(ParticleManager.InstanceExists)
            {
                ParticleManager.GetRawInstance().Push(fxPrefab, fxInstance);
            }
        }
    }
}
