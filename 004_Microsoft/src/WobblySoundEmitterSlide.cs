/*
 * Plays a looping sliding sound for each player character inside this trigger and drives it from
 * that player's movement. Entering creates one record per ragdoll controller, holding the started
 * event instance and a coroutine. Each frame the coroutine moves the sound to the player's feet
 * and updates its velocity, grounded and ragdoll parameters. Leaving, the player's destruction or
 * this component's destruction stops the coroutine and fades out and releases the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

/// <summary>
/// One record per player in the slide area; CleanupPlayerData tears down its coroutine and instance
/// together.
/// </summary>
public class WobblySoundEmitterSlidePlayerData
{
    public Coroutine coroutine;
    public EventInstance eventInstance;
    public PlayerCharacter playerCharacter;
}

public class WobblySoundEmitterSlide : WobblyPlayerCharacterTrigger
{
    [SerializeField] [EventRef] private string playerSlidingEvent = "event:/Objects/IceCave/Objects_IceCave_Sliding";
    
    /// <summary>
    /// Keyed by ragdoll controller and created on the first entry; a player without a ragdoll
    /// controller is never tracked.
    /// </summary>
    private Dictionary<RagdollController, WobblySoundEmitterSlidePlayerData> playersSlideData;

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (playersSlideData != null)
        {
            foreach (KeyValuePair<RagdollController, WobblySoundEmitterSlidePlayerData> keyValuePair in playersSlideData)
            {
                CleanupPlayerData(keyValuePair.Value);
            }
        }
    }

    protected override void OnPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnPlayerEnter(playerCharacter);
        if (playerCharacter)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                // Hooking destruction lets the record be cleaned up if the player is destroyed
                // while inside.
                playerCharacter.onDestroy.AddCallback(OnPlayerCharacterDestroyed);
                
                if (playersSlideData == null)
                    playersSlideData = new Dictionary<RagdollController, WobblySoundEmitterSlidePlayerData>();

                // A second entry for the same controller keeps the existing record and sound.
                if (!playersSlideData.ContainsKey(ragdollController))
                {
                    WobblySoundEmitterSlidePlayerData playerData = new WobblySoundEmitterSlidePlayerData();
                    playerData.playerCharacter = playerCharacter;

                    // Without a player body or an event path, no instance is created and the
                    // record keeps a default handle.
                    if (playerCharacter.GetPlayerBody() && !string.IsNullOrEmpty(playerSlidingEvent))
                    {
                        EventInstance newInstance = RuntimeManager.CreateInstance(playerSlidingEvent);
                        newInstance.start();
                        playerData.eventInstance = newInstance;
                    }
                    
                    Coroutine updateCoroutine = StartCoroutine(PlayerSlideUpdateCoroutine(playerData));
                    playerData.coroutine = updateCoroutine;
                    playersSlideData.Add(ragdollController, playerData);
                }
            }
        }
    }

    protected override void OnPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnPlayerExit(playerCharacter);

        if (playerCharacter)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                if (playersSlideData != null && playersSlideData.TryGetValue(ragdollController, out WobblySoundEmitterSlidePlayerData playerData))
                {
                    StopCoroutine(playerData.coroutine);
                    playersSlideData.Remove(ragdollController);

                    CleanupPlayerData(playerData);
                }
                
                // Unhooked even when no record existed, matching the hook that is added on every
                // entry.
                playerCharacter.onDestroy.RemoveCallback(OnPlayerCharacterDestroyed);
            }
        }
    }

    private void OnPlayerCharacterDestroyed(HawkNetworking.HawkNetworkBehaviour networkBehaviour)
    {
        if (networkBehaviour is PlayerCharacter playerCharacter && playerCharacter)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                if (playersSlideData != null && playersSlideData.TryGetValue(ragdollController, out WobblySoundEmitterSlidePlayerData playerData))
                {
                    CleanupPlayerData(playerData);
                    playersSlideData.Remove(ragdollController);
                }
            }
        }
    }

    private IEnumerator PlayerSlideUpdateCoroutine(WobblySoundEmitterSlidePlayerData playerData)
    {
        PlayerCharacterMovement movement = playerData.playerCharacter.GetPlayerCharacterMovement();
        // Only these four layers count as ground for the grounded probe.
        int groundMask = LayerMask.GetMask("Terrain", "World", "WorldLarge", "Building");

        float time = Time.time;
        
        while (true)
        {
            yield return null;

            // The coroutine ends on its own once the player object is gone.
            if (!playerData.playerCharacter)
                break;

            Vector3 feetPosition = movement.GetCenterFeetPosition();
            float velocityMag = movement.GetVelocity().magnitude;
            playerData.eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(feetPosition));

            // The ground probe, a sphere of radius 0.5 at the feet that ignores triggers, runs at
            // most every 0.1 s; position and velocity update every frame.
            if (Time.time - time >= 0.1f)
            {
                time = Time.time;

                bool bGrounded = Physics.CheckSphere(feetPosition, 0.5f, groundMask, QueryTriggerInteraction.Ignore);
            
                // Convert.ToSingle turns the bool into 1 or 0 for the FMOD parameter.
                playerData.eventInstance.setParameterByName("IsGrounded", Convert.ToSingle(bGrounded));
            }
            
            playerData.eventInstance.setParameterByName("PlayerVelocity", velocityMag);

            RagdollController rc = playerData.playerCharacter.GetRagdollController();
            
            // Sends 1 when IsActiveRagdoll returns false and 0 when it returns true.
            playerData.eventInstance.setParameterByName("IsRagdoll", Convert.ToSingle(!rc.IsActiveRagdoll()));
        }
    }

    private void CleanupPlayerData(WobblySoundEmitterSlidePlayerData playerData)
    {
        if (playerData != null)
        {
            if (playerData.eventInstance.isValid())
            {
                playerData.eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
                playerData.eventInstance.release();
            }
            
            // The this check skips StopCoroutine once this component has been destroyed.
            if (playerData.coroutine != null && this)
                StopCoroutine(playerData.coroutine);
        }
    }
}
