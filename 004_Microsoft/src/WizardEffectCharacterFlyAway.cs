/*
 * Makes a character float upward in a slow circle for a limited time, then drops it back into
 * ragdoll. Start checks that the character has a player controller and is not already in an
 * action. It then wakes and locks the ragdoll, drives the bones with animation targets, freezes
 * input, plays an override animation and attaches a chest particle. On the server only, a heavy
 * hidden rigidbody is jointed to the chest and steered in FixedUpdate, dragging the ragdoll along.
 * OnDestroy undoes whichever of these steps Start managed to set up.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WizardEffectCharacterFlyAway : MonoBehaviour
{
    /// <summary>
    /// Pooled particle that is parented to the chest bone while the effect runs; the same prefab is
    /// the pool key when the instance is pushed back.
    /// </summary>
    public BaseParticle attachToCharacterFXPrefab;
    public RuntimeAnimatorController characterOverrideController;

    private BaseParticle particleInstance;
    private Rigidbody floaterRb;

    private RagdollController ragdollController;
    private PlayerCharacterAnimController animController;
    private PlayerController playerController;

    private Transform hipBone;
    private Transform chestBone;

    public float effectLastForSeconds = 10f;

    private void Start()
    {
        // Removal is scheduled before any early return, so the component is gone after
        // effectLastForSeconds even when setup stops halfway; OnDestroy then only reverts the
        // fields that were set.
        Destroy(this, effectLastForSeconds);

        CharacterCustomize characterCustomize = GetComponent<CharacterCustomize>();
        if (characterCustomize)
        {
            PlayerCharacter playerCharacter = GetComponent<PlayerCharacter>();
            if (!playerCharacter)
            {
                return;
            }

            playerController = playerCharacter.GetPlayerController();
            if (!playerController)
            {
                return;
            }

            PlayerControllerInteractor playerInteractor = playerController.GetPlayerControllerInteractor();
            if (!playerInteractor)
            {
                return;
            }

            // A character already busy in an action is left untouched, and the effect only waits
            // for its scheduled removal.
            if (playerInteractor.HasEnteredAction())
            {
                return;
            }

            ragdollController = characterCustomize.GetComponent<RagdollController>();
            if (ragdollController)
            {
                ragdollController.Wakeup(true);
            }

            // Without a chest bone there is nothing to hold the particle or the floater, so setup
            // stops here, after the ragdoll has already been woken.
            chestBone = characterCustomize.GetBone("Chest");
            if (!chestBone)
            {
                return;
            }

            hipBone = characterCustomize.GetBone("Hip");
            if (hipBone)
            {
                RagdollAnimTarget hipAnimTarget = hipBone.GetComponent<RagdollAnimTarget>();
                if (hipAnimTarget)
                {
                    hipAnimTarget.StopTargeting();
                    hipAnimTarget.LockTarget(this);
                }
            }

            PlayerCharacterInput characterInput = GetComponent<PlayerCharacterInput>();
            if (characterInput)
            {
                characterInput.DisableControls(playerController);
                characterInput.ResetControls(playerController);
            }

            animController = characterCustomize.GetComponentInChildren<PlayerCharacterAnimController>();
            if (animController && characterOverrideController)
            {
                // The override controller is played through the emote path with no emote type;
                // OnDestroy calls Default to leave it.
                animController.PlayEmote(EmoteType.None, characterOverrideController, false);
            }

            // do not allow this to wake up the ragdoll
            if (ragdollController)
            {
                ragdollController.LockRagdollState();
                RagdollAnimTarget[] animTargets = characterCustomize.GetComponentsInChildren<RagdollAnimTarget>();
                foreach (RagdollAnimTarget animTarget in animTargets)
                {
                    animTarget.StartTargeting(RagdollAnimTarget.DriveType.Drive500, false);
                }
            }

            if (attachToCharacterFXPrefab)
            {
                particleInstance = ParticleManager.Instance.Pop(attachToCharacterFXPrefab);
                particleInstance.transform.parent = chestBone;
                particleInstance.transform.localPosition = Vector3.zero;
                particleInstance.transform.localRotation = Quaternion.identity;
                particleInstance.Play();
            }

            // Only the server builds the floater, so FixedUpdate applies a steering force only
            // there; clients still get the ragdoll, animation and particle changes above.
            if (HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
            {
                GameObject floaterGO = new GameObject("Floater RB");
                floaterRb = floaterGO.gameObject.AddComponent<Rigidbody>();
                // A mass of 100000 leaves the floater barely moved by the ragdoll hanging from its
                // joint, so the path set in FixedUpdate dominates.
                floaterRb.mass = 100000f;
                floaterRb.useGravity = false;

                floaterGO.transform.SetPositionAndRotation(chestBone.position, chestBone.rotation);

                ConfigurableJoint floaterJoint = floaterRb.gameObject.AddComponent<ConfigurableJoint>();
                if (floaterJoint)
                {
                    floaterJoint.connectedBody = chestBone.GetComponent<Rigidbody>();

                    // Position is locked to the chest, while rotation may swing up to 5 degrees on
                    // each axis, softened by a spring of 100.
                    floaterJoint.xMotion = floaterJoint.yMotion = floaterJoint.zMotion = ConfigurableJointMotion.Locked;
                    floaterJoint.angularXMotion = floaterJoint.angularYMotion = floaterJoint.angularZMotion = ConfigurableJointMotion.Limited;

                    // SoftJointLimit and SoftJointLimitSpring are structs, so each is copied,
                    // edited and then assigned back to every limit.
                    SoftJointLimit softLimit = floaterJoint.angularYLimit;
                    softLimit.limit = 5;

                    floaterJoint.lowAngularXLimit = floaterJoint.highAngularXLimit = floaterJoint.angularZLimit = floaterJoint.angularYLimit = softLimit;
                    SoftJointLimitSpring jointSpring = floaterJoint.angularXLimitSpring;
                    jointSpring.spring = 100;
                    floaterJoint.angularXLimitSpring = floaterJoint.angularYZLimitSpring = jointSpring;
                }

                StartCoroutine(SimulateEffect());
                IEnumerator SimulateEffect()
                {
                    // Waits one frame, then checks that both the character and the floater still
                    // exist, since either may be destroyed in between; the radius 1 sphere is then
                    // kept from colliding with the character it carries.
                    yield return null;
                    if (characterCustomize && floaterRb)
                    {
                        SphereCollider sphereCollider = floaterRb.gameObject.AddComponent<SphereCollider>();
                        sphereCollider.radius = 1;

                        Collider[] colliders = characterCustomize.GetComponentsInChildren<Collider>();
                        foreach (Collider colliderInstance in colliders)
                        {
                            Physics.IgnoreCollision(colliderInstance, sphereCollider, true);
                        }
                    }
                }
            }
        }
    }

    private void FixedUpdate()
    {
        if (floaterRb)
        {
            // The target velocity circles once every 2π seconds at horizontal speed 1 while rising
            // at 3 units per second: at Time.time 0 it is (1, 3, 0), and at about 1.57 s it is (0,
            // 3, 1).
            Vector3 targetVelocity = new Vector3(Mathf.Cos(Time.time) , 3f, Mathf.Sin(Time.time));

            // VelocityChange ignores mass, so adding the difference sets the velocity to exactly
            // the target each step; the same vector then serves as the target angular velocity.
            floaterRb.AddForce(targetVelocity - floaterRb.velocity, ForceMode.VelocityChange);
            floaterRb.AddTorque(targetVelocity - floaterRb.angularVelocity, ForceMode.VelocityChange);
        }
    }

    private void OnDestroy()
    {
        if (hipBone)
        {
            RagdollAnimTarget hipAnimTarget = hipBone.GetComponent<RagdollAnimTarget>();
            if (hipAnimTarget)
            {
                hipAnimTarget.UnlockTarget(this);
                hipAnimTarget.StartTargeting();
            }
        }

        if (particleInstance && ParticleManager.InstanceExists)
        {
            particleInstance.Stop();
            ParticleManager.GetRawInstance().Push(attachToCharacterFXPrefab, particleInstance);
        }

        PlayerCharacterInput playerCharacterInput = GetComponent<PlayerCharacterInput>();
        if (playerCharacterInput && playerController)
        {
            playerCharacterInput.EnableControls(playerController);
        }

        if (ragdollController)
        {
            // The lock from Start is released before Ragdoll is called again, leaving the
            // character limp once the float ends.
            ragdollController.UnlockRagdollState();

            // re-ragdoll character
            ragdollController.Ragdoll();
        }

        if (animController)
        {
            animController.Default();
        }

        if (floaterRb)
        {
            Destroy(floaterRb.gameObject);
        }
    }
}
