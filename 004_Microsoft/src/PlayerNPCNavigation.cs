/*
 * Walks an NPC on the server along a chain of navigation nodes by moving its Rigidbody each fixed
 * step. It waits at nodes that ask for it and then picks the next node, reversing at either end
 * when bReverseNavigationWhenFinished is set. Walking pauses while the sibling PlayerNPCDialog is
 * playing, while the overrideAllowedToMove predicate is false, or while an overrideMovement
 * callback claims the step. PlayerNPCNavigationOverrideMovement holds those callbacks; the
 * detection component adds its own at network start.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlayerNPCNavigationOverrideMovement
{
    public void AddCallback(Func<PlayerNPCNavigation, Rigidbody, bool> func)
    {
        funcs.Add(func);
    }

    public void RemoveCallback(Func<PlayerNPCNavigation, Rigidbody, bool> func)
    {
        funcs.RemoveSwapBack(func);
    }

    /// <summary>
    /// Runs the callbacks newest first. The first one that returns true ends the loop, so older
    /// callbacks do not run for that step.
    /// </summary>
    public bool Invoke(PlayerNPCNavigation t, Rigidbody t2)
    {
        // Backwards so that last call is retrieved first
        for (int i = funcs.Count - 1; i >= 0; i--)
        {
            Func<PlayerNPCNavigation, Rigidbody, bool> func = funcs[i];
            if (func(t, t2))
            {
                return true;
            }
        }
        return false;
    }

    public bool HasFuncs()
    {
        return funcs.Count > 0;
    }

    private List<Func<PlayerNPCNavigation, Rigidbody, bool>> funcs = new List<Func<PlayerNPCNavigation, Rigidbody, bool>>();
}

// More of a conveyor belt tool, to move or to stop in its place, regardless if they reached a node
[DisallowMultipleComponent]
[RequireComponent(typeof(HawkTransformSync))]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(PlayerNPCController))]
public class PlayerNPCNavigation : HawkNetworkSubBehaviour
{
    private const float RotationSlerp = 5f;
    /// <summary>
    /// Arrival radius of 0.1 units, kept squared for comparing with sqrMagnitude.
    /// </summary>
    private const float NodeDistanceSqr = 0.1f * 0.1f;

    [SerializeField]
    private bool bReverseNavigationWhenFinished = true;
    [SerializeField]
    private NPCNavigationNodeBase startNode;
    [SerializeField]
    private float movementSpeed = 1f;
    [SerializeField]
    private PredicateComponent overrideAllowedToMove;

    public PlayerNPCNavigationOverrideMovement overrideMovement = new PlayerNPCNavigationOverrideMovement();

    private PlayerNPCController npcController;
    private PlayerNPCDialog npcDialog;
    private Rigidbody rigidbody;
    private NPCNavigationNodeBase currentNode;
    private NPCNavigationWait waitNode;
    /// <summary>
    /// True to walk toward next nodes, false toward previous ones; MoveToNextNode flips it at a
    /// chain end.
    /// </summary>
    private bool bUseNextNode = true;
    /// <summary>
    /// True from arrival until MoveToNextNode picks the next node, which covers any wait.
    /// </summary>
    private bool bReached;
    private NPCAnimation cacheAnimation;

    #region Networking
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        npcController = GetComponent<PlayerNPCController>();
        if (npcController)
        {
            cacheAnimation = npcController.GetPlayerNPCAnimation();
        }

        npcDialog = GetComponent<PlayerNPCDialog>();

        if (startNode)
        {
            // Places the NPC on the start node through the transform before the Rigidbody is
            // cached.
            transform.position = startNode.transform.position;
            currentNode = startNode;
        }
        rigidbody = GetComponent<Rigidbody>();
    }
    #endregion

    private void FixedUpdate()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // If NPC has an interact dialog, dont move, stand still!
        bool bPauseMovement = npcDialog && npcDialog.IsPlayingDialog();

        bPauseMovement |= overrideAllowedToMove && !overrideAllowedToMove.IsTrue();

        bool bOverrided = false;
        if (overrideMovement.HasFuncs())
        {
            // A claiming callback also pauses walking and, further down, stops the turn toward a
            // wait node.
            if (overrideMovement.Invoke(this, rigidbody))
            {
                bOverrided = true;
                bPauseMovement = true;
            }
        }

        // Walk towards next node
        if (!bReached)
        {
            // Walking is reset each step and set again only when the NPC actually moves, so a
            // paused NPC shows as not walking.
            cacheAnimation.bWalking = false;

            if (currentNode && !bPauseMovement)
            {
                Vector3 currentPosition = rigidbody.position;
                Vector3 heading = currentNode.transform.position - currentPosition;
                if (heading.sqrMagnitude <= NodeDistanceSqr)
                {
                    bReached = true;
                    OnReachedNode(currentNode);
                }
                else
                {
                    cacheAnimation.bWalking = true;
                    // Each step has a fixed length: with movementSpeed 1 and a 0.02 s step, the
                    // NPC moves 0.02 units, well inside the 0.1 arrival radius.
                    currentPosition += heading.normalized * Time.fixedDeltaTime * movementSpeed;
                    rigidbody.MovePosition(currentPosition);
                    Quaternion targetRot = Quaternion.LookRotation(heading, Vector3.up);
                    Quaternion currentRot = rigidbody.rotation;
                    // Turns by Time.fixedDeltaTime * 5 of the remaining angle each step.
                    currentRot = Quaternion.Slerp(currentRot, targetRot, Time.fixedDeltaTime * RotationSlerp);
                    rigidbody.MoveRotation(currentRot);
                }
            }

            // The animation is pushed every step while travelling. Once the NPC has arrived it is
            // left alone, so a wait animation stays.
            npcController.SetAnimation(cacheAnimation, true, false);
        }
        // Look towards the node direction when we reached
        else
        {
            // While arrived, turns toward the wait node's own rotation if that node asks for it.
            if (waitNode && waitNode.IsTargetRotation() && !bOverrided)
            {
                Quaternion currentRot = rigidbody.rotation;
                currentRot = Quaternion.Slerp(currentRot, waitNode.transform.rotation, Time.fixedDeltaTime * RotationSlerp);
                rigidbody.MoveRotation(currentRot);
            }
        }
    }

    private void OnReachedNode(NPCNavigationNodeBase node)
    {
        if (!node)
        {
            return;
        }

        node.OnReachedNode(this);

        // Remembered so FixedUpdate can face the node while waiting; MoveToNextNode clears it.
        waitNode = node.GetComponent<NPCNavigationWait>();
        if (waitNode)
        {
            // Waits when the node has wait data or a requirement that is not met yet; otherwise
            // moves on at once.
            NPCNavigationWaitData waitData = waitNode.GetRndWaitData();
            // ok we kinda want to wait, since there were some wait data! or the wait node has kinda some requirementsd!
            if (waitData != null || !waitNode.CanProceed())
            {
                StartCoroutine(WaitThenMoveToNextNode(waitData, waitNode));
            }
            else
            {
                // fast track moving next node, wait data was not found and no wait requirement!
                MoveToNextNode();
            }
        }
        else
        {
            MoveToNextNode();
        }
    }

    private IEnumerator WaitThenMoveToNextNode(NPCNavigationWaitData waitData, NPCNavigationWait wait)
    {
        // Skips one frame before the wait starts.
        yield return null;

        // Try wait first
        if (waitData != null)
        {
            // Then wait and play animation!
            if (npcController)
            {
                npcController.SetAnimation(waitData.npcAnimation, true, false);
            }

            yield return new WaitForSeconds(waitData.arriveWaitTime);
        }

        // If we have to wait, apply after the playtime!
        if (wait && !wait.CanProceed())
        {
            // The wait also ends if the wait node is destroyed.
            yield return new WaitUntil(() =>
            {
                return !wait || wait.CanProceed();
            });
        }

        MoveToNextNode();
    }

    public NPCAnimation GetAnimation()
    {
        return cacheAnimation;
    }

    /// <summary>
    /// Without bForceSet, the new animation is applied only on the next walking step.
    /// </summary>
    public void SetAnimation(NPCAnimation animation, bool bForceSet = false)
    {
        cacheAnimation = animation;
        if (bForceSet)
        {
            npcController.SetAnimation(cacheAnimation, true, false);
        }
    }

    /// <summary>
    /// Picks the next node in the current direction. With no current node, or one that refuses, the
    /// component disables itself, which stops FixedUpdate until it is enabled again. At a chain end
    /// with reversing on, it takes the other neighbour and flips direction. With reversing off, the
    /// node becomes null and the component disables. Example: on A-B-C heading forward at C, the
    /// next node is null, so the NPC goes to B and then walks back.
    /// </summary>
    public void MoveToNextNode()
    {
        // No current node, wth are we doing
        if (!currentNode || !currentNode.IsAllowedNextNode(this))
        {
            enabled = false;
            return;
        }

        cacheAnimation.bWalking = true;

        bReached = false;
        NPCNavigationNodeBase nextNode = null;
        if (bUseNextNode)
        {
            nextNode = currentNode.GetNextNode();
            if (nextNode == null && bReverseNavigationWhenFinished)
            {
                nextNode = currentNode.GetPreviousNode();
                bUseNextNode = !bUseNextNode;
            }
        }
        else
        {
            nextNode = currentNode.GetPreviousNode();

            if (nextNode == null && bReverseNavigationWhenFinished)
            {
                nextNode = currentNode.GetNextNode();
                bUseNextNode = !bUseNextNode;
            }
        }

        currentNode = nextNode;
        // Converts the Unity object to bool, so the component stays enabled only while a node
        // exists.
        enabled = currentNode;
        waitNode = null;
    }

    public void SetMovementSpeed(float movementSpeed)
    {
        this.movementSpeed = movementSpeed;
    }
}
