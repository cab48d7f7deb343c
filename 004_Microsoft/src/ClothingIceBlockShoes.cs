/*
 * Drives a looping sliding sound for ice shoes from the wearer's movement. When the clothes are
 * ready it starts the sound, resets custom bit 0 and registers with the movement's stop-movement
 * list. Every copy updates the sound's position and its grounded, ragdoll and velocity parameters
 * each frame. The owner keeps bit 0 equal to whether the wearer is in an entered action, and an
 * entered action makes the shoes count as not grounded. Destroying the clothes or the object stops
 * the sound at once.
 */
using FMOD.Studio;
using FMODUnity;
using System;
using UnityEngine;

public class ClothingIceBlockShoes : ClothingCustom
{
    [SerializeField]
    private string slidingSound = "event:/Player/Player_IceShoes_Sliding";

    private PlayerCharacterMovement movement;
    private RagdollController ragdollController;
    private EventInstance soundInstance;
    private float time;
    private int groundMask;
    private bool bPreviousbInEnteredAction;

    protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesReady(clothingPiece, characterCustomize);
        movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
        ragdollController = characterCustomize.GetComponent<RagdollController>();
        // Resets bit 0 so a previous wearer's action state does not carry over.
        bPreviousbInEnteredAction = false;
        SetCustomBit(0, bPreviousbInEnteredAction);

        if (movement)
        {
            movement.AddStopMovementAnimation(this);
        }

        // The validity check keeps a second ready event from starting a second loop.
        if (!soundInstance.isValid() && !String.IsNullOrEmpty(slidingSound))
        {
            soundInstance = RuntimeManager.CreateInstance(slidingSound);
            soundInstance.start();
        }

        groundMask = LayerMask.GetMask("Terrain", "World", "WorldLarge", "Building", "MeshDisplacement");

        time = Time.time;
    }

    protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        base.OnClothesDestroy(clothingPiece, characterCustomize);
        if (movement)
        {
            movement.RemoveStopMovementAnimation(this);
        }

        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
            // Clearing the handle makes isValid false, so a later ready creates a new instance.
            soundInstance.clearHandle();
        }
    }

    /// <summary>
    /// Writes bit 0 only on a change, so the mask is not sent again every frame.
    /// </summary>
    protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
    {
        if (bPreviousbInEnteredAction != bInEnteredAction)
        {
            bPreviousbInEnteredAction = bInEnteredAction;
            SetCustomBit(0, bInEnteredAction);
        }
    }

    protected override void Update()
    {
        base.Update();

        // Nothing runs until OnClothesReady has found the movement component.
        if (!movement)
        {
            return;
        }

        float magnitude = movement.GetVelocity().magnitude;
        Vector3 centerFeetPosition = movement.GetCenterFeetPosition();

        // Position
        soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(centerFeetPosition));

        // Timed based so we are not spamming the hell out of this
        if (Time.time - time >= 0.1f)
        {
            // Throttled to at most one check per 0.1 s: with time at 5.00, a frame at 5.06 skips
            // and a frame at 5.10 checks and resets time.
            time = Time.time;

            // Ground
            bool bGrounded = !GetCustomBit(0) && Physics.CheckSphere(centerFeetPosition, 0.5f, groundMask, QueryTriggerInteraction.Ignore)? true : false;
            
            // Convert.ToSingle turns the bool into 1 or 0 for the FMOD parameter.
            soundInstance.setParameterByName("IsGrounded", Convert.ToSingle(bGrounded));
        }

        // Ragdoll
        if (ragdollController)
        {
            soundInstance.setParameterByName("IsRagdoll", Convert.ToSingle(!ragdollController.IsActiveRagdoll()));
        }

        // Velocity
        soundInstance.setParameterByName("PlayerVelocity", magnitude);
    }

    protected override void OnCustomMaskUpdated(byte customMask)
    {
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }
}
