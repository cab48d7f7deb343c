/*
 * Makes the listed joint targeters go limp while this RagdollPart is held. They are stopped and
 * locked on the first grab and unlocked and restarted on the last release. Each lock is keyed on
 * this component, so only its own release undoes it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollGrabDisable : MonoBehaviour
{
    [SerializeField] RagdollAnimTarget[] disableOnGrab;
    RagdollPart ragdollPart;

    void Awake()
    {
        ragdollPart = GetComponent<RagdollPart>();
        // Without a RagdollPart on the same object nothing is subscribed and the component does
        // nothing.
        if(ragdollPart)
        {
            ragdollPart.onFirstGrabbed += OnFirstGrab;
            ragdollPart.onLastReleased += OnLastRelease;
        }
    }

    protected void OnFirstGrab(RagdollPart ragdollPart, PlayerCharacter playerGrabbing)
    {
        if(disableOnGrab != null)
        {
            for(int i = 0; i < disableOnGrab.Length; ++i)
            {
                // Empty slots in the serialized array are skipped.
                if(disableOnGrab[i])
                {
                    disableOnGrab[i].StopTargeting();
                    disableOnGrab[i].LockTarget(this);
                }
            }
        }
    }

    protected void OnLastRelease(RagdollPart ragdollPart, PlayerCharacter playerGrabbing)
    {
        if(disableOnGrab != null)
        {
            for(int i = 0; i < disableOnGrab.Length; ++i)
            {
                if(disableOnGrab[i])
                {
                    // Unlocks before restarting, the reverse of the grab order.
                    disableOnGrab[i].UnlockTarget(this);
                    disableOnGrab[i].StartTargeting();
                }
            }
        }
    }
}
