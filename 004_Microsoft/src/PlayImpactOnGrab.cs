/*
 * Plays the required DynamicObject's general impact one-shot each time any hand grabs it, and does
 * nothing on release.
 */
using ModWobblyLife;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class PlayImpactOnGrab : MonoBehaviour, IGrabInteract, IModGrabbable
{
    private DynamicObject dynamicObject;

    private void Awake()
    {
        dynamicObject = GetComponent<DynamicObject>();
    }

    /// <summary>
    /// Always grabbable, whatever the object's state.
    /// </summary>
    public bool IsGrabbable()
    {
        return true;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Awake fills this from the required component.
        if (dynamicObject)
        {
            dynamicObject.PlayImpactOneShot(WobblySurface.General);
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }
}
