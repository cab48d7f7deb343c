/*
 * Runs a fuel-limited jetpack on the Jump action. The owner sets custom bit 0 while Jump is held
 * and fuel allows it; every copy then drains fuel while the bit is set, refills it otherwise, and
 * shows the level on the indicator material. The bit also lifts the ragdoll after each movement
 * step, and mask changes turn the flame particle and loop sound on or off. If customs are not
 * allowed, a set bit plays a failure effect instead.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

public class ClothingJetpack : ClothingCustom
{
    // Configurables
    private const float JET_PACK_SPEED = 6.0f;
    /// <summary>
    /// Full tank, in seconds of burn; at a regen rate of 1 an empty tank refills in 3.5 s.
    /// </summary>
    private const float JET_PACK_TIME = 3.5f;
    private const float JET_PACK_REGEN_SPEED = 1.0f;
    private const float JET_PACK_MIN = 1.0f;
    private int Rewired_JetPackID = 0;

    [SerializeField]
    private ParticleSystem jetPackParticle;
    [SerializeField]
    private Transform[] fuelIndicators;
    [SerializeField]
    [FMODUnity.EventRef]
    private string jetPackSound = "event:/Objects/Objects_UFOJetpack";
    [SerializeField]
    [FMODUnity.EventRef]
    private string jetPackFailSound = "event:/Objects/Objects_JetpackFail";
    [SerializeField]
    private ParticleSystem failParticleSystem;

    private EventInstance jetPackEvent;
    private float fuelTime;
    private static int Shader_Progress_ID = Shader.PropertyToID("_Progress");
    Material fuelIndicatorMaterial;
    bool bRefueling = false;

    protected override void Awake()
    {
        base.Awake();

        if (fuelIndicators.Length > 0 && fuelIndicators[0] != null)
        {
            MeshRenderer meshRenderer = fuelIndicators[0].GetComponent<MeshRenderer>();
            if (meshRenderer)
            {
                // Reading .material gives this renderer its own material instance; sharing it
                // across all indicators lets one SetFloat update them all without touching other
                // jetpacks.
                fuelIndicatorMaterial = meshRenderer.material;
            }
        }

        if (fuelIndicatorMaterial)
        {
            foreach (Transform fuelIndicator in fuelIndicators)
            {
                MeshRenderer meshRenderer = fuelIndicator.GetComponent<MeshRenderer>();
                if (meshRenderer)
                {
                    meshRenderer.sharedMaterial = fuelIndicatorMaterial;
                }
            }
        }

        Rewired_JetPackID = Rewired.ReInput.mapping.GetActionId("Jump");
        fuelTime = JET_PACK_TIME;
    }

    protected override void Update()
    {
        base.Update();

        // Shows an empty gauge and freezes fuel while customs are not allowed.
        float progress = 0.0f;
        if (IsAllowedCustom())
        {
            if (GetCustomBit(0))
            {
                fuelTime -= Time.deltaTime;
                bRefueling = false;
            }
            else
            {
                fuelTime += Time.deltaTime * JET_PACK_REGEN_SPEED;
                bRefueling = true;
            }

            // Clamped to 0..3.5; 1.75 s left gives a progress of 0.5.
            fuelTime = Mathf.Clamp(fuelTime, 0.0f, JET_PACK_TIME);
            progress = (fuelTime / JET_PACK_TIME);
        }

        if (fuelIndicatorMaterial)
        {
            fuelIndicatorMaterial.SetFloat(Shader_Progress_ID, progress);
        }
    }

    /// <summary>
    /// Owner-only; decides whether bit 0 should be set this frame.
    /// </summary>
    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        bool bJetPackOn = player.GetButton(Rewired_JetPackID) && bInputEnabled;
        bool bCurrentlyOn = GetCustomBit(0);

        if (bJetPackOn && fuelTime <= 0.0f)
        {
            bJetPackOn = false;
        }

        // While refilling, a restart needs at least 1 s of fuel: after running dry, 0.6 s is
        // refused and 1.0 s is allowed. Letting go of Jump with 0.5 s left also counts as
        // refilling.
        if (bRefueling && fuelTime < 1.0f)
        {
            bJetPackOn = false;
        }

        // Writes only on a change so the mask is not resent every frame.
        if (bCurrentlyOn != bJetPackOn)
        {
            SetCustomBit(0, bJetPackOn);
        }
    }

    /// <summary>
    /// Movement callback, hence fixedDeltaTime; with a 0.02 step the ragdoll's vertical velocity
    /// moves a tenth of the way toward 6 each step.
    /// </summary>
    private void OnPostMovement(PlayerCharacterMovement movement, Rigidbody rigidbody)
    {
        if (IsAllowedCustom() == false)
            return;

        if (GetCustomBit(0))
        {
            // Update ragdoll vertical lerp based off the set speed
            PlayerBody playerBody = movement.GetPlayerBody();
            if (playerBody)
            {
                playerBody.SetRagdollVelocityLerpY(JET_PACK_SPEED, Time.fixedDeltaTime * 5.0f);
            }
        }
    }

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);

        PlayerCharacterMovement movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
        if (movement)
        {
            movement.onPostMovement += OnPostMovement;
        }

        // Resets the bit and effects so a new wearer starts with the jetpack off.
        SetCustomBit(0, false);
        SetJetPackOn(false);
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        PlayerCharacterMovement movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
        if (movement)
        {
            movement.onPostMovement -= OnPostMovement;
        }

        SetCustomBit(0, false);
        SetJetPackOn(false);
    }

    /// <summary>
    /// Runs on every copy when the mask changes, so effects follow the owner's bit.
    /// </summary>
    protected override void OnCustomMaskUpdated(byte customMask)
    {
        bool bCustomBit1 = GetCustomBit(0);
        
        if (IsAllowedCustom())
        {
            SetJetPackOn(bCustomBit1);
        }
        else
        {
            SetJetPackOn(false);

            if (bCustomBit1)
            {
                PlayJetPackFailed();
            }
        }
    }

    private void PlayJetPackFailed()
    {
        // The isPlaying check keeps repeated mask updates from restarting the failure effect.
        if (failParticleSystem && !failParticleSystem.isPlaying)
        {
            failParticleSystem.Play();

            RuntimeManager.PlayOneShotAttached(jetPackFailSound, failParticleSystem.gameObject);
        }
    }

    private void SetJetPackOn(bool bJetPackOn)
    {
        // Both the flame and its sound depend on jetPackParticle; without it nothing is shown or
        // played.
        if (jetPackParticle)
        {
            if (bJetPackOn)
            {
                jetPackParticle.Play();

                // Creates the loop only once, so repeated "on" updates do not stack sounds.
                if (jetPackEvent.isValid() == false)
                {
                    jetPackEvent = FMODUnity.RuntimeManager.CreateInstance(jetPackSound);
                    FMODUnity.RuntimeManager.AttachInstanceToGameObject(jetPackEvent, jetPackParticle.transform, null);
                    jetPackEvent.start();
                }
            }
            else
            {
                jetPackParticle.Stop();

                if (jetPackEvent.isValid())
                {
                    jetPackEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    jetPackEvent.release();
                    // Clearing the handle lets the next "on" create a new instance.
                    jetPackEvent.clearHandle();
                }
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (jetPackEvent.isValid())
        {
            jetPackEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            jetPackEvent.release();
        }
    }


}
