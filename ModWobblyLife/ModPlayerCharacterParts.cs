/*
 * Mod-facing wrappers over the character's body, ragdoll, movement and camera parts. Each wrapper
 * derives from ModComponentLink of its game type and forwards every call to the linked game
 * component, and ModPlayerCharacter hands them out through ModComponentLink.Get.
 * ModRagdollHandJoint works differently: it looks for the game's hand joint above it each time a
 * grab check is added.
 */
using System;
using UnityEngine;

namespace ModWobblyLife
{
    public class ModPlayerBody : ModComponentLink<PlayerBody>
    {
        public ModRagdollHandJoint GetLeftHandJoint()
        {
            // A body with no left hand gives null here; otherwise the result is that hand's own
            // mod joint.
            RagdollHandJoint hand = linked.GetLeftHand();
            return hand ? hand.GetModRagdollHandJoint() : null;
        }

        /// <summary>
        /// This mirrors the left hand: with no right hand the result is null.
        /// </summary>
        public ModRagdollHandJoint GetRightHandJoint()
        {
            RagdollHandJoint hand = linked.GetRightHand();
            return hand ? hand.GetModRagdollHandJoint() : null;
        }
    }

    public class ModRagdollController : ModComponentLink<RagdollController>
    {
        public void Ragdoll()
        {
            linked.Ragdoll();
        }

        public void Wakeup(bool bForce = false)
        {
            linked.Wakeup(bForce);
        }
    }

    public class ModPlayerCharacterMovement : ModComponentLink<PlayerCharacterMovement>
    {
        public void AddForceToBody(Vector3 force, ForceMode forceMode)
        {
            linked.AddForceToBody(force, forceMode);
        }
    }

    public class ModPlayerRenderTextureCamera : ModComponentLink<PlayerRenderTextureCamera>
    {
        public RenderTexture GetRenderTexture()
        {
            return linked.GetRenderTexture();
        }
    }

    /// <summary>
    /// Sits on a hand's grab anchor; the hand it belongs to is the nearest one above.
    /// </summary>
    [DisallowMultipleComponent]
    public class ModRagdollHandJoint : MonoBehaviour
    {
        /// <summary>
        /// A grab goes ahead only if every added check allows the object.
        /// </summary>
        public void AddIsAllowedToGrab(Func<GameObject, bool> isAllowedToGrab)
        {
            // The hand joint is looked up on every call and not cached, so if no RagdollHandJoint
            // sits above this anchor, the check is not added.
            RagdollHandJoint handJoint = GetComponentInParent<RagdollHandJoint>();
            if (handJoint)
            {
                handJoint.isAllowedToGrab.AddCallback(isAllowedToGrab);
            }
        }
    }
}
