/*
 * Runs one tentacle that, on the server, grabs a player, pins the player's body to a grab point,
 * and later kills and releases them. It mirrors the attack and hide animations to every peer
 * through two RPCs. A grab ragdolls the player and tags them with SewerTenticleCapturedObjectLock
 * so no other tentacle takes them. It then joins their body rigidbody with a FixedJoint to a
 * kinematic holder, which a fixed-step coroutine drags to tenticleGrabTransform. UngrabPlayer is
 * the single teardown path: it destroys the holder, kills the held character and stops that
 * coroutine. RegisterRPCs must run first, because the Server methods send the RPC ids it stores.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

public class SewerGiantTenticle : HawkNetworkSubBehaviour
{
    //Params
    private byte RPC_CLIENT_TRIGGER_ATTACK;
    private byte RPC_CLIENT_HIDE;
    //Vars
    [SerializeField] private Animator animator;
    [SerializeField] private Transform tenticleGrabTransform;
    /// <summary>
    /// Kinematic body on the "HoldingGO" child object; holdingJoint lives on that same object, so
    /// destroying the object removes both.
    /// </summary>
    private Rigidbody holdingRigidbody;
    private Joint holdingJoint;
    /// <summary>
    /// Character currently held; UngrabPlayer kills it whenever the hold is released.
    /// </summary>
    private PlayerCharacter holdingCharacter;
    private Coroutine holdingCoroutine;
    private bool bHidden;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_TRIGGER_ATTACK = networkObject.RegisterRPC(ClientTriggerAttack, RPCValidateMask.Server | RPCValidateMask.Owner);
        RPC_CLIENT_HIDE = networkObject.RegisterRPC(ClientHide, RPCValidateMask.Server | RPCValidateMask.Owner);
    }

    public void ServerHide()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (bHidden == true)
        {
            return;
        }
        
        // Releasing first means a held character is killed with Kill(0.0f) before the hide
        // animation starts.
        ServerLetGoOfPlayer();
        // bHidden is set only by ClientHide, which the server runs too, so repeat calls are
        // blocked.
        networkObject.SendRPC(RPC_CLIENT_HIDE, true, RPCRecievers.All);
    }

    public void ServerGrabPlayer(PlayerCharacter playerCharacter)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        // The attack animation is triggered on all peers before any check, so it plays even when
        // the grab below is abandoned.
        networkObject.SendRPC(RPC_CLIENT_TRIGGER_ATTACK, RPCRecievers.All);

        // Drops and kills whatever is already held, since one tentacle holds at most one
        // character.
        UngrabPlayer();
        if (tenticleGrabTransform)
        {
            if (playerCharacter == false)
            {
                return;
            }

            //This has been captured by another tenticle;
            if (playerCharacter.GetComponent<SewerTenticleCapturedObjectLock>())
            {
                return;
            }
            
            holdingCharacter = playerCharacter;

            //Ragdoll player
            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Ragdoll();
                ragdollController.LockRagdollState();
            }

            playerCharacter.GetPlayerBody().ForceLetGoEverything();

            //This ensures that other tenticles cannot attack the same player simultaneously
            playerCharacter.gameObject.AddComponent<SewerTenticleCapturedObjectLock>();
            
            Rigidbody bodyRig = playerCharacter.GetPlayerBody().GetRigidbody();
            if (bodyRig)
            {
                // Both the transform and the rigidbody position are set, so the joint is created
                // with the body already at the grab point.
                bodyRig.transform.position = bodyRig.position = tenticleGrabTransform.position;

                // The holder is built only when none exists: a kinematic body parented to the
                // tentacle, with a FixedJoint whose connectedBody is the player's rigidbody.
                if (holdingRigidbody == null)
                {
                    GameObject holdingGO = new GameObject("HoldingGO");
                    holdingGO.transform.parent = transform;
                    holdingGO.transform.position = bodyRig.position;
                    holdingRigidbody = holdingGO.AddComponent<Rigidbody>();
                    holdingRigidbody.isKinematic = true;
                    holdingJoint = holdingGO.gameObject.AddComponent<FixedJoint>();
                    holdingJoint.connectedBody = bodyRig;
                }
                
                // The coroutine keeps the holder on the grab point, so the joint carries the
                // player's body along with the animated tentacle.
                holdingCoroutine = StartCoroutine(HoldingPhysics(holdingRigidbody, tenticleGrabTransform));
            }
        }
    }

    /// <summary>
    /// Server only: kills the held character with 2.0f, then tears the hold down through
    /// UngrabPlayer.
    /// </summary>
    private void AnimationEvent_KillPlayer()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        
        //Kill the player!;
        if (holdingCharacter)
        {
            holdingCharacter.Kill(2.0f);
        }
        ServerLetGoOfPlayer();
    }

    public void ServerLetGoOfPlayer()
    {
        UngrabPlayer();
    }

    /// <summary>
    /// Uses MovePosition on the kinematic body after each physics step; the loop never ends on its
    /// own and is stopped only in UngrabPlayer.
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

    /// <summary>
    /// Not gated to the server, so it runs on whichever peer calls it; every release path passes
    /// through here.
    /// </summary>
    private void UngrabPlayer()
    {
        if (holdingRigidbody)
        {
            // Destroying the holder object also removes the FixedJoint on it, which frees the
            // player's body.
            Destroy(holdingRigidbody.gameObject);
        }

        if (holdingJoint)
        {
            Destroy(holdingJoint);
        }
        
        //Kill the player!;
        if (holdingCharacter)
        {
            holdingCharacter.Kill(0.0f);
        }
        holdingCharacter = null;
        
        if (holdingCoroutine != null)
        {
            StopCoroutine(holdingCoroutine);
        }
    }
    

    /// <summary>
    /// Runs on every peer, the server included, and that is where bHidden becomes true.
    /// </summary>
    private void ClientHide(HawkNetReader reader, HawkRPCInfo info)
    {
        if (animator)
        {
            animator.SetTrigger("tHide");
        }
        bHidden = true;
    }

    private void ClientTriggerAttack(HawkNetReader reader, HawkRPCInfo info)
    {
        if (animator)
        {
            animator.SetTrigger("tAttack");
        }
    }

    public bool IsHidden()
    {
        return bHidden;
    }

    public bool IsHoldingCharacter()
    {
        // Unity's implicit bool conversion treats a destroyed character as not held.
        return holdingCharacter;
    }

    public float GetDistanceFromGrabPoint(Vector3 point)
    {
        return Vector3.Distance(tenticleGrabTransform.position, point);
    }
}
