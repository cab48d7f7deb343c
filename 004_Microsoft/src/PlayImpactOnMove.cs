/*
 * While at least one hand holds the object, plays the DynamicObject's general impact one-shot at
 * most every half second whenever the object moves at speed 1 or more. A coroutine started on the
 * first grab and stopped after the last release does these checks after each physics step. Setup
 * caches the components on the first grab.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using ModWobblyLife;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class PlayImpactOnMove : MonoBehaviour, IGrabInteract, IModGrabbable
{
    private const float Interval = 0.5f;
    private const float ImpactVelocity = 1.0f;
    [SerializeField]
    private bool bIgnoreImpactOnChildren = true;
    private Rigidbody rigidbody;
    private float time;
    /// <summary>
    /// Hands currently holding the object; the coroutine runs while this list is non-empty.
    /// </summary>
    private List<RagdollHandJoint> grabbingHands = new List<RagdollHandJoint>();
    private DynamicObject dynamicObject;
    private bool bSetup;
    private Coroutine fixedUpdateCoroutine;

    private void Setup()
    {
        if (bSetup)
        {
            return;
        }
        bSetup = true;
        dynamicObject = GetComponent<DynamicObject>();
        rigidbody = GetComponent<Rigidbody>();
        if (bIgnoreImpactOnChildren)
        {
            // Every pair of child colliders, each collider paired with itself included, is set to
            // ignore collisions, so parts of the object cannot hit each other.
            Collider[] colliders = GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; ++i)
            {
                for (int j = 0; j < colliders.Length; ++j)
                {
                    Physics.IgnoreCollision(colliders[i], colliders[j]);
                }
            }
        }
    }

    private IEnumerator FixedUpdateCoroutine()
    {
        WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
        while (true)
        {
            // Waits before the first check, so Setup, which runs after StartCoroutine in
            // OnPlayerArmGrab, has already assigned rigidbody.
            yield return fixedUpdate;
            // For example, held from Time.time 3.0 while moving, impacts play at about 3.0, 3.5
            // and 4.0.
            if (Time.time - time >= Interval)
            {
                time = Time.time;
                if (rigidbody.velocity.magnitude >= ImpactVelocity)
                {
                    if (dynamicObject)
                    {
                        dynamicObject.PlayImpactOneShot(WobblySurface.General);
                    }
                }
            }
        }
    }

    public bool IsGrabbable()
    {
        return true;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabbingHands.Add(handJoint);
        // A second hand only joins the list; the coroutine is started once.
        if (grabbingHands.Count == 1 && fixedUpdateCoroutine == null)
        {
            fixedUpdateCoroutine = StartCoroutine(FixedUpdateCoroutine());
        }
        Setup();
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        grabbingHands.Remove(handJoint);
        if (grabbingHands.Count == 0 && fixedUpdateCoroutine != null)
        {
            // The coroutine stops only when the last hand lets go.
            StopCoroutine(fixedUpdateCoroutine);
            fixedUpdateCoroutine = null;
        }
    }
}
