/*
 * Puts a character to sleep for a limited time. A player character is ragdolled, locked and marked
 * in bed, and a local player also loses interaction and movement input. A character without
 * PlayerCharacter instead closes its eyes and gets a sleeping particle on its head. OnDestroy
 * restores input and, unless the player was already in bed, reverses the sleep.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class WizardEffectMakePlayerSleep : MonoBehaviour
{
    public float effectLastForSeconds;
    public BaseParticle npcSleepingParticlePrefab;

    private PlayerCharacter playerCharacter;
    private PlayerController controller;
    private RagdollController ragdollController;
    /// <summary>
    /// True when the player was already in bed as the effect began; it stays false for characters
    /// without PlayerCharacter, so their face and particle are restored in OnDestroy.
    /// </summary>
    private bool bSleepingBefore;

    private CharacterFace characterFace; // NPC specific
    private CharacterFaceState previousFaceState; // NPC only
    private BaseParticle npcSleepingInstance; // NPC only

    private void Start()
    {
        playerCharacter = GetComponent<PlayerCharacter>();
        if (playerCharacter)
        {
            controller = playerCharacter.GetPlayerController();
            if (controller.IsLocal())
            {
                // Both calls pass this component as the key; OnDestroy passes the same key to
                // enable them again, and does so only for a local controller.
                controller.GetPlayerControllerInteractor()?.SetActionInteractEnabled(this, false);
                controller.GetPlayerControllerInputManager()?.DisablePlayerTransformInput(this);
            }

            // A player already in bed is left as is, and OnDestroy then only restores input, so its
            // sleep is not ended early.
            bSleepingBefore = playerCharacter.IsInBedForSleeping();
            if (!bSleepingBefore)
            {
                ragdollController = playerCharacter.GetRagdollController();
                if (ragdollController)
                {
                    ragdollController.Ragdoll();
                    // Locked after ragdolling, so the character stays ragdolled until OnDestroy
                    // unlocks it.
                    ragdollController.LockRagdollState();
                }

                // Marked in bed with CharacterBedMode.None; OnDestroy clears the flag and passes
                // Sleeping instead.
                playerCharacter.SetIsInBed(true, CharacterBedMode.None);
            }
        }
        else
        {
            // Any character without PlayerCharacter takes this branch, and each part of it is
            // optional.
            characterFace = GetComponent<CharacterFace>();
            if(characterFace)
            {
                // remember existing face state
                previousFaceState = characterFace.GetFaceExpression();
                characterFace.SetFaceExpression(CharacterFaceState.CloseEyes);
            }

            if(npcSleepingParticlePrefab)
            {
                CharacterCustomize characterCustomize = GetComponent<CharacterCustomize>();
                if (characterCustomize)
                {
                    Transform headTransform = characterCustomize.GetBone("Head");
                    if (headTransform)
                    {
                        npcSleepingInstance = ParticleManager.Instance.Pop(npcSleepingParticlePrefab);
                        if (npcSleepingInstance)
                        {
                            npcSleepingInstance.transform.parent = headTransform.transform;
                            npcSleepingInstance.transform.localPosition = Vector3.zero;
                            npcSleepingInstance.transform.localRotation = Quaternion.identity;
                            npcSleepingInstance.Play();
                        }
                    }
                }
            }
        }

        // Removal is scheduled on both paths after effectLastForSeconds.
        Destroy(this, effectLastForSeconds);
    }

    private void OnDestroy()
    {
        if (controller && controller.IsLocal())
        {
            controller.GetPlayerControllerInteractor()?.SetActionInteractEnabled(this, true);
            controller.GetPlayerControllerInputManager()?.EnablePlayerTransformInput(this);
        }

        if (!bSleepingBefore)
        {
            // set sleep state
            if (playerCharacter)
            {
                playerCharacter.SetIsInBed(false, CharacterBedMode.Sleeping);
            }

            // wake up ragdoll
            if (ragdollController)
            {
                ragdollController.UnlockRagdollState();
                // The ragdoll is unlocked first, then woken, undoing the order used in Start.
                ragdollController.Wakeup(false);
            }

            if(characterFace)
            {
                // set face back to prior state
                characterFace.SetFaceExpression(previousFaceState);
            }

            if (npcSleepingInstance && ParticleManager.InstanceExists)
            {
                npcSleepingInstance.Stop();
                ParticleManager.Instance.Push(npcSleepingParticlePrefab, npcSleepingInstance);
                // Cleared so the pooled particle is no longer referenced after it is returned.
                npcSleepingInstance = null;
            }
        }
    }
}
