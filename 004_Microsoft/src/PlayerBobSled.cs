/*
 * Tracks how fast a grabbable sled moves while at least one gameplay camera is inside its trigger,
 * and knocks grabbing players into ragdoll when it speeds up. Camera enter and exit events start
 * and stop a fixed-step coroutine. The coroutine samples position every Interval seconds, updates
 * bIsMovingFast, checks ground contact and passes local speed and ground state to the sled sound.
 * Grab and release events add and remove each grabber's ragdoll wakeup subscription, so a player
 * who recovers while the sled is still fast is ragdolled again. NetworkStart must run first,
 * because it fetches the components and wires up every event handler.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(GrabStat))]
public class PlayerBobSled : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Compared against squared displacement per sample, so the sled counts as fast once it covers
    /// at least sqrt(3), about 1.73 units, within one sample interval.
    /// </summary>
    private const float Moving = 3.0f;
    private const float Interval = 0.1f; // Interval in seconds

    private GrabStat grabStat;

    [SerializeField]
    private Transform groundCheckTransform;

    [SerializeField]
    private float groundCheckRadius = 1.0f;

    [SerializeField]
    private new Rigidbody rigidbody;

    [SerializeField]
    private WobblyAudioCameraTrigger enableTrigger;

    private Coroutine fixedUpdateCoroutine;
    /// <summary>
    /// Written only by the coroutine and read by the grab and wakeup handlers to decide whether a
    /// new or recovering grabber is ragdolled at once.
    /// </summary>
    private bool bIsMovingFast = false;

    private PlayerBobSledSound sledSound;
    /// <summary>
    /// Static so the layer lookup is shared by all sleds; zero means it has not been computed yet.
    /// </summary>
    private static int GroundMask;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        grabStat = GetComponent<GrabStat>();
        sledSound = GetComponent<PlayerBobSledSound>();

        grabStat.onGrab += OnGrab;
        grabStat.onRelease += OnRelease;
        enableTrigger.onFirstCameraEntered += OnFirstCameraEntered;
        enableTrigger.onLastCameraExited += OnLastCameraExited;
    }

    /// <summary>
    /// Releases every hand still holding the sled so each grabber's wakeup subscription is removed
    /// before the sled goes away.
    /// </summary>
    private void OnDestroy()
    {
        if (grabStat)
        {
            foreach (var gettingHand in grabStat.GetGrabbingHands())
            {
                OnRelease(gettingHand.GetPlayerCharacter(), gettingHand);
            }
        }
    }

    private IEnumerator FixedUpdateCoroutine()
    {
        // One yield object is reused for every step instead of allocating a new one per frame.
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        float time = Time.fixedTime;
        Vector3 previousPosition = transform.position;
        // Starts as slow, so a first fast sample counts as a rise and ragdolls the current
        // grabbers.
        bIsMovingFast = false;
        if (GroundMask == 0)
        {
            GroundMask = LayerMask.GetMask("Terrain", "World", "WorldLarge", "Default", "Building");
        }
        while (true)
        {
            yield return fixedUpdate;

            // Samples about every Interval seconds of fixed time; the Moving threshold assumes
            // that spacing between positions.
            if (Time.fixedTime - time >= Interval)
            {
                time = Time.fixedTime;

                Vector3 currentPosition = transform.position;
                // Points from the current position back to the previous one, so forward motion
                // gives a negative local z; the sound receives -localDir.z to make forward
                // positive.
                Vector3 dir = previousPosition - currentPosition;
                // Squared distance: moving 2 units in one sample gives 4, which is at least 3 and
                // counts as fast.
                float speed = dir.sqrMagnitude;
                Vector3 localDir = transform.InverseTransformVector(dir);
                previousPosition = currentPosition;

                bool bOldIsMovingFast = bIsMovingFast;
                bIsMovingFast = speed >= Moving;

                bool bIsGrounded = Physics.CheckSphere(groundCheckTransform.position, groundCheckRadius, GroundMask, QueryTriggerInteraction.Ignore);
                // Only the change from slow to fast ragdolls everyone; staying fast does not
                // repeat it, and players who grab or wake later are handled by OnGrab and
                // OnPlayerWakeup.
                if (bOldIsMovingFast != bIsMovingFast && bIsMovingFast)
                {
                    ForceAllGrabbersRagdoll();
                }

                sledSound.UpdateSpeed(-localDir.z, localDir.x, bIsGrounded);
            }
        }
    }

    private void OnGrab(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        RagdollController ragdollController = playerCharacter.GetRagdollController();
        if (ragdollController)
        {
            // Lets the sled ragdoll this player again if they recover while it is still fast;
            // OnRelease removes the subscription.
            ragdollController.onServerWakeup += OnPlayerWakeup;
        }

        // Grabbing a sled that is already fast ragdolls the player at once, because the
        // coroutine's slow-to-fast check has already passed.
        if (bIsMovingFast)
        {
            ForceGrabberRagdoll(playerCharacter, handJoint);
        }
    }

    private void OnRelease(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        if (playerCharacter)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.onServerWakeup -= OnPlayerWakeup;
            }
        }
    }

    private void OnPlayerWakeup()
    {
        if (bIsMovingFast)
        {
            ForceAllGrabbersRagdoll();
        }
    }

    private void ForceAllGrabbersRagdoll()
    {
        foreach (var gettingHand in grabStat.GetGrabbingHands())
        {
            ForceGrabberRagdoll(gettingHand.GetPlayerCharacter(), gettingHand);
        }
    }

    private void ForceGrabberRagdoll(PlayerCharacter playerCharacter, RagdollHandJoint handJoint)
    {
        if (playerCharacter)
        {
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Ragdoll();
            }
        }
    }

    private void OnFirstCameraEntered(GameplayCamera gameplayCamera)
    {
        // Stops any running sampler first so entering again never leaves two coroutines running.
        if (fixedUpdateCoroutine != null)
        {
            StopCoroutine(fixedUpdateCoroutine);
        }

        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            worldDynamicObject.ForceReplacement();
        }

        sledSound.TurnEngineOn();
        fixedUpdateCoroutine = StartCoroutine(FixedUpdateCoroutine());
    }

    private void OnLastCameraExited(GameplayCamera gameplayCamera)
    {
        // Clearing the handle lets the next camera entry start cleanly; bIsMovingFast keeps its
        // last value while sampling is stopped.
        if (fixedUpdateCoroutine != null)
        {
            StopCoroutine(fixedUpdateCoroutine);
            fixedUpdateCoroutine = null;
        }

        sledSound.TurnEngineOff();
    }

    /// <summary>
    /// Draws the ground-check sphere in the editor when the object is selected, so its position and
    /// radius can be tuned.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (groundCheckTransform)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(groundCheckTransform.position, groundCheckRadius);
        }
    }
}
