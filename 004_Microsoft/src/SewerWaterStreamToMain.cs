/*
 * Carries players and dynamic objects that touch this trigger along a fixed chain of nodes, then
 * removes them at the far end. OnTriggerEnter picks each new eligible behaviour and starts one
 * UpdateBehaviour coroutine for it. That coroutine prepares the body: for players it blocks
 * respawn, ragdolls the character and swaps its animation, and for every body it turns colliders
 * into triggers. It then drags the body behind a kinematic anchor from node to node, and finally
 * calls Exit. On the server, Exit deactivates the object and sends an RPC, so clients play the
 * pipe sound at the last node and the owning player enters transitionDoor.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SewerWaterStreamToMain : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float streamSpeed = 6.0f;
    /// <summary>
    /// Ordered path; the body travels from the node chosen by GetClosestNodeIndex to the last
    /// element. Each element also carries an optional camera focus and a dot threshold.
    /// </summary>
    [SerializeField]
    private SewerWaterStreamToMainNode[] nodes;
    [SerializeField]
    [EventRef]
    private string itemEnterSoundOneShot = "event:/Objects/Sewer/Objects_Sewer_Pipe_Enter_Item";
    [SerializeField]
    [EventRef]
    private string playerEnterSoundOneShot = "event:/Objects/Sewer/Objects_Sewer_Pipe_Enter";
    [SerializeField]
    private RuntimeAnimatorController playerOverrideController;
    [SerializeField]
    private TransitionDoor transitionDoor;

    /// <summary>
    /// Behaviours with a coroutine running; it stops the same object from being captured twice
    /// while in transit. It is created on first use.
    /// </summary>
    private HashSet<HawkNetworkBehaviour> activeBehaviours;

    private WaitForFixedUpdate fixedUpdate;

    private byte RPC_CLIENT_PLAY_ITEM_ENTER;
    private byte RPC_CLIENT_PLAY_PLAYER_ENTER;

    /// <summary>
    /// Shared static buffer, reused by every collider lookup to avoid allocating a new list each
    /// time.
    /// </summary>
    private static List<Collider> CachedColliders = new List<Collider>();

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_ITEM_ENTER = networkObject.RegisterRPC(ClientPlayItemEnter, RPCValidateMask.Server);
        RPC_CLIENT_PLAY_PLAYER_ENTER = networkObject.RegisterRPC(ClientPlayPlayerEnter, RPCValidateMask.Server);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

    }

    private void OnTriggerEnter(Collider other)
    {
        // Don't worry about triggers
        if (other.isTrigger)
        {
            return;
        }

        HawkNetworkBehaviour networkBehaviour = other.GetComponentInParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            // Lazily created, so a stream that nothing ever enters allocates no set.
            activeBehaviours ??= new HashSet<HawkNetworkBehaviour>();

            // Objects carrying a SewerWaterStreamToMainLock, which is added once the anchor is
            // attached, are not captured again.
            if (!activeBehaviours.Contains(networkBehaviour) && !networkBehaviour.GetComponentInParent<SewerWaterStreamToMainLock>())
            {
                if (networkBehaviour is DynamicObject || networkBehaviour is PlayerCharacter)
                {
                    activeBehaviours.Add(networkBehaviour);
                    StartCoroutine(UpdateBehaviour(networkBehaviour));
                }
            }
        }
    }

    private IEnumerator UpdateBehaviour(HawkNetworkBehaviour networkBehaviour)
    {
        // Shared by all running coroutines of this component.
        fixedUpdate ??= new WaitForFixedUpdate();

        // Without a rigidbody none of the steps below run, and the behaviour is removed from
        // activeBehaviours straight away.
        Rigidbody networkBehaviourRigidbody = networkBehaviour.GetComponentInChildren<Rigidbody>();
        
        if (networkBehaviourRigidbody)
        {
            PlayerController playerController = null;

            // Collider search root and moved rigidbody default to the behaviour itself; for
            // players both are replaced by the body and its head.
            Transform colliderContainer = networkBehaviour.transform;
            PlayerCharacter character = networkBehaviour.GetComponent<PlayerCharacter>();
            if (character && character.GetPlayerController())
            {
                playerController = character.GetPlayerController();
                // Respawn is blocked with this component as the key and allowed again after the
                // trip.
                playerController.SetAllowedToRespawn(this, false);

                PlayerBody body = character.GetPlayerBody();
                if (body)
                {
                    colliderContainer = body.transform;

                    // Added to the body object, which then still has a non-zero-size collider
                    // while it travels.
                    SphereCollider bodyCollider = body.gameObject.AddComponent<SphereCollider>();
                    bodyCollider.radius = 0.01f; // 0 radius bodies are ignored

                    body.ForceLetGoEverything();

                    networkBehaviourRigidbody = body.GetHead().GetComponent<Rigidbody>();
                }

                PlayerCharacterInput playerCharacterInput = networkBehaviour.GetComponent<PlayerCharacterInput>();
                if (playerCharacterInput)
                {
                    playerCharacterInput.DisableControls(character.GetPlayerController());
                    playerCharacterInput.ResetControls(character.GetPlayerController());
                }

                RagdollController ragdollController = networkBehaviour.GetComponent<RagdollController>();
                if (ragdollController)
                {
                    ragdollController.Wakeup();
                }

                PlayerCharacterAnimController playerCharacterAnimController = character.GetPlayerCharacterAnimController();
                if (playerCharacterAnimController)
                {
                    // Plays the override controller as an emote with EmoteType.None.
                    playerCharacterAnimController.PlayEmote(EmoteType.None, playerOverrideController, false);
                }

                if (ragdollController)
                {
                    // Called after Wakeup, so the ragdoll is awake when its state is locked.
                    ragdollController.LockRagdollState();
                }
            }

            // Turn off all the colliders until inside the wall, that way they dont hit anything halfway through
            CachedColliders.Clear();
            // The true argument includes inactive children. Existing triggers are disabled and
            // solid colliders become triggers, so the body passes through geometry but raises no
            // trigger events of its own.
            colliderContainer.GetComponentsInChildren(true, CachedColliders);
            foreach (Collider collider in CachedColliders)
            {
                if (collider.isTrigger)
                {
                    collider.enabled = false;
                }
                else
                {
                    collider.isTrigger = true;
                }
            }

            // nodeIndex is where travel starts and currentIndex is the nearest node, used only for
            // the first camera focus.
            if (GetClosestNodeIndex(networkBehaviourRigidbody.position, out int nodeIndex, out int currentIndex))
            {
                // Create a anchor which so we can attach physics to it
                GameObject anchor = new GameObject("Anchor");
                // The anchor is parented to the stream object, so it is removed along with it.
                anchor.transform.parent = transform;
                anchor.transform.SetPositionAndRotation(networkBehaviourRigidbody.position, networkBehaviourRigidbody.rotation);

                Rigidbody anchorRigidbody = anchor.AddComponent<Rigidbody>();
                // Kinematic, so only MovePosition moves it; the joint locks all three linear axes,
                // and the body follows the anchor's position while still free to rotate, damped by
                // the higher angular drag.
                anchorRigidbody.isKinematic = true;

                // Anchor to the target
                networkBehaviourRigidbody.angularDrag = 3.0f;
                ConfigurableJoint joint = anchorRigidbody.gameObject.AddComponent<ConfigurableJoint>();
                joint.xMotion = ConfigurableJointMotion.Locked;
                joint.yMotion = ConfigurableJointMotion.Locked;
                joint.zMotion = ConfigurableJointMotion.Locked;
                joint.connectedBody = networkBehaviourRigidbody;

                // Marks the object so OnTriggerEnter ignores it from now on.
                networkBehaviour.gameObject.AddComponent<SewerWaterStreamToMainLock>();

                if (nodes[currentIndex].cameraFocus && playerController)
                {
                    playerController.SetOwnerCameraFocus(nodes[currentIndex].cameraFocus);
                }

                // Continues from the chosen start node to the last one; nodes with no transform
                // are skipped.
                for (; nodeIndex < nodes.Length; ++nodeIndex)
                {
                    SewerWaterStreamToMainNode targetNode = nodes[nodeIndex];
                    if (targetNode.node)
                    {
                        Vector3 direction;

                        do
                        {
                            yield return fixedUpdate;

                            direction = targetNode.node.position - anchorRigidbody.position;

                            Vector3 position = anchorRigidbody.position;

                            // The anchor moves a fixed step each physics tick. With streamSpeed 6
                            // and a fixedDeltaTime of 0.02 that is 0.12 m per step.
                            float finalSpeed = streamSpeed * Time.fixedDeltaTime;
                            position += direction.normalized * finalSpeed;

                            anchorRigidbody.MovePosition(position);

                        }
                        while (direction.sqrMagnitude > 0.100f);

                        // Another node available
                        if (targetNode.cameraFocus && playerController)
                        {
                            playerController.SetOwnerCameraFocus(targetNode.cameraFocus);
                        }
                    }
                }

                // Destroy any leftover anchors
                if (anchor)
                {
                    // Destroying the anchor also removes its joint, which releases the body.
                    Destroy(anchor);
                }
            }

            // Release the body
            if (playerController)
            {
                playerController.SetAllowedToRespawn(this, true);
            }

            // Exit checks
            if (networkBehaviour)
            {
                // The null check skips Exit for behaviours destroyed during the trip.
                Exit(networkBehaviour);
            }
        }

        // Remove from active behviours
        activeBehaviours.Remove(networkBehaviour);
    }

    /// <summary>
    /// Server-side end of a trip. Players get RPC_CLIENT_PLAY_PLAYER_ENTER with their network ID.
    /// Dynamic objects are vanished and, unless they carry a DestroyAfter, their asset ID is queued
    /// in SewerWaterStreamToMainObjectHolder and the item sound RPC is sent. Both cases end with
    /// the object deactivated, except the DestroyAfter return.
    /// </summary>
    private void Exit(HawkNetworkBehaviour networkBehaviour)
    {
        // Safe check server state and components before massively deleting stuff lol..
        if (!networkBehaviour.gameObject.activeInHierarchy)
        {
            return;
        }

        if (networkObject is null || !networkObject.IsServer())
        {
            return;
        }

        if (networkBehaviour is PlayerCharacter)
        {
            PlayerCharacter character = networkBehaviour as PlayerCharacter;
            networkObject.SendRPC(RPC_CLIENT_PLAY_PLAYER_ENTER, RPCRecievers.All, character.networkObject.GetNetworkID());
            
        }
        else if(networkBehaviour is DynamicObject)
        {
            VanishComponent.VanishAndDestroy(networkBehaviour.gameObject);

            // We don't care about objects w/destoy after
            if (networkBehaviour.GetComponentInChildren<DestroyAfter>())
            {
                return;
            }

            if (UnitySingleton<SewerWaterStreamToMainObjectHolder>.Instance)
            {
                UnitySingleton<SewerWaterStreamToMainObjectHolder>.GetRawInstance().AddAwaitingPrefab(networkBehaviour.GetAssetId());
            }

            networkObject.SendRPC(RPC_CLIENT_PLAY_ITEM_ENTER, RPCRecievers.All);
        }

        networkBehaviour.gameObject.SetActive(false);
    }

    /// <summary>
    /// Finds the node nearest to position by squared distance, then moves the start one node ahead
    /// if the body is already past it. That happens when the cosine between the segment to the next
    /// node and the direction from the node to the body reaches that node's dot value. For example,
    /// with dot 0 any body on the forward side of node i starts at i + 1. With an empty array, the
    /// loop and the look-ahead are skipped and false is returned.
    /// </summary>
    private bool GetClosestNodeIndex(Vector3 position, out int index, out int currentIndex)
    {
        float shortestDistance = float.MaxValue;
        index = 0;

        for (int i = 0; i < nodes.Length; ++i)
        {
            Vector3 distance = nodes[i].node.position - position;
            float shortestDistanceCache = distance.sqrMagnitude;

            if (shortestDistance > shortestDistanceCache)
            {
                shortestDistance = shortestDistanceCache;
                index = i;
            }
        }

        currentIndex = index;

        if (index < nodes.Length - 1)
        {
            // Check if we should enter the next node, this value is different for every element
            Vector3 direction = nodes[index + 1].node.position - nodes[index].node.position;
            Vector3 toPosition = position - nodes[index].node.position;

            if (Vector3.Dot(direction.normalized, toPosition.normalized) >= nodes[index].dot)
            {
                index++;
            }
        }

        return nodes != null && nodes.Length != 0;
    }

    private void ClientPlayPlayerEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        // The sound plays at the last node, the pipe exit, whatever the body's position.
        if (!string.IsNullOrEmpty(playerEnterSoundOneShot) && nodes != null && nodes.Length != 0 && nodes[nodes.Length - 1].node)
        {
            RuntimeManager.PlayOneShot(playerEnterSoundOneShot, nodes[nodes.Length - 1].node.position);
        }

        // The network ID is read after the sound, and only the client that owns this character
        // sends it through the transition door.
        PlayerCharacter character = GameInstance.Instance.GetPlayerCharacterByNetworkID(reader.ReadUInt32());
        
        if (character && character.networkObject.IsOwner() && character.GetPlayerController())
        {
            transitionDoor.RequestEnter(character.GetPlayerController());
        }
    }

    private void ClientPlayItemEnter(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(itemEnterSoundOneShot) && nodes != null && nodes.Length != 0 && nodes[nodes.Length - 1].node)
        {
            RuntimeManager.PlayOneShot(itemEnterSoundOneShot, nodes[nodes.Length - 1].node.position);
        }
    }

    private void OnDrawGizmos()
    {
        if (nodes != null && nodes.Length > 1)
        {
            Gizmos.color = Color.yellow;
            // Draws a sphere per node and a line to the next one, plus two lines turned about the
            // up axis by (1 - dot) × 90 degrees each way from the segment direction. For example,
            // dot 0.5 gives ±45 degrees.
            for (int i = 0; i < nodes.Length - 1; ++i)
            {
                if (nodes[i].node && nodes[i + 1].node)
                {
                    Gizmos.DrawSphere(nodes[i].node.position, 0.5f);
                    Gizmos.DrawLine(nodes[i].node.position, nodes[i + 1].node.position);

                    Gizmos.DrawLine(nodes[i].node.position, nodes[i].node.position + (Quaternion.AngleAxis((1.0f - nodes[i].dot) * 90.0f, Vector3.up) * (nodes[i + 1].node.position - nodes[i].node.position).normalized));
                    Gizmos.DrawLine(nodes[i].node.position, nodes[i].node.position + (Quaternion.AngleAxis((1.0f - nodes[i].dot) * -90.0f, Vector3.up) * (nodes[i + 1].node.position - nodes[i].node.position).normalized));
                }
            }

            if (nodes[nodes.Length - 1].node)
            {
                Gizmos.DrawSphere(nodes[nodes.Length - 1].node.position, 0.5f);
            }
        }
    }
}
