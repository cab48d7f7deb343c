/*
 * Drives the character's Animator and the ragdoll pieces that follow it. It sets animator
 * parameters for walking, pointing, emotes and the default, stand, sit and saddle poses. It also
 * starts, stops or locks the per-limb RagdollAnimTarget components and the PlayerAttach joints
 * that pin hip, head and chest to another Rigidbody. Pose changes and emote starts take effect
 * only on the server, after NetworkStart has stored the network object. Each pose change begins
 * with ResetAnimation, and Default undoes what Stand, Sitdown and Saddle lock. An emote can swap
 * in an override controller, which AnimationEvent_EmoteFinished swaps back while clearing the
 * emote state.
 */
using HawkNetworking;
using UnityEngine;

// Handles animating of the character.

[DisallowMultipleComponent]
public class PlayerCharacterAnimController : MonoBehaviour
{
    // ------ Member Variables -------
    [Header("Main")]
    [SerializeField] private Animator playerAnimator;
    /// <summary>
    /// Point on the body that Sitdown and Saddle place on the seat transform; the hip is positioned
    /// by its offset from this point.
    /// </summary>
    [SerializeField] private Transform bottomSitdownTransform;
    /// <summary>
    /// Point on the body that Stand places on the stand transform.
    /// </summary>
    [SerializeField] private Transform feetTransform;
    /// <summary>
    /// Rotated about its local x axis by SetChestLookAngle.
    /// </summary>
    [SerializeField] private Transform anim_ChestTransform;
    /// <summary>
    /// Turned by SetHipLookAngle and tilted toward a surface normal by OrienateHipFromNormal.
    /// </summary>
    [SerializeField] private Transform anim_hipTransform;


    /// <summary>
    /// One target per limb. StartRagdollAnimTargets and StopRagdollAnimTargets pick them by the
    /// matching RagdollAnimTargetType flag, and the pose methods also lock and unlock the hip
    /// target.
    /// </summary>
    [Header("Ragdoll Targets")]
    [SerializeField] private RagdollAnimTarget hipAnimTarget;
    [SerializeField] private RagdollAnimTarget chestAnimTarget;
    [SerializeField] private RagdollAnimTarget headAnimTarget;
    [SerializeField] private RagdollAnimTarget leftUpperArmAnimTarget;
    [SerializeField] private RagdollAnimTarget leftLowerArmAnimTarget;
    [SerializeField] private RagdollAnimTarget rightUpperArmAnimTarget;
    [SerializeField] private RagdollAnimTarget rightLowerArmAnimTarget;
    [SerializeField] private RagdollAnimTarget leftUpperLegAnimTarget;
    [SerializeField] private RagdollAnimTarget leftLowerLegAnimTarget;
    [SerializeField] private RagdollAnimTarget rightUpperLegAnimTarget;
    [SerializeField] private RagdollAnimTarget rightLowerLegAnimTarget;

    /// <summary>
    /// Joints that pin the hip, head or chest to another Rigidbody, chosen by AttachType flags in
    /// Attach, Unattach and ForceUnattach.
    /// </summary>
    [Header("Physics Attach")]
    [SerializeField] private PlayerAttach playerHipAttach;
    [SerializeField] private PlayerAttach playerHeadAttach;
    [SerializeField] private PlayerAttach playerChestAttach;


    ///////////////////////
    /// Runtime Variables
    ///
    private Rigidbody hipRigidbody;
    /// <summary>
    /// Parent character found in Awake; most of the references below are fetched from it in Start.
    /// </summary>
    private PlayerCharacter playerCharacter;
    private PlayerCharacterMovement playerCharacterMovement;
    /// <summary>
    /// Set by the NetworkStart callback; while it is null, PlayEmote and the pose methods return at
    /// once.
    /// </summary>
    private HawkNetworkObject networkObject;
    private RagdollHandJoint leftHandJoint;
    private RagdollHandJoint rightHandJoint;
    private PlayerBody playerBody;

    // ------ Local Variables ------
    private bool bPlayingEmote = false;
    /// <summary>
    /// Parameter hashes are computed once, so the per-frame SetBool and SetFloat calls skip string
    /// hashing; the other parameters are still set by name.
    /// </summary>
    private static int A_LeftArmIsPointing_ID = Animator.StringToHash("bLeftArmIsPointing");
    private static int A_RightArmIsPointing_ID = Animator.StringToHash("bRightArmIsPointing");
    private static int A_XVelocity_ID = Animator.StringToHash("xVelocity");
    private static int A_ZVelocity_ID = Animator.StringToHash("zVelocity");
    /// <summary>
    /// The controller assigned in the editor, saved in Awake so that an emote's override controller
    /// can be swapped back.
    /// </summary>
    private RuntimeAnimatorController defaultController;
    /// <summary>
    /// Read through IsAllowedToMove; only PlayEmote clears it, and the end of an emote sets it
    /// again.
    /// </summary>
    private bool bAllowedToMove = true;

    // ------ Class Main Functions ------
    private void Awake()
    {
        // Callbacks are registered only when a PlayerCharacter parent exists; without one,
        // networkObject is never set and the server-only methods do nothing.
        playerCharacter = GetComponentInParent<PlayerCharacter>();
        if (playerCharacter) {
            playerCharacter.networkStart.AddCallback(NetworkStart);
            playerCharacter.registerRPCs.AddCallback(RegisterRPCs);
        }

        // Captured before any PlayEmote can replace the controller.
        defaultController = playerAnimator.runtimeAnimatorController;
        // With this false, disabling the Animator drops its current state; the disable and enable
        // at the end of AnimationEvent_EmoteFinished rely on this to restart the Animator from its
        // entry state.
        playerAnimator.keepAnimatorStateOnDisable = false;
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {

    }

    private void Start()
    {
        if (playerCharacter) {
            playerBody = playerCharacter.GetPlayerBody();
            playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
            hipRigidbody = playerCharacter.GetHipRigidbody();
        }

        // Hand joints come from the body; without a body, pointing is neither blocked during
        // emotes nor reset after them.
        if (playerBody) {
            leftHandJoint = playerBody.GetLeftHand();
            rightHandJoint = playerBody.GetRightHand();
        }
    }

    public void StopEmote()
    {
        // Ending an emote early takes the same path as the animation's own end event.
        AnimationEvent_EmoteFinished();
    }

    public void AnimationEvent_EmoteFinished()
    {
        // Unlike PlayEmote, this has no server check, so it runs on whichever peer the end event
        // fires.
        bPlayingEmote = false;

        // Restores the saved controller so the next state comes from the default graph.
        playerAnimator.runtimeAnimatorController = defaultController;
        // The complement of zero has every bit set, so each flag test in StartRagdollAnimTargets
        // passes; a null drive type replaces the Drive2000 drive that PlayEmote set.
        StartRagdollAnimTargets(~(RagdollAnimTargetType)0);

        // Hands may point again once the emote is over.
        if (leftHandJoint) {
            leftHandJoint.ResetPointing();
            leftHandJoint.SetIsAllowedToPoint(true);
        }
        if (rightHandJoint) {
            rightHandJoint.ResetPointing();
            rightHandJoint.SetIsAllowedToPoint(true);
        }


        // Clears the index that PlayEmote wrote from the emote type.
        playerAnimator.SetInteger("EmoteIndex", 0);

        bAllowedToMove = true;

        // Toggling the Animator resets it, because keepAnimatorStateOnDisable was set to false in
        // Awake.
        playerAnimator.enabled = false;
        playerAnimator.enabled = true;
    }

    public void SetChestLookAngle(float targetChestX)
    {
        // Only the x angle is replaced and y and z keep their local values, so (10, 45, 0) with 30
        // becomes (30, 45, 0).
        Vector3 target = anim_ChestTransform.transform.localEulerAngles;
        target.x = targetChestX;
        anim_ChestTransform.transform.localEulerAngles = target;
    }

    public void SetHipLookAngle(float targetHipY)
    {
        // Only the y angle is replaced, in the same way as SetChestLookAngle.
        Vector3 target = anim_hipTransform.transform.localEulerAngles;
        target.y = targetHipY;
        anim_hipTransform.transform.localEulerAngles = target;
    }

    public void OrienateHipFromNormal(Vector3 normal)
    {
        if (anim_hipTransform)
        {
            // The rotation that turns the current up axis onto the normal, applied on top of the
            // current rotation.
            Quaternion targetRotation = Quaternion.FromToRotation(anim_hipTransform.up, normal) * anim_hipTransform.rotation;
            // Moves only part of the way each call: with a 0.02 s fixed step the factor is 0.1, so
            // one call covers a tenth of the remaining angle.
            anim_hipTransform.rotation = Quaternion.Slerp(anim_hipTransform.rotation, targetRotation, Time.fixedDeltaTime * 5f);
        }
    }

    public void ResetChest()
    {
        SetChestLookAngle(0f);
    }

    public void PlayEmote(EmoteType emote, RuntimeAnimatorController overrideController, bool bAllowedToMove)
    {
        // A running emote is ended first, which clears bPlayingEmote, so a new emote replaces the
        // old one.
        if (bPlayingEmote)
            StopEmote();

        if (bPlayingEmote)
            return;

        // Nothing happens before NetworkStart.
        if (networkObject == null)
            return;

        // An emote needs either an emote index or an override controller.
        if (emote == EmoteType.None && overrideController == null)
        {
            return;
        }

        // Only the server changes animator state here; on clients this method does nothing past
        // this point.
        if (networkObject.IsServer())
        {
            // An entered action blocks emotes.
            if (playerCharacter.HasEnteredAction())
            {
                return;
            }

            // Default first clears any stand, sit or saddle pose, its attachments and its ragdoll
            // lock.
            Default();

            bPlayingEmote = true;

            // Stored for IsAllowedToMove until the emote ends.
            this.bAllowedToMove = bAllowedToMove;

            if (leftHandJoint) {
                leftHandJoint.SetIsAllowedToPoint(false);
            }

            if (rightHandJoint) {
                rightHandJoint.SetIsAllowedToPoint(false);
            }


            // Without an override, the current controller stays and only the trigger and the index
            // select the emote.
            if (overrideController)
            {
                playerAnimator.runtimeAnimatorController = overrideController;
            }

            playerAnimator.SetTrigger("tEmote");
            // The emote's numeric enum value is what the animator reads as EmoteIndex.
            playerAnimator.SetInteger("EmoteIndex", (int)emote);

            // All limb targets follow the emote with the Drive2000 drive until the emote's end
            // restarts them with their default drive.
            StartRagdollAnimTargets(~(RagdollAnimTargetType)0, RagdollAnimTarget.DriveType.Drive2000);
        }
    }

    public void Default()
    {
        // Like the other pose methods, this needs the network object and the server role.
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        // Clears the sit, saddle and default flags and zeroes movement before bDefault is set
        // again.
        ResetAnimation();

        if (playerAnimator)
        {
            playerAnimator.SetBool("bDefault", true);
            SetHandDrivemode(false);
            // Passes AttachAll to release pose attachments such as those made by Stand, Sitdown or
            // Saddle.
            ForceUnattach(AttachType.AttachAll);

            if (playerCharacter)
            {
                RagdollController ragdollController = playerCharacter.GetRagdollController();
                if (ragdollController)
                {
                    // Reverses the LockRagdollState applied by the standing and seated poses.
                    ragdollController.UnlockRagdollState();
                }
            }
        }

        if (hipAnimTarget)
        {
            // Unlocks with the same owner that the pose methods lock with, then resumes targeting.
            hipAnimTarget.UnlockTarget(this);
            hipAnimTarget.StartTargeting();
        }

        if (playerCharacterMovement)
        {
            // Re-enables the movement that Stand, Sitdown and Saddle turn off.
            playerCharacterMovement.enabled = true;
        }
    }

    public void Stand(AttachType attachType, Rigidbody attach, Transform standTransform, bool bDriveMode = false)
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        // Stand, Sitdown and Saddle share one sequence: reset, move the hip so a reference point
        // lands on the given transform, attach, set the pose flag, wake and lock the ragdoll, then
        // stop and lock the hip target and disable movement.
        ResetAnimation();

        if (playerAnimator && standTransform && feetTransform && playerBody && hipRigidbody)
        {
            // The hip is tilted first, so the feet offset below is measured in the new
            // orientation.
            hipRigidbody.transform.up = standTransform.up;

            // This is the offset from feet to hip, and adding it to the stand position puts the
            // feet there. For example, hip (0,1,0), feet (0,0,0) and stand (5,2,5) give a hip at
            // (5,3,5).
            Vector3 diff = hipRigidbody.transform.position - feetTransform.position;
            // Both the Rigidbody and its Transform are written, so physics and the scene agree at
            // once.
            hipRigidbody.position = hipRigidbody.transform.position = standTransform.position + diff;
            hipRigidbody.rotation = hipRigidbody.transform.rotation = standTransform.rotation;

            // Pose attachments always pass true for ignoreCollision.
            Attach(attachType, attach, true);

            playerAnimator.SetBool("bDefault", true);

            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Wakeup(true);
                ragdollController.LockRagdollState();
            }
        }

        // Runs even when the block above was skipped for a missing reference.
        if (hipAnimTarget)
        {
            hipAnimTarget.StopTargeting();
            SetHandDrivemode(bDriveMode);
            // Locked with this component as owner; Default unlocks with the same owner.
            hipAnimTarget.LockTarget(this);
        }

        if (playerCharacterMovement)
        {
            playerCharacterMovement.enabled = false;
        }
    }

    public void Sitdown(AttachType attachType, Rigidbody attach, Transform seatTransform, bool bDriveMode = false)
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        ResetAnimation();

        if (playerAnimator && seatTransform && playerBody && hipRigidbody)
        {
            hipRigidbody.transform.up = seatTransform.up;

            // Same placement as Stand, but the sit-down point is the one that lands on the seat.
            Vector3 diff = hipRigidbody.transform.position - bottomSitdownTransform.position;
            hipRigidbody.position = hipRigidbody.transform.position = seatTransform.position + diff;
            hipRigidbody.rotation = hipRigidbody.transform.rotation = seatTransform.rotation;

            Attach(attachType, attach, true);

            // This flag is the only difference from Saddle.
            playerAnimator.SetBool("bSitdown", true);

            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Wakeup(true);
                ragdollController.LockRagdollState();
            }
        }

        if (hipAnimTarget)
        {
            hipAnimTarget.StopTargeting();
            SetHandDrivemode(bDriveMode);
            hipAnimTarget.LockTarget(this);
        }

        if (playerCharacterMovement)
        {
            playerCharacterMovement.enabled = false;
        }
    }

    public void Saddle(AttachType attachType, Rigidbody attach, Transform seatTransform, bool bDriveMode = false)
    {
        if (networkObject == null)
            return;

        if (!networkObject.IsServer())
            return;

        ResetAnimation();

        if (playerAnimator && seatTransform && playerBody && hipRigidbody)
        {
            hipRigidbody.transform.up = seatTransform.up;

            Vector3 diff = hipRigidbody.transform.position - bottomSitdownTransform.position;
            hipRigidbody.position = hipRigidbody.transform.position = seatTransform.position + diff;
            hipRigidbody.rotation = hipRigidbody.transform.rotation = seatTransform.rotation;

            Attach(attachType, attach, true);

            playerAnimator.SetBool("bSaddle", true);

            RagdollController ragdollController = playerCharacter.GetRagdollController();
            if (ragdollController)
            {
                ragdollController.Wakeup(true);
                ragdollController.LockRagdollState();
            }
        }

        if (hipAnimTarget)
        {
            hipAnimTarget.StopTargeting();
            SetHandDrivemode(bDriveMode);
            hipAnimTarget.LockTarget(this);
        }

        if (playerCharacterMovement)
        {
            playerCharacterMovement.enabled = false;
        }
    }

    /// <summary>
    /// Sets both pointing flags to the drive mode. The upper arms get anim strength when it is true
    /// and go floppy when it is false, and that arm change needs both hand joints.
    /// </summary>
    private void SetHandDrivemode(bool bDrivemode)
    {
        if (playerAnimator)
        {
            playerAnimator.SetBool(A_LeftArmIsPointing_ID, bDrivemode);
            playerAnimator.SetBool(A_RightArmIsPointing_ID, bDrivemode);

            if (leftHandJoint && rightHandJoint) {
                if (bDrivemode) {
                    leftHandJoint.GetRagdollUpperArm()?.GiveAnimStrength();
                    rightHandJoint.GetRagdollUpperArm()?.GiveAnimStrength();
                }
                else {
                    leftHandJoint.GetRagdollUpperArm()?.GiveAnimFloppy();
                    rightHandJoint.GetRagdollUpperArm()?.GiveAnimFloppy();
                }
            }
        }
    }

    // ------ Attach Functions ------
    public void Attach(AttachType attachType, Rigidbody attach, bool ignoreCollision = false)
    {
        // Each flag is tested on its own, so a combined AttachType attaches several parts to the
        // same Rigidbody.
        if ((attachType & AttachType.AttachHip) != 0)
        {
            playerHipAttach?.Attach(attach, ignoreCollision);
        }

        if ((attachType & AttachType.AttachHead) != 0)
        {
            playerHeadAttach?.Attach(attach, ignoreCollision);
        }

        if ((attachType & AttachType.AttachChest) != 0)
        {
            playerChestAttach?.Attach(attach, ignoreCollision);
        }
    }

    /// <summary>
    /// Detaches only from the given Rigidbody, whereas ForceUnattach takes no body.
    /// </summary>
    public void Unattach(AttachType attachType, Rigidbody attach)
    {
        if ((attachType & AttachType.AttachHip) != 0)
        {
            playerHipAttach?.Unattach(attach);
        }

        if ((attachType & AttachType.AttachHead) != 0)
        {
            playerHeadAttach?.Unattach(attach);
        }

        if ((attachType & AttachType.AttachChest) != 0)
        {
            playerChestAttach?.Unattach(attach);
        }
    }

    public void ForceUnattach(AttachType attachType)
    {
        if ((attachType & AttachType.AttachHip) != 0)
        {
            playerHipAttach?.ForceUnattach();
        }

        if ((attachType & AttachType.AttachHead) != 0)
        {
            playerHeadAttach?.ForceUnattach();
        }

        if ((attachType & AttachType.AttachChest) != 0)
        {
            playerChestAttach?.ForceUnattach();
        }
    }

    // ------ Animation Target Functions ------
    public void StopRagdollAnimTargets(RagdollAnimTargetType mask)
    {
        // Each set bit in the mask stops one limb target; limbs whose bit is unset keep their
        // current state.
        if ((mask & RagdollAnimTargetType.HipAnim) != 0)
        {
            hipAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.ChestAnim) != 0)
        {
            chestAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.HeadAnim) != 0)
        {
            headAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.LeftUpperArmAnim) != 0)
        {
            leftUpperArmAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.LeftLowerArmAnim) != 0)
        {
            leftLowerArmAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.RightUpperArmAnim) != 0)
        {
            rightUpperArmAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.RightLowerArmAnim) != 0)
        {
            rightLowerArmAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.LeftUpperLegAnim) != 0)
        {
            leftUpperLegAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.LeftLowerLegAnim) != 0)
        {
            leftLowerLegAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.RightUpperLegAnim) != 0)
        {
            rightUpperLegAnimTarget?.StopTargeting();
        }

        if ((mask & RagdollAnimTargetType.RightLowerLegAnim) != 0)
        {
            rightLowerLegAnimTarget?.StopTargeting();
        }
    }

    public void StartRagdollAnimTargets(RagdollAnimTargetType mask, RagdollAnimTarget.DriveType? driveType = null)
    {
        // A null driveType is passed through unchanged to each target.
        if ((mask & RagdollAnimTargetType.HipAnim) != 0)
        {
            hipAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.ChestAnim) != 0)
        {
            chestAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.HeadAnim) != 0)
        {
            headAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.LeftUpperArmAnim) != 0)
        {
            leftUpperArmAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.LeftLowerArmAnim) != 0)
        {
            leftLowerArmAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.RightUpperArmAnim) != 0)
        {
            rightUpperArmAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.RightLowerArmAnim) != 0)
        {
            rightLowerArmAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.LeftUpperLegAnim) != 0)
        {
            leftUpperLegAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.LeftLowerLegAnim) != 0)
        {
            leftLowerLegAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.RightUpperLegAnim) != 0)
        {
            rightUpperLegAnimTarget?.StartTargeting(driveType);
        }

        if ((mask & RagdollAnimTargetType.RightLowerLegAnim) != 0)
        {
            rightLowerLegAnimTarget?.StartTargeting(driveType);
        }
    }

    // ------ Animation Functions ------
    public void ResetAnimation()
    {
        // Runs at the start of every pose change.
        if (playerBody)
        {
            playerBody.ResetBodyPose();
        }

        ResetChest();
        // Zeroes walk velocity and clears both pointing flags.
        UpdateDefaultAnimation(0f, 0f, false, false);

        if (playerAnimator)
        {
            playerAnimator.SetBool("bDefault", false);
            playerAnimator.SetBool("bSitdown", false);
            playerAnimator.SetBool("bSaddle", false);
        }
    }

    public void UpdateAnimator(float deltaTime)
    {
        // Advances the Animator by the given time whenever this is called.
        playerAnimator.Update(deltaTime);
    }

    public void UpdateDefaultAnimation(float horizontal, float vertical, RagdollHandJoint leftHandJoint, RagdollHandJoint rightHandJoint)
    {
        // ReferenceEquals checks plain C# references; if either joint is missing, the animator is
        // left as it is.
        if (!ReferenceEquals(leftHandJoint, null) && !ReferenceEquals(rightHandJoint, null))
        {
            UpdateDefaultAnimation(horizontal, vertical, leftHandJoint.IsPointing(), rightHandJoint.IsPointing());
        }
    }

    public void UpdateDefaultAnimation(float horizontal, float vertical, bool bLeftArmPointing, bool bRightArmPointing)
    {
        if (playerAnimator)
        {
            playerAnimator.SetBool(A_LeftArmIsPointing_ID, bLeftArmPointing);
            playerAnimator.SetBool(A_RightArmIsPointing_ID, bRightArmPointing);

            // Dead zone: values within ±0.1 become 0, so 0.08 sends 0 while 0.15 and -0.2 pass
            // unchanged.
            if (Mathf.Abs(horizontal) <= 0.1f)
            {
                horizontal = 0f;
            }
            if (Mathf.Abs(vertical) <= 0.1f)
            {
                vertical = 0f;
            }

            playerAnimator.SetFloat(A_XVelocity_ID, horizontal);
            playerAnimator.SetFloat(A_ZVelocity_ID, vertical);
        }
    }

    public bool IsAllowedToMove()
    {
        // False only during an emote started with bAllowedToMove false.
        return bAllowedToMove;
    }
}
