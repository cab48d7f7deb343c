/*
 * Switches an Animator on only while at least one local player's gameplay camera reports it within
 * its configured distance band. Awake sets the animator to always animate, keeps its state across
 * disables and turns it off, so only this component enables it; with no animator assigned the
 * component destroys itself. OnEnable registers once with the shared culling manager and OnDisable
 * unregisters, provided the manager still exists. The manager reads GetBoundingSphere to place the
 * sphere, and calls OnStateChanged and CameraUnassigned to update a bitmask that holds one bit per
 * player slot.
 */
using UnityEngine;
using UnityEngine.Assertions;
using HawkNetworking;

[DisallowMultipleComponent]
public class AnimatorCullingGroup : MonoBehaviour
{
    /// <summary>
    /// Distances in world units that the manager also passes to every CullingGroup as its bounding
    /// distances. A sphere's radius is DistanceBands[distanceBand], so band index 3 gives a radius
    /// of 40, and band 0 gives a radius of 0.
    /// </summary>
    public static float[] DistanceBands = new float[] { 0, 20f, 30f, 40f, 50f, 100f, 200f};



    [SerializeField] private AnimatorCullingGroupSettings settings;

    [SerializeField] private Animator animator;


    [SerializeField, HawkReadOnly]
    private bool bIsStatic = false;

    [SerializeField, HawkReadOnly]
    private Vector3 staticPosition;                 // No need to update if it never gets assigned a transform sync or a world dynamic object 


    /// <summary>
    /// Bit n is set while the player in slot n sees this object in range. With a byte only slots 0
    /// to 7 fit, and any nonzero value keeps the animator enabled.
    /// </summary>
    private byte visibleMask;
    private bool bAnimatorExists;
    private bool bAssigned;

    private void Awake()
    {
        if (animator)
        {
            bAnimatorExists = true;
            animator.keepAnimatorStateOnDisable = true;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.enabled = false;
        }
        else
        {
            Destroy(this);
        }
    }

    private void OnEnable()
    {
        if (bAnimatorExists && !bAssigned)
        {
            bAssigned = true;
            UnitySingleton<AnimatorCullingManager>.Instance.Assign(this);
        }
    }

    private void OnDisable()
    {
        if (bAssigned && UnitySingleton<AnimatorCullingManager>.InstanceExists)
        {
            bAssigned = false;
            UnitySingleton<AnimatorCullingManager>.GetRawInstance().Unassign(this);
        }
    }

    public BoundingSphere GetBoundingSphere()
    {
        BoundingSphere boundingSphere;

        // A static object uses the position cached by BakeEditor instead of reading the transform
        // each time.
        if (bIsStatic)
        {
            boundingSphere.position = staticPosition;
        }
        else
        {
            boundingSphere.position = transform.position;
        }

        boundingSphere.radius = DistanceBands[(int)settings.distanceBand];

        return boundingSphere;
    }

    internal void CameraUnassigned(GameplayCamera gameplayCamera)
    {
        if (!gameplayCamera.GetPlayerController())
        {
            return;
        }

        int playerSlot = LocalPlayerManager.GetPlayerSelectedSlot(gameplayCamera.GetPlayerController().GetLocalPlayerid());

        // Only this player's bit is cleared. For example, a mask of 0b011 with slot 1 becomes
        // 0b001, so the animator stays on for the player in slot 0.
        visibleMask &= (byte)~(1 << playerSlot);

        if (animator)
        {
            bool bState = visibleMask != 0;
            animator.enabled = bState;
        }
    }

    internal void OnStateChanged(GameplayCamera gameplayCamera, CullingGroupEvent sphere)
    {
        if (!gameplayCamera.GetPlayerController())
        {
            return;
        }

        int playerSlot = LocalPlayerManager.GetPlayerSelectedSlot(gameplayCamera.GetPlayerController().GetLocalPlayerid());

        int distanceBand = (int)settings.distanceBand;

        // currentDistance is the index of the band the sphere falls in, measured from the camera.
        // With distanceBand 3, bands 0 to 2 set the bit, and band 3 or farther clears it.
        if (sphere.currentDistance < distanceBand)
            visibleMask |= (byte)(1 << playerSlot);
        else
            visibleMask &= (byte)~(1 << playerSlot);

        if (animator)
        {
            bool bState = visibleMask != 0;
            animator.enabled = bState;
        }
    }

    /// <summary>
    /// A component with no animator removes itself immediately. Anything under a WorldDynamicObject
    /// or a HawkTransformSync stays dynamic; everything else bakes its current position and is
    /// treated as static.
    /// </summary>
    public void BakeEditor()
    {
        if (!animator)
        {
            DestroyImmediate(this);
            return;
        }

        if (GetComponentInParent<WorldDynamicObject>() || GetComponentInParent<HawkTransformSync>())
        {
            bIsStatic = false;
            return;
        }

        staticPosition = transform.position;

        bIsStatic = true;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.grey;
        // Draws the same radius that GetBoundingSphere reports, so the gizmo shows the real
        // culling sphere.
        Gizmos.DrawWireSphere(transform.position, DistanceBands[(int)settings.distanceBand]);
    }
}
