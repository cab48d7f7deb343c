/*
 * Grab target whose grabbable state and grab/release handling can be supplied by delegates; the
 * virtual methods let subclasses replace this behaviour.
 */
using System;
using UnityEngine;
using ModWobblyLife;
public class GrabInteract : MonoBehaviour, IGrabInteract, IModGrabbable
{
	[SerializeField]
	protected bool bIsGrabbable = true;		//Ignored if isGrabbableFunc is bound
	public Action<PlayerCharacter, RagdollHandJoint> onPlayerArmGrab;
	public Action<PlayerCharacter, RagdollHandJoint> onPlayerArmRelease;
	public Func<bool> isGrabbableFunc;

    public virtual bool IsGrabbable()
    {
        // A bound delegate decides the answer on its own; the serialized flag is only the
        // fallback.
        if (isGrabbableFunc != null) return isGrabbableFunc();
        return bIsGrabbable;
    }

    public virtual void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (onPlayerArmGrab != null) onPlayerArmGrab(character, handJoint);
    }

    public virtual void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (onPlayerArmRelease != null) onPlayerArmRelease(character, handJoint);
    }
}
