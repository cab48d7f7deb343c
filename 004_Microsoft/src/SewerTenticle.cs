/*
 * Drives a networked sewer tentacle that pops up near players, grabs a nearby object or player and
 * either kills it or releases it. The server owns all decisions. ServerUpdate_ShouldShowing runs
 * while players are in the show area and randomly times when the tentacle is shown. While shown,
 * it polls UpdateTarget and fires an attack RPC when something is in range. Animation events
 * (AnimationEvent_GrabPlayer, AnimationEvent_KillPlayer, AnimationEvent_OnHidden) then do the
 * grab, the kill and the cleanup on the server. Clients only mirror visibility, the attack trigger
 * and the grab sound through three RPCs.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SewerTenticle : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC ids assigned in RegisterRPCs; the server sends them and ClientSetVisible,
    /// ClientTriggerAttack and ClientGrabbedObject handle them on every peer.
    /// </summary>
    private byte RPC_CLIENT_SET_VISIBLE, RPC_CLIENT_TRIGGER_ATTACK, RPC_CLIENT_GRABBED_OBJECT;

    /// <summary>
    /// Raised on the server after a grab has attached a rigidbody, with the grabbed player or
    /// dynamic object.
    /// </summary>
    public Action<HawkNetworkBehaviour> onServerGrabbedObject;

    [SerializeField] private Animator animator;
    [SerializeField] private WobblyPlayerCharacterTriggerNonNetworked showArea;
    [SerializeField] private Transform tenticleGrabTransform;
    [SerializeField] private Transform tenticleTransform, tenticleCheckTranform, tenticleViewTranform;
    [SerializeField] private float tenticleGrabRadius = 2.0f;
    /// <summary>
    /// Range in seconds for the random wait before each show attempt.
    /// </summary>
    [SerializeField] private float minPotentialShowSeconds = 30.0f, maxPotentialShowSeconds = 60.0f;
    /// <summary>
    /// Range in seconds for how long one show lasts before the tentacle hides itself.
    /// </summary>
    [SerializeField] private float showForMin = 5.0f, showForMax = 20.0f;
    /// <summary>
    /// When true, the first wait after players arrive is shortened by a random head start, so the
    /// tentacle can appear almost at once.
    /// </summary>
    [SerializeField] private bool bPotentialToQuicklyShowWhenNearBy = true;
    [SerializeField, EventRef] private string grabbingPlayerSound = "event:/Objects/Sewer/Objects_Sewer_Tentacle_GrabPlayer";

    private Coroutine serverUpdate_ShouldShowingCoroutine;
    /// <summary>
    /// Mirrors the last visibility RPC received. It is written only in ClientSetVisible, so the
    /// server sees it change only once its own RPC arrives.
    /// </summary>
    private bool bVisible;
    /// <summary>
    /// Set when an attack RPC is sent and cleared at the start of each grab, so at most one attack
    /// is triggered per grab.
    /// </summary>
    private bool bTriggeredAttack;

    /// <summary>
    /// Extra server conditions queried by ServerSetTenticleVisible before a show or hide RPC is
    /// sent.
    /// </summary>
    public HawkFuncBool isServerAllowedToShow = new HawkFuncBool();
    public HawkFuncBool isServerAllowedToHide = new HawkFuncBool();

    /// <summary>
    /// Server-only grab state. holdingOnBehaviour is the captured player or object,
    /// holdingRigidbody is a kinematic anchor and holdingJoint ties the captured rigidbody to it.
    /// All three are cleared together by UngrabPreviousObject.
    /// </summary>
    private HawkNetworkBehaviour holdingOnBehaviour;
    private Rigidbody holdingRigidbody;
    private FixedJoint holdingJoint;
    private Coroutine holdingCoroutine, tenticleLookingCoroutine;

    /// <summary>
    /// Result of the last UpdateTarget call, or null when nothing qualifies.
    /// </summary>
    private Transform targetTransform;
    private int lookingForMask, wallsMask;

    protected override void Awake()
    {
        base.Awake();
        // Evaluates the animator once at zero delta so the initial animation state applies before
        // the first frame.
        animator.Update(0);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_VISIBLE = networkObject.RegisterRPC(ClientSetVisible);
        RPC_CLIENT_TRIGGER_ATTACK = networkObject.RegisterRPC(ClientTriggerAttack);
        RPC_CLIENT_GRABBED_OBJECT = networkObject.RegisterRPC(ClientGrabbedObject);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            if (showArea)
            {
                // The first-enter event won't fire for players already inside when the server
                // starts, so the handler is called by hand with the first overlapping player.
                if (showArea.ContainsPlayers())
                    OnServerFirstPlayerEnter_ShowArea(showArea.GetOverlappingPlayers()[0]);

                showArea.onServerFirstPlayerEnter += OnServerFirstPlayerEnter_ShowArea;
                showArea.onServerLastPlayerExit += OnServerLastPlayerExit_ShowArea;
            }
        }

        // Masks are built on every peer, but only server code paths run UpdateTarget.
        lookingForMask = LayerMask.GetMask("DynamicObject", "Ragdoll");
        wallsMask = LayerMask.GetMask("Building", "World");
    }

    private void OnServerFirstPlayerEnter_ShowArea(PlayerCharacter playerCharacter)
    {
        // Restarting rather than reusing the coroutine gives every new group of players a fresh
        // random timer.
        if (serverUpdate_ShouldShowingCoroutine != null)
            StopCoroutine(serverUpdate_ShouldShowingCoroutine);

        serverUpdate_ShouldShowingCoroutine = StartCoroutine(ServerUpdate_ShouldShowing());
    }

    private void OnServerLastPlayerExit_ShowArea(PlayerCharacter playerCharacter)
    {
        if (serverUpdate_ShouldShowingCoroutine != null)
            StopCoroutine(serverUpdate_ShouldShowingCoroutine);

        // Stopping the coroutine alone would leave a shown tentacle up, so it is hidden
        // explicitly; the hide still needs isServerAllowedToHide to agree.
        ServerSetTenticleVisible(false);
    }

    /// <summary>
    /// Server-only coroutine that turns the tentacle about its vertical axis toward the current
    /// target. The target is refreshed every 0.1 seconds; the rotation is applied every frame.
    /// </summary>
    private IEnumerator UpdateTenticleLooking()
    {
        float timeSinceChangedTarget = Time.time;
        // Local copy that shadows the field, so the rotation keeps using the target picked at the
        // last refresh between refreshes.
        Transform targetTransform = null;

        while (true)
        {
            yield return null;

            if (Time.time - timeSinceChangedTarget >= 0.1f)
            {
                timeSinceChangedTarget = Time.time;

                if (!holdingOnBehaviour) // If holding someone, no point noting anything else down.
                {
                    UpdateTarget(false);
                    targetTransform = this.targetTransform;
                }
                else
                {
                    targetTransform = null;
                }
            }

            if (targetTransform)
            {
                // The target is brought into this object's local space, and atan2(x, z) gives the
                // yaw around up. For example, local (1, 0, 1) gives 45 degrees.
                Vector3 direction = transform.InverseTransformPoint(targetTransform.position);
                Quaternion angles = Quaternion.AngleAxis(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, Vector3.up);
                // Quaternion.Slerp clamps its factor to 1, so a factor of 10 sets the rotation
                // straight to the target yaw.
                tenticleTransform.localRotation = Quaternion.Slerp(tenticleTransform.localRotation, angles, 10.0f);
            }
        }
    }

    /// <summary>
    /// Shared by every instance. OverlapSphereNonAlloc fills at most 20 colliders, and any beyond
    /// that are not considered.
    /// </summary>
    private static Collider[] ColliderCache = new Collider[20];

    /// <summary>
    /// Scans the grab sphere for networked world dynamic objects that are in line of sight and not
    /// already captured, and stores the choice in targetTransform. A player ends the search at
    /// once, so a visible player beats any object; among objects only, the last qualifying one
    /// wins. With the flag set, candidates must also lie roughly in front of the view transform.
    /// </summary>
    private void UpdateTarget(bool bCheckIfTenticleAlignsWithTarget)
    {
        int collidersHit = Physics.OverlapSphereNonAlloc(tenticleCheckTranform.position, tenticleGrabRadius, ColliderCache, lookingForMask, QueryTriggerInteraction.Ignore);

        targetTransform = null;
        Vector3 dir = tenticleViewTranform.forward;
        // Both the view direction and the candidate direction are flattened, so the facing test
        // ignores height.
        dir.y = 0;

        for (int i = 0; i < collidersHit; i++)
        {
            Collider collider = ColliderCache[i];

            // Objects holding a SewerTenticleCapturedObjectLock were already grabbed and are never
            // targeted again.
            if (collider.GetComponentInParent<SewerTenticleCapturedObjectLock>())
                continue;

            WorldDynamicObject worldDynamicObject = collider.GetComponentInParent<WorldDynamicObject>();

            if (!worldDynamicObject)
                continue;

            HawkNetworkBehaviour networkBehaviour = collider.GetComponentInParent<HawkNetworkBehaviour>();

            if (!networkBehaviour)
                continue;

            Vector3 worldDir = (collider.transform.position - tenticleViewTranform.position);
            float mag = worldDir.magnitude;
            worldDir.Normalize();
            Vector3 worldDirF = worldDir;
            worldDirF.y = 0;

            if (bCheckIfTenticleAlignsWithTarget)
            {
                if (Vector3.Dot(dir, worldDirF) < 0.5f) // If target object not almost in front of tenticle then no point checking it further.
                    continue;
            }

            // Any Building or World hit between the view point and the collider blocks the
            // candidate.
            if (Physics.Raycast(tenticleViewTranform.position, worldDir, out RaycastHit raycastHit, mag, wallsMask, QueryTriggerInteraction.Ignore))
                continue;

            targetTransform = worldDynamicObject.GetWorldTransform();

            if (networkBehaviour is PlayerCharacter)
                break;
        }
    }

    public void AnimationEvent_StartLooking()
    {
        if (tenticleLookingCoroutine != null)
            StopCoroutine(tenticleLookingCoroutine);

        // Only the server turns the tentacle; clients stop any earlier coroutine and start
        // nothing.
        if (networkObject != null && networkObject.IsServer())
            tenticleLookingCoroutine = StartCoroutine(UpdateTenticleLooking());
    }

    public void AnimationEvent_StopLooking()
    {
        if (tenticleLookingCoroutine != null)
            StopCoroutine(tenticleLookingCoroutine);
    }

    private void AnimationEvent_OnHidden()
    {
        // Runs on every peer. On clients nothing is ever held, so only the server actually kills
        // or releases anything here.
        KillObject();
    }

    /// <summary>
    /// Server-side grab. It releases any previous capture, then takes the best target that is in
    /// front of the tentacle. A player is ragdolled, locked, made to drop what they carry and held
    /// by the body rigidbody; a dynamic object is held by its own rigidbody. The capture is marked
    /// with a lock component, announced to clients and pinned to the grab transform through a fixed
    /// joint on a kinematic anchor.
    /// </summary>
    private void AnimationEvent_GrabPlayer()
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        // Releasing first means a player who is still held is killed at once by
        // UngrabPreviousObject before the new grab.
        UngrabPreviousObject();
        // Re-arms ServerTriggerAttack for the next attack.
        bTriggeredAttack = false;

        if (tenticleGrabTransform && tenticleCheckTranform && tenticleViewTranform)
        {
            UpdateTarget(true);

            if (!targetTransform)
                return;
            HawkNetworkBehaviour networkBehaviour = targetTransform.GetComponentInParent<HawkNetworkBehaviour>();

            DynamicObject dynamicObject = networkBehaviour as DynamicObject;
            PlayerCharacter playerCharacter = networkBehaviour as PlayerCharacter;
            Rigidbody targetRigidbody = null;

            if (playerCharacter)
            {
                holdingOnBehaviour = playerCharacter;
                RagdollController ragdollController = playerCharacter.GetRagdollController();

                if (ragdollController)
                {
                    ragdollController.Ragdoll();
                    ragdollController.LockRagdollState();
                }

                playerCharacter.GetPlayerBody().ForceLetGoEverything();
                targetRigidbody = playerCharacter.GetPlayerBody().GetRigidbody();
            }
            else if (dynamicObject)
            {
                holdingOnBehaviour = dynamicObject;
                targetRigidbody = dynamicObject.GetRigidbody();
            }

            // Stays null if the target is neither a PlayerCharacter nor a DynamicObject, and then
            // no lock or RPC is made.
            if (holdingOnBehaviour)
            {
                holdingOnBehaviour.gameObject.AddComponent<SewerTenticleCapturedObjectLock>();

                if (holdingOnBehaviour.networkObject != null)
                    networkObject.SendRPC(RPC_CLIENT_GRABBED_OBJECT, RPCRecievers.All, holdingOnBehaviour.networkObject.GetNetworkID());
            }

            if (targetRigidbody)
            {
                // Both the transform and the rigidbody position are set, so the body is at the
                // grab point before the joint is made.
                targetRigidbody.transform.position = targetRigidbody.position = tenticleGrabTransform.position;

                // UngrabPreviousObject has just nulled this, so a new anchor is built here on each
                // grab that reaches it.
                if (holdingRigidbody == null)
                {
                    GameObject rigidbodyGO = new GameObject("HoldingGO");
                    rigidbodyGO.transform.parent = this.transform;
                    rigidbodyGO.transform.position = targetRigidbody.position;
                    holdingRigidbody = rigidbodyGO.AddComponent<Rigidbody>();
                    holdingRigidbody.isKinematic = true;
                    holdingJoint = rigidbodyGO.gameObject.AddComponent<FixedJoint>();
                    holdingJoint.connectedBody = targetRigidbody;
                }

                holdingCoroutine = StartCoroutine(HoldingPhysics(holdingRigidbody, tenticleGrabTransform));

                onServerGrabbedObject?.Invoke(holdingOnBehaviour);
            }
        }
    }

    /// <summary>
    /// Every physics step it moves the kinematic anchor to the grab transform with MovePosition,
    /// and the fixed joint drags the captured body along. It runs until UngrabPreviousObject stops
    /// it.
    /// </summary>
    private IEnumerator HoldingPhysics(Rigidbody rigidbody, Transform target)
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

        while (true)
        {
            yield return fixedUpdate;
            rigidbody.MovePosition(target.position);
        }
    }

    private void AnimationEvent_KillPlayer()
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        // Only a held player is killed here; held objects are removed later by
        // AnimationEvent_OnHidden.
        if (!holdingOnBehaviour)
            return;

        PlayerCharacter playerCharacter = holdingOnBehaviour as PlayerCharacter;

        if (playerCharacter)
        {
            KillObject();
        }
    }

    /// <summary>
    /// Vanishes a held dynamic object or kills a held player with a 2.0 argument, then releases the
    /// grab. The release also calls Kill(0.0f) on the same player.
    /// </summary>
    public void KillObject()
    {
        DynamicObject dynamicObject = holdingOnBehaviour as DynamicObject;

        if (dynamicObject)
            VanishComponent.VanishAndDestroy(dynamicObject.gameObject);

        PlayerCharacter playerCharacter = holdingOnBehaviour as PlayerCharacter;
        
        if (playerCharacter)
            playerCharacter.Kill(2.0f);

        UngrabPreviousObject();
    }

    /// <summary>
    /// Destroys the anchor object and joint, kills any held player with Kill(0.0f), clears the held
    /// reference and stops the follow coroutine. It is harmless when nothing is held.
    /// </summary>
    private void UngrabPreviousObject()
    {
        if (holdingRigidbody)
            Destroy(holdingRigidbody.gameObject);

        if (holdingJoint)
            Destroy(holdingJoint);

        holdingRigidbody = null;
        holdingJoint = null;

        if (holdingOnBehaviour)
        {
            PlayerCharacter capturedPlayer = holdingOnBehaviour as PlayerCharacter;

            if (capturedPlayer)
                capturedPlayer.Kill(0.0f);
        }

        holdingOnBehaviour = null;

        if (holdingCoroutine != null)
            StopCoroutine(holdingCoroutine);
    }

    /// <summary>
    /// Server visibility cycle. It waits a random show delay, shows the tentacle, polls for targets
    /// every 0.2 seconds while visible, hides it once its random show time ends or something is
    /// held, then rests before repeating. The rest is 30 seconds if the show timed out and 60 if it
    /// ended early.
    /// </summary>
    private IEnumerator ServerUpdate_ShouldShowing()
    {
        // Backdates the timer by a random amount for the quick first show. For example, with a
        // head start of 45 and a drawn duration of 40, the tentacle shows at once; with 35 and 50,
        // it waits 15 seconds.
        float time = Time.time - UnityEngine.Random.Range(minPotentialShowSeconds, maxPotentialShowSeconds);
        ServerSetTenticleVisible(false);
        // Only the first pass may use the head start; after that the timer is reset to now and the
        // full duration is waited.
        bool bRun = bPotentialToQuicklyShowWhenNearBy;

        while (true)
        {
            float duration = UnityEngine.Random.Range(minPotentialShowSeconds, maxPotentialShowSeconds);

            if (!bRun)
                time = Time.time;

            while (Time.time - time < duration)
                yield return null;

            ServerSetTenticleVisible(true);
            time = Time.time;
            float visibleTime = Time.time + UnityEngine.Random.Range(showForMin, showForMax);

            // Runs until a visibility RPC sets bVisible back to false. A refused hide leaves it
            // running.
            while (bVisible)
            {
                yield return null;

                if (Time.time - time >= 0.2f)
                {
                    time = Time.time;

                    if (!bTriggeredAttack)
                    {
                        UpdateTarget(false);

                        if (targetTransform)
                            ServerTriggerAttack();
                    }
                }
                else if (Time.time > visibleTime || holdingOnBehaviour)
                {
                    ServerSetTenticleVisible(false);
                }
            }

            // A no-op if already hidden, because ServerSetTenticleVisible returns when the state
            // is unchanged.
            ServerSetTenticleVisible(false);

            if (!bVisible)
            {
                if (Time.time > visibleTime)
                    yield return new WaitForSeconds(30);
                else
                    yield return new WaitForSeconds(60);
            }

            bRun = false;
        }
    }

    private void ServerTriggerAttack()
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        if (bTriggeredAttack)
            return;

        bTriggeredAttack = true;
        networkObject.SendRPC(RPC_CLIENT_TRIGGER_ATTACK, RPCRecievers.All);
    }

    /// <summary>
    /// Server-only visibility change, skipped when the state is unchanged or the matching
    /// HawkFuncBool returns false. A show is sent buffered, so peers who join later still see it. A
    /// hide first clears that buffered show and then sends an unbuffered false.
    /// </summary>
    public void ServerSetTenticleVisible(bool bVisible)
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        if (this.bVisible == bVisible)
            return;

        if (bVisible)
        {
            if (!isServerAllowedToShow.Invoke())
                return;

            networkObject.SendRPC(RPC_CLIENT_SET_VISIBLE, true, RPCRecievers.AllBuffered, true);

            return;
        }

        if (!isServerAllowedToHide.Invoke())
            return;

        networkObject.ClearBuffered(RPC_CLIENT_SET_VISIBLE);
        networkObject.SendRPC(RPC_CLIENT_SET_VISIBLE, RPCRecievers.All, false);
    }

    /// <summary>
    /// Looks up the grabbed behaviour by network id on each peer and plays the grab sound attached
    /// to its world transform, but only when it is a player and a sound event is set.
    /// </summary>
    private void ClientGrabbedObject(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();
        HawkNetworkBehaviour networkBehaviour = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID);

        if (networkBehaviour)
        {
            WorldDynamicObject worldDynamicObject = networkBehaviour.GetComponent<WorldDynamicObject>();
            
            if (worldDynamicObject)
            {
                Transform transform = worldDynamicObject.GetWorldTransform();

                if (transform && networkBehaviour is PlayerCharacter && !string.IsNullOrEmpty(grabbingPlayerSound))
                    RuntimeManager.PlayOneShotAttached(grabbingPlayerSound, transform.gameObject);
            }
        }
    }

    private void ClientTriggerAttack(HawkNetReader reader, HawkRPCInfo info)
    {
        if (animator)
            animator.SetTrigger("tAttack");
    }

    private void ClientSetVisible(HawkNetReader reader, HawkRPCInfo info)
    {
        // The only place bVisible is written, on every peer including the server.
        this.bVisible = reader.ReadBoolean();

        if (animator)
            animator.SetBool("bShow", bVisible);
    }

    private void OnDrawGizmosSelected()
    {
        if (tenticleCheckTranform)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(tenticleCheckTranform.position, tenticleGrabRadius);
        }
    }
}
