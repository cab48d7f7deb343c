/*
 * Runs one ragdoll hand's grabbing on the server. While the hand points and controls are enabled,
 * each physics step it searches a small sphere around the anchor for something to grab, and, if
 * easy grab is on, a larger sphere for an easy-grab target to pull the hand toward. A grab adds a
 * ConfigurableJoint from this body to the target's Rigidbody, or to a kinematic body made for the
 * purpose. It sends the grabbing flag to clients, stops the upper arm colliding with the held
 * object, and fires callbacks. Knockout, destruction of the held object, disallowing grab,
 * stopping pointing and OnDestroy all release through ForceUngrab, which undoes that state.
 */
using HawkNetworking;
using ModWobblyLife;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils;

public class RagdollHandJoint : HawkNetworking.HawkNetworkSubBehaviour
{
    public delegate void RagdollHandJointGrabbingCallback(RagdollHandJoint handJoint, bool bGrabbing);
    public delegate void RagdollHandJointPointingCallback(RagdollHandJoint handJoint, bool bPointing);

    /// <summary>
    /// Radius of the grab search sphere around the anchor, in world units; also drawn by
    /// OnDrawGizmos.
    /// </summary>
    private const float HandRadius = 0.15f;
    /// <summary>
    /// Radius of the easy-grab search sphere. It is larger than HandRadius, so easy targets are
    /// found from farther away.
    /// </summary>
    private const float EasyHandRadius = 0.8f;
    /// <summary>
    /// The joint gets this break force 0.7 s after creation. Both break constants hold 130000, so
    /// the kinematic and dynamic branches in ForceGrab end up with the same value.
    /// </summary>
    private const float StaticBreakForce = 130000f;
    private const float DynamicBreakForce = 130000f;

    /// <summary>
    /// Id returned by RegisterRPCs. Grab and ungrab pass it to SendRPC so that clients run
    /// ClientSetIsGrabbing.
    /// </summary>
    private byte RPC_CLIENT_SET_IS_GRABBING;

    public System.Action<GameObject> onGrabbed;
    public System.Action<GameObject> onUngrabbed;
    public RagdollHandJointPointingCallback onPointingChanged;
    public RagdollHandJointGrabbingCallback onGrabbingChanged;

    // Hand setup
    [SerializeField] private Transform anchorTransform;
    [SerializeField] private RagdollHandJoint otherHand;
    /// <summary>
    /// Predicate that ForceGrab checks on every attempt. The cooldown timestamp is set before this
    /// check, so a refused attempt still starts the 0.75 s wait.
    /// </summary>
    public HawkFuncBool<GameObject> isAllowedToGrab = new HawkFuncBool<GameObject>();
    /// <summary>
    /// Only gates the FixedUpdate sweep; ForceGrab itself does not read it.
    /// </summary>
    private bool bIsAllowedToGrab = true;
    private bool bIsAllowedToPoint = true;
    /// <summary>
    /// Five slots, so each overlap query keeps at most five hits. Both sweeps take the first
    /// acceptable hit in the order the query returns them, not the nearest one.
    /// </summary>
    private Collider[] hitCollidersCache = new Collider[5];
    /// <summary>
    /// Refilled by UpdateGrabInteractCache for the object being grabbed or released, then walked
    /// for veto checks and callbacks.
    /// </summary>
    private List<IModGrabbable> grabInteractCache = new List<IModGrabbable>();

    // Cached
    private PlayerBody playerBody;
    private PlayerCharacter playerCharacter;
    private PlayerCharacterInput playerCharacterInput;
    /// <summary>
    /// Last object released by OnUngrabGameObject. Release callbacks and onUngrabbed use it after
    /// grabbingObject is cleared.
    /// </summary>
    private GameObject previousGrabbingObject;
    private GameObject grabbingObject;
    /// <summary>
    /// Easy-grab component of the held object. The other hand reads it in UpdateEasyHand so it
    /// doesn't pull toward a target this hand already holds.
    /// </summary>
    private IModEasyPlayerGrab grabbingEasyGrab;
    /// <summary>
    /// Exists only on the server while something is held. ForceUngrab destroys it; Unity destroys
    /// it on a joint break.
    /// </summary>
    private ConfigurableJoint handJoint;
    private IHandJointOverride grabbingOverride;
    /// <summary>
    /// Set on the server by ForceGrab and OnUngrabGameObject; ClientSetIsGrabbing overwrites it on
    /// clients.
    /// </summary>
    private bool bIsGrabbing;
    // Is our grabbing object not affected by our arm physics?
    private bool bIsGrabbingStatic;
    // Are we pointing?
    private bool bIsPointing;
    /// <summary>
    /// Time of the last grab attempt, joint break or ungrab. ForceGrab refuses a new grab within
    /// 0.75 s of it unless forced.
    /// </summary>
    private float time;

    /// <summary>
    /// Object created only to carry a kinematic Rigidbody when the grabbed object has none;
    /// destroyed on ungrab.
    /// </summary>
    private GameObject grabbingMadeObject;
    private Rigidbody rigidbody;
    private RagdollUpperArm upperArm;
    private Collider[] upperArmColliders;
    private LayerMask allowedGrabbingMask;
    private LayerMask easyAllowedGrabbingMask;
    /// <summary>
    /// Reset to the current time whenever no easy target is found. The hand is pulled only while
    /// less than 0.5 s has passed since then.
    /// </summary>
    private float easyGrabPlayingTime;
    private Collider myCollider;

    private PlayerController playerController;
    private PlayerControllerSettings playerControllerSettings;
    private SaveGameManager saveGameManager;
    private ModRagdollHandJoint modHandJoint;
    /// <summary>
    /// Incoming grabbing messages with a timestep below this value are dropped.
    /// </summary>
    private ulong grabbingTimestep;

    /// <summary>
    /// Registers ClientSetIsGrabbing under the id stored in RPC_CLIENT_SET_IS_GRABBING; the
    /// server-side sends use that id.
    /// </summary>
    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_IS_GRABBING = networkObject.RegisterRPC(ClientSetIsGrabbing, RPCValidateMask.Server);
    }

    /// <summary>
    /// Caches parent components and builds the two layer masks. It subscribes to controller
    /// assignment and knockout, then disables the component so FixedUpdate stays off until
    /// SetPointing(true) enables it.
    /// </summary>
    private void Awake()
    {
        if (!anchorTransform)
        {
            anchorTransform = transform;
        }

        // Mod-facing wrapper on the anchor object; it is passed to IModGrabInteract callbacks
        // instead of this component.
        modHandJoint = anchorTransform.gameObject.GetOrAddComponent<ModRagdollHandJoint>();

        // Find cached objects
        playerBody = GetComponentInParent<PlayerBody>();
        playerCharacter = GetComponentInParent<PlayerCharacter>();
        playerCharacterInput = GetComponentInParent<PlayerCharacterInput>();
        upperArm = GetComponentInParent<RagdollUpperArm>();
        // A RagdollUpperArm must exist in the parent chain. Its colliders are the ones made to
        // ignore the held object.
        upperArmColliders = upperArm.GetComponentsInChildren<Collider>();
        if (playerCharacter)
        {
            // Covers both orders: the controller is already assigned now, or it is assigned later
            // through the event.
            if (playerCharacter.GetPlayerController())
            {
                OnPlayerControllerAssigned(playerCharacter.GetPlayerController());
            }
            playerCharacter.onPlayerControllerAssigned += OnPlayerControllerAssigned;
        }
        // Grab mask: every layer except the five listed. Ragdoll is not excluded, so other
        // players' bodies can be grabbed.
        allowedGrabbingMask = ~LayerMask.GetMask(new string[]
        {
            "Water",
            "WaterCollide",
            "OnlyRagdoll",
            "TransparentFX",
            "Wheel"
        });
        // Easy-grab mask: every layer except these. Unlike the grab mask, it excludes Ragdoll and
        // includes TransparentFX.
        easyAllowedGrabbingMask = ~LayerMask.GetMask(new string[]
        {
            "Ragdoll",
            "Water",
            "WaterCollide",
            "OnlyRagdoll",
            "Wheel"
        });

        // Overlap hits whose collision with this collider has been turned off through
        // Physics.IgnoreCollision are skipped in both sweeps.
        myCollider = GetComponentInParent<Collider>();
        enabled = false;
        rigidbody = GetComponent<Rigidbody>();

        RagdollController ragdollController = GetComponentInParent<RagdollController>();
        if (ragdollController)
        {
            // A knockout on the server drops whatever this hand holds.
            ragdollController.onServerKnockout += this.OnServerKnockout;
        }

        saveGameManager = SaveGameManager.Instance;
    }
    private void OnServerKnockout()
    {
        ForceUngrab();
    }

    private void OnPlayerControllerAssigned(PlayerController playerController)
    {
        this.playerController = playerController;
        if (playerController)
        {
            playerControllerSettings = playerController.GetPlayerControllerSettings();
        }
    }

    /// <summary>
    /// Runs only on the server, and only while the component is enabled, which SetPointing ties to
    /// pointing.
    /// </summary>
    private void FixedUpdate()
    {
        // Client
        if (!playerCharacter)
        {
            return;
        }
        if (playerCharacter.networkObject == null)
        {
            return;
        }
        if (!playerCharacter.networkObject.IsServer())
        {
            return;
        }

        // Requires not grabbing, so once something is held both sweeps stop until it is released.
        if (playerCharacterInput && playerCharacterInput.IsControlsEnabled() && !bIsGrabbing && bIsPointing && anchorTransform && bIsAllowedToGrab && playerBody)
        {
            UpdateGrabbing();
            UpdateEasyHand();
        }
    }

    /// <summary>
    /// Walks the hits and keeps the first one whose easy-grab component is enabled and whose
    /// easy-grab transform leads to an IModGrabbable that reports grabbable; otherwise the result
    /// is null. Example: the last step without a target was at 4.00 and a target appears at 4.02.
    /// The hand is then pulled each step until about 4.50. After that the pull stops, even if the
    /// target stays, until it is lost and found again or ForceUngrab resets the timer.
    /// </summary>
    private void UpdateEasyHand()
    {
        if (!playerControllerSettings)
        {
            return;
        }
        if (!playerControllerSettings.IsEasyGrabEnabled())
        {
            return;
        }

        int numColliders = Physics.OverlapSphereNonAlloc(anchorTransform.position, EasyHandRadius, hitCollidersCache, easyAllowedGrabbingMask, QueryTriggerInteraction.Ignore);

        IModEasyPlayerGrab easyGrabbingObject = null;

        for (int i = 0; i < numColliders; i++)
        {
            if (Physics.GetIgnoreCollision(myCollider, hitCollidersCache[i]))
            {
                continue;
            }

            easyGrabbingObject = hitCollidersCache[i].GetComponentElseParent<IModEasyPlayerGrab>();
            if (easyGrabbingObject == null)
            {
                easyGrabbingObject = null;
                continue;
            }

            if (!easyGrabbingObject.IsEasyGrabEnabled())
            {
                easyGrabbingObject = null;
                continue;
            }

            IModGrabbable grabbable = easyGrabbingObject.GetEasyGrabTransform().GetComponentElseParent<IModGrabbable>();

            if (grabbable == null || !grabbable.IsGrabbable())
            {
                easyGrabbingObject = null;
                continue;
            }

            break;
        }

        // No pull when the other hand already holds this same easy-grab target.
        if (easyGrabbingObject != null && otherHand.GetGrabbingEasy() != easyGrabbingObject)
        {
            if (Time.time - easyGrabPlayingTime < 0.5f)
            {
                // Overwrites the hand's velocity every physics step. Because of normalized, the
                // speed is 10 units per second whatever the distance.
                rigidbody.velocity = (easyGrabbingObject.GetEasyGrabTransform().transform.position - rigidbody.position).normalized * 10;
            }
        }
        else
        {
            easyGrabPlayingTime = Time.time;
        }
    }

    /// <summary>
    /// Takes the first hit that is neither collision-ignored nor part of the player's own body,
    /// then hands it to ForceGrab. ForceGrab still applies the cooldown, permission and grabbable
    /// checks.
    /// </summary>
    private void UpdateGrabbing()
    {
        int numColliders = Physics.OverlapSphereNonAlloc(anchorTransform.position, HandRadius, hitCollidersCache, allowedGrabbingMask, QueryTriggerInteraction.Ignore);

        Collider closestHitCollider = null;

        for (int i = 0; i < numColliders; i++)
        {
            if (Physics.GetIgnoreCollision(myCollider, hitCollidersCache[i]))
            {
                continue;
            }
            // Don't pick yourself up!
            if (hitCollidersCache[i].transform.IsChildOf(playerBody.transform))
            {
                continue;
            }

            closestHitCollider = hitCollidersCache[i];
            break;
        }

        if (closestHitCollider)
        {
            GameObject attempt = closestHitCollider.gameObject;
            ForceGrab(attempt);
        }
    }

    /// <summary>
    /// Allows pointing again and re-applies the current pointing state with force. That reruns
    /// enable, arm strength and callbacks; if the hand is not pointing, it also reruns ForceUngrab.
    /// </summary>
    public void ResetPointing()
    {
        SetIsAllowedToPoint(true);
        SetPointing(IsPointing(), true);
    }

    /// <summary>
    /// Without bForce, this does nothing if the value is unchanged or pointing is disallowed.
    /// Stopping pointing also releases any held object. Arm strength is switched only while the
    /// ragdoll controller reports an active ragdoll.
    /// </summary>
    public void SetPointing(bool bIsPointing, bool bForce = false)
    {
        if (!bForce)
        {
            if (this.bIsPointing == bIsPointing)
            {
                return;
            }
            if (!bIsAllowedToPoint)
            {
                return;
            }
        }

        enabled = bIsPointing;
        this.bIsPointing = bIsPointing;

        if (!bIsPointing)
        {
            ForceUngrab();
        }

        if (playerCharacter && playerCharacter.GetRagdollController() && playerCharacter.GetRagdollController().IsActiveRagdoll())
        {
            if (bIsPointing)
            {
                upperArm?.GiveAnimStrength();
            }
            else
            {
                upperArm?.GiveAnimFloppy();
            }
        }

        onPointingChanged?.Invoke(this, bIsPointing);
    }

    /// <summary>
    /// Can be called with nothing held. It still resets the timers and flags, and on the server it
    /// sends the not-grabbing RPC; the object-specific part is skipped.
    /// </summary>
    public void ForceUngrab()
    {
        easyGrabPlayingTime = Time.time;

        if (handJoint)
        {
            // The field is nulled right away. Unity's Destroy is deferred, so the null lets
            // ForceGrab's !handJoint check pass in the same frame.
            Object.Destroy(handJoint);
            handJoint = null;
        }

        OnUngrabGameObject();
    }

    /// <summary>
    /// Waits one fixed step and then one frame before restoring collisions between the arm and the
    /// released object. It restores only if that object is not held again by then, so a quick
    /// regrab keeps them ignored.
    /// </summary>
    private IEnumerator BreakJointPreventGrabbingGrabbed(GameObject ungrab)
    {
        yield return new WaitForFixedUpdate();
        yield return null;
        if (ungrab && grabbingObject != ungrab)
        {
            // The static list is shared by all hands; it is cleared and refilled just before each
            // use.
            GrabbingColliderCache.Clear();
            ungrab.GetComponentsInChildren<Collider>(GrabbingColliderCache);
            SetIgnoreUpperArmColliders(false, GrabbingColliderCache);
        }
    }

    /// <summary>
    /// Server only. Asking for the object already held does nothing. If another object is held, it
    /// is released first, and OnUngrabGameObject sets time to now. Example: holding A at t=10,
    /// ForceGrab(B) releases A; 10 - 10 &lt; 0.75, so B is grabbed only when bForce is true.
    /// </summary>
    public void ForceGrab(GameObject attemptGrabObject, Vector3? localPositionToGrab = null, bool bForce = false)
    {
        if (!playerCharacter || playerCharacter.networkObject == null || !playerCharacter.networkObject.IsServer())
        {
            return;
        }
        if (!anchorTransform)
        {
            return;
        }
        if (attemptGrabObject == grabbingObject)
        {
            return;
        }
        // Ungrab what we are grabbing, so we can grab a new object
        if (bIsGrabbing)
        {
            ForceUngrab();
        }

        if (!bIsGrabbing && !handJoint)
        {
            if ((Time.time - time >= 0.75f) || bForce)
            {
                time = Time.time;

                if (!isAllowedToGrab.Invoke(attemptGrabObject))
                {
                    return;
                }

                if (attemptGrabObject)
                {
                    // Wheel colliders are never grabbed.
                    if (attemptGrabObject.GetComponent<WheelCollider>())
                    {
                        return;
                    }

                    // Every grab-interaction component found must report grabbable; one refusal
                    // vetoes the grab. If none are found, the grab is allowed.
                    bool bPlayerGrabbable = true;
                    UpdateGrabInteractCache(attemptGrabObject);
                    foreach (IModGrabbable grab in grabInteractCache)
                    {
                        if (!grab.IsGrabbable())
                        {
                            bPlayerGrabbable = false;
                            break;
                        }
                    }

                    if (!bPlayerGrabbable)
                    {
                        return;
                    }

                    HawkNetworkBehaviour networkBehaviour = attemptGrabObject.GetComponentElseParent<HawkNetworkBehaviour>();
                    if (networkBehaviour)
                    {
                        // Removing before adding leaves exactly one subscription if one already
                        // existed.
                        networkBehaviour.onDestroy.RemoveCallback(OnGrabbingObjectDestroyed);
                        networkBehaviour.onDestroy.AddCallback(OnGrabbingObjectDestroyed);
                    }

                    // Three cases. No Rigidbody: a kinematic body is made, and the grab counts as
                    // static. Kinematic body: static. Dynamic body: bIsGrabbingStatic stays at the
                    // false set by the last ungrab.
                    Rigidbody rigidbodyToUse = attemptGrabObject.GetComponentElseParent<Rigidbody>();
                    bool bMadeObject = false;
                    // Give this object a fake rigidbody
                    if (!rigidbodyToUse)
                    {
                        grabbingMadeObject = new GameObject("Grabbing");
                        rigidbodyToUse = grabbingMadeObject.gameObject.AddComponent<Rigidbody>();
                        rigidbodyToUse.isKinematic = true;
                        bIsGrabbingStatic = true;
                        bMadeObject = true;
                    }
                    else if (rigidbodyToUse.isKinematic)
                    {
                        bIsGrabbingStatic = true;
                    }						

                    if (rigidbodyToUse)
                    {
                        grabbingOverride = attemptGrabObject.GetComponentElseParent<IHandJointOverride>();

                        handJoint = gameObject.AddComponent<ConfigurableJoint>();
                        if (handJoint)
                        {
                            handJoint.axis = Vector3.forward;
                            handJoint.xMotion = ConfigurableJointMotion.Locked;
                            handJoint.yMotion = ConfigurableJointMotion.Locked;
                            handJoint.zMotion = ConfigurableJointMotion.Locked;
                            handJoint.projectionMode = JointProjectionMode.PositionAndRotation;
                            handJoint.enablePreprocessing = true;
                            handJoint.enableCollision = false;

                            // Swaps the bodies only for an existing kinematic body; the made body
                            // keeps the default order.
                            if (rigidbodyToUse.isKinematic && !bMadeObject)
                            {
                                handJoint.swapBodies = true;
                            }
                            else
                            {
                                handJoint.swapBodies = false;
                            }

                            // The anchor is anchorTransform's local position, used as a point in
                            // this object's local space.
                            handJoint.anchor = anchorTransform.localPosition;

                            // Until the delayed coroutine runs, the joint keeps Unity's default
                            // break force and torque, which are infinite.
                            if (rigidbodyToUse.isKinematic)
                            {
                                StartCoroutine(SetBreakForce(handJoint, StaticBreakForce));
                            }
                            else
                            {
                                StartCoroutine(SetBreakForce(handJoint, DynamicBreakForce));
                            }

                            grabbingObject = attemptGrabObject.gameObject;
                            grabbingEasyGrab = grabbingObject.GetComponentElseParent<IModEasyPlayerGrab>();

                            // Tell client objects that we're hand joint'ing to something
                            bIsGrabbing = true;

                            if (networkObject != null)
                            {
                                if (networkObject.IsServer())
                                {
                                    networkObject.SendRPC(RPC_CLIENT_SET_IS_GRABBING, true, HawkNetworking.RPCRecievers.All, HawkNetworking.HawkNetworkManager.DefaultInstance.GetTimestep(), bIsGrabbing);
                                }
                            }

                            // A given point becomes the connected anchor in the target body's
                            // local space. Otherwise Unity computes it from the current poses.
                            if (localPositionToGrab != null)
                            {
                                handJoint.autoConfigureConnectedAnchor = false;
                                handJoint.connectedAnchor = (Vector3)localPositionToGrab;
                            }
                            else
                            {
                                handJoint.autoConfigureConnectedAnchor = true;
                            }

                            handJoint.connectedBody = rigidbodyToUse;

                            // Try not to mangle people in a ragdoll
                            if (IsGrabbingNonPlayerMoveable() || IsGrabbingPlayer())
                            {
                                handJoint.angularXMotion = ConfigurableJointMotion.Free;
                                handJoint.angularYMotion = ConfigurableJointMotion.Free;
                                handJoint.angularZMotion = ConfigurableJointMotion.Free;
                            }
                            else
                            {
                                handJoint.angularXMotion = ConfigurableJointMotion.Locked;
                                handJoint.angularYMotion = ConfigurableJointMotion.Locked;
                                handJoint.angularZMotion = ConfigurableJointMotion.Locked;

                                SoftJointLimit angularLimit = handJoint.lowAngularXLimit;
                                angularLimit.limit = 3f;

                                handJoint.lowAngularXLimit = angularLimit;
                                handJoint.highAngularXLimit = angularLimit;
                                handJoint.angularYLimit = angularLimit;
                                handJoint.angularZLimit = angularLimit;
                            }

                            WorldDynamicObject worldDynamicObject = attemptGrabObject.GetComponentElseParent<WorldDynamicObject>();
                            if (worldDynamicObject)
                            {
                                // OnUngrabGameObject removes this subscription.
                                worldDynamicObject.onReplacement += OnGrabbingObjectReplacement;
                            }


                            OnObjectGrabbed(grabbingObject);

                            // If a callback releases or changes the held object, the loop stops
                            // and the remaining callbacks are skipped.
                            GameObject grabbing = grabbingObject;

                            // Mod callbacks
                            for (int i = 0; i < grabInteractCache.Count; i++)
                            {
                                IModGrabbable grab = grabInteractCache[i];
                                if (grab != null)
                                {
                                    if (grab is IGrabInteract grabInteract)
                                    {
                                        grabInteract.OnPlayerArmGrab(playerCharacter, this);
                                    }
                                    else if (grab is IModGrabInteract modGrabInteract)
                                    {
                                        modGrabInteract.OnPlayerArmGrab(playerCharacter.GetModPlayerCharacter(), modHandJoint);
                                    }
                                }

                                // Cancel on-going function if they reroute players hand, etc
                                if (grabbing != grabbingObject)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Static, so every hand instance shares this list.
    /// </summary>
    private static readonly List<Collider> GrabbingColliderCache = new List<Collider>();

    /// <summary>
    /// Turns off collision for every pair of an upper-arm collider and a collider under the held
    /// object. For example, 3 arm colliders and 4 object colliders make 12 pairs.
    /// </summary>
    private void OnObjectGrabbed(GameObject grabbingObject)
    {
        GrabbingColliderCache.Clear();
        grabbingObject.GetComponentsInChildren(GrabbingColliderCache);
        SetIgnoreUpperArmColliders(true, GrabbingColliderCache);

        onGrabbed?.Invoke(grabbingObject);
        onGrabbingChanged?.Invoke(this, true);
    }

    /// <summary>
    /// Same pairwise loop as the List overload, taking an array.
    /// </summary>
    public void SetIgnoreUpperArmColliders(bool bIgnore, Collider[] colliders )
    {
        for (int i = 0; i < upperArmColliders.Length; i++)
        {
            for (int j = 0; j < colliders.Length; j++)
            {
                Physics.IgnoreCollision(upperArmColliders[i], colliders[j], bIgnore);
            }
        }
    }

    public void SetIgnoreUpperArmColliders(bool bIgnore, List<Collider> colliders)
    {
        for (int i = 0; i < upperArmColliders.Length; i++)
        {
            for (int j = 0; j < colliders.Count; j++)
            {
                Physics.IgnoreCollision(upperArmColliders[i], colliders[j], bIgnore);
            }
        }
    }

    private void OnGrabbingObjectDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        ForceUngrab();
    }

    /// <summary>
    /// The joint may be destroyed during the 0.7 s wait, so it is checked before use.
    /// </summary>
    private IEnumerator SetBreakForce(Joint joint, float breakForce)
    {
        yield return new WaitForSeconds(0.7f);
        if (joint)
        {
            joint.breakForce = breakForce;
            joint.breakTorque = breakForce;
        }
    }

    /// <summary>
    /// Unity calls this when a joint on this object breaks, and then destroys that joint. It
    /// updates the cooldown and usually runs the ungrab bookkeeping.
    /// </summary>
    private void OnJointBreak(float breakForce)
    {
        time = Time.time;

        // If we're not breaking from a OnUngrabObject action, ungrab!
        if (handJoint && previousGrabbingObject != handJoint.connectedBody)
        {
            OnUngrabGameObject();
        }
    }

    /// <summary>
    /// Clears the grab flags, tells clients, and destroys any made body. It unsubscribes from the
    /// held object and schedules collision restore. Then it moves grabbingObject into
    /// previousGrabbingObject, runs the release callbacks and finally raises the listener events.
    /// It does not touch handJoint; its callers handle that.
    /// </summary>
    private void OnUngrabGameObject()
    {
        time = Time.time;

        bIsGrabbing = bIsGrabbingStatic = false;
        grabbingOverride = null;

        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_SET_IS_GRABBING, true, HawkNetworking.RPCRecievers.All, HawkNetworking.HawkNetworkManager.DefaultInstance.GetTimestep(), bIsGrabbing);
            }
        }

        if (grabbingMadeObject)
        {
            Destroy(grabbingMadeObject);
            grabbingMadeObject = null;
        }

        if (grabbingObject)
        {
            WorldDynamicObject worldDynamicObject = grabbingObject.GetComponentElseParent<WorldDynamicObject>();
            if (worldDynamicObject)
            {
                worldDynamicObject.onReplacement -= OnGrabbingObjectReplacement;
            }
            HawkNetworkBehaviour networkBehaviour = grabbingObject.GetComponentElseParent<HawkNetworkBehaviour>();
            if (networkBehaviour)
            {
                networkBehaviour.onDestroy.RemoveCallback(OnGrabbingObjectDestroyed);
            }

            // Ungrab collisions (weird jank UnityPhysics parenting stuff)
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(BreakJointPreventGrabbingGrabbed(grabbingObject));
            }

            previousGrabbingObject = grabbingObject;
            grabbingObject = null;
            grabbingEasyGrab = null;

            // Mod callbacks
            UpdateGrabInteractCache(previousGrabbingObject);
            foreach (IModGrabbable grab in grabInteractCache)
            {
                if (grab != null)
                {
                    if (grab is IGrabInteract grabInteract)
                    {
                        grabInteract.OnPlayerArmRelease(playerCharacter, this);
                    }
                    else if (grab is IModGrabInteract modGrabInteract)
                    {
                        modGrabInteract.OnPlayerArmRelease(playerCharacter.GetModPlayerCharacter(), modHandJoint);
                    }
                }
            }


            onUngrabbed?.Invoke(previousGrabbingObject);
            onGrabbingChanged?.Invoke(this, false);
        }
    }

    /// <summary>
    /// After one fixed step, if still holding and the replacement is server-owned, the hand grabs
    /// its counterpart. If the held object itself had a WorldDynamicObject, that is the
    /// replacement's root. Otherwise it is the first descendant with the same name. Forcing skips
    /// the cooldown that the implicit release in ForceGrab would set.
    /// </summary>
    private void OnGrabbingObjectReplacement(HawkNetworkObject replacementObject)
    {
        StartCoroutine(RegrabReplacement());
        IEnumerator RegrabReplacement() {
            yield return new WaitForFixedUpdate();

            if (handJoint && replacementObject != null)
            {
                if (replacementObject.IsServer())
                {
                    HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
                    if (networkBehaviour != null)
                    {
                        // Matching by name takes the first Transform in hierarchy order, so
                        // duplicate names resolve to the earliest one.
                        string name = grabbingObject.name;
                        bool bHasWorldDynamicObject = grabbingObject.GetComponent<WorldDynamicObject>();

                        GameObject joinInto = null;
                        if (!bHasWorldDynamicObject)
                        {
                            foreach (Transform transform in networkBehaviour.GetComponentsInChildren<Transform>())
                            {
                                if (transform.gameObject.name == name)
                                {
                                    joinInto = transform.gameObject;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            joinInto = networkBehaviour.gameObject;
                        }

                        if (joinInto)
                        {
                            ForceGrab(joinInto, null, true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Releasing here runs the release callbacks and removes subscriptions on the held object
    /// before this hand goes away.
    /// </summary>
    private void OnDestroy()
    {
        ForceUngrab();

        if (playerCharacter)
        {
            playerCharacter.onPlayerControllerAssigned -= OnPlayerControllerAssigned;
        }
    }

    public bool IsPointing()
    {
        return bIsPointing;
    }

    public bool IsGrabbing()
    {
        return bIsGrabbing;
    }

    public bool IsGrabbingStaticObject()
    {
        return bIsGrabbingStatic;
    }

    /// <summary>
    /// An IHandJointOverride on the held object decides alone. Otherwise the answer is true for
    /// static grabs or vehicles.
    /// </summary>
    public bool IsGrabbingNonPlayerMoveable()
    {
        if (grabbingOverride != null)
        {
            return grabbingOverride.IsPlayerNonMoveable();
        }
        else
        {
            return bIsGrabbingStatic || IsGrabbingVehicle();
        }
    }

    /// <summary>
    /// Needs the server-side joint. On clients handJoint is never created, so this returns false
    /// even when bIsGrabbing is true.
    /// </summary>
    public bool IsGrabbingObject()
    {
        return IsGrabbing() && handJoint && handJoint.connectedBody;
    }

    public bool IsGrabbingVehicle()
    {
        if (IsGrabbingObject())
        {
            if (handJoint.connectedBody.GetComponentInParent<PlayerVehicle>())
            {
                return true;
            }
        }
        return false;
    }

    public bool IsGrabbingPlayer()
    {
        // A player counts as grabbed if a PlayerBody is on the connected body or any of its
        // parents.
        return IsGrabbingObject() && handJoint.connectedBody.GetComponentInParent<PlayerBody>() != null;
    }

    public PlayerBody GetGrabbingPlayer()
    {
        if (IsGrabbingObject())
        {
            return handJoint.connectedBody.GetComponentInParent<PlayerBody>();
        }
        return null;
    }

    public GameObject GetGrabbingObject()
    {
        return grabbingObject;
    }

    public IModEasyPlayerGrab GetGrabbingEasy()
    {
        return grabbingEasyGrab;
    }

    public RagdollUpperArm GetRagdollUpperArm()
    {
        return upperArm;
    }

    public PlayerCharacter GetPlayerCharacter()
    {
        return playerCharacter;
    }

    public void SetIsAllowedToGrab(bool bIsAllowedToGrab)
    {
        this.bIsAllowedToGrab = bIsAllowedToGrab;
        if (!bIsAllowedToGrab)
        {
            ForceUngrab();
        }
    }

    /// <summary>
    /// SetPointing(false) runs before the flag is cleared. Otherwise the new false value would make
    /// that non-forced call return early.
    /// </summary>
    public void SetIsAllowedToPoint(bool bIsAllowedToPoint)
    {
        if (!bIsAllowedToPoint)
        {
            SetPointing(false);
        }
        this.bIsAllowedToPoint = bIsAllowedToPoint;
    }

    /// <summary>
    /// Applies the mass to every RagdollPart under the upper arm.
    /// </summary>
    public void SetMass(float mass)
    {
        RagdollPart[] ragdollParts = upperArm.GetComponentsInChildren<RagdollPart>();
        foreach (RagdollPart ragdollPart in ragdollParts)
        {
            ragdollPart.SetMass(mass);
        }
    }

    public void DefaultMass()
    {
        RagdollPart[] ragdollParts = upperArm.GetComponentsInChildren<RagdollPart>();
        foreach (RagdollPart ragdollPart in ragdollParts)
        {
            ragdollPart.DefaultMass();
        }
    }

    public Rigidbody GetGrabbingObjectRigidbody()
    {
        if (handJoint)
        {
            return handJoint.connectedBody;
        }
        return null;
    }

    public ModRagdollHandJoint GetModRagdollHandJoint()
    {
        return modHandJoint;
    }

    /// <summary>
    /// True when value is the held object. If the held object has a HawkNetworkBehaviour, value may
    /// be anywhere under that behaviour's hierarchy. Otherwise value may be anywhere under any
    /// Rigidbody below the held object. Example: holding a car's door whose behaviour sits on the
    /// car root, passing a wheel of that car returns true.
    /// </summary>
    public bool IsGrabbingObject(GameObject value)
    {
        if (!grabbingObject)
        {
            return false;
        }

        if (grabbingObject == value)
        {
            return true;
        }

        HawkNetworkBehaviour parentBehaviour = grabbingObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (parentBehaviour)
        {
            foreach (Transform transform in parentBehaviour.GetComponentsInChildren<Transform>())
            {
                if (transform.gameObject == value)
                {
                    return true;
                }
            }
            return false;
        }
        else
        {
            Rigidbody[] rigidbodies = grabbingObject.GetComponentsInChildren<Rigidbody>();
            foreach (var rigidbody in rigidbodies)
            {
                if (rigidbody && value)
                {
                    foreach (Transform transform in rigidbody.GetComponentsInChildren<Transform>())
                    {
                        if (transform == value.transform)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }


    /// <summary>
    /// Uses the object's own components. Only if there are none does it fall back to the parent
    /// chain, including inactive components.
    /// </summary>
    private void UpdateGrabInteractCache(GameObject grabbingObject)
    {
        grabInteractCache.Clear();
        grabbingObject.GetComponents(grabInteractCache);
        if (grabInteractCache.Count == 0)
        {
            grabbingObject.GetComponentsInParent(true, grabInteractCache);
        }
    }

    /// <summary>
    /// Reads the timestep first, then the flag, matching the order of the server's SendRPC
    /// arguments.
    /// </summary>
    private void ClientSetIsGrabbing(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();
        if (timestep < grabbingTimestep)
        {
            return;
        }

        bIsGrabbing = reader.ReadBoolean();
    }

    /// <summary>
    /// Editor view of the two search radii: magenta for grab, green for easy grab.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (anchorTransform)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawWireSphere(anchorTransform.position, HandRadius);

            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(anchorTransform.position, EasyHandRadius);
        }
    }

    public Transform GetAnchorTransform()
    {
        return anchorTransform;
    }
}
