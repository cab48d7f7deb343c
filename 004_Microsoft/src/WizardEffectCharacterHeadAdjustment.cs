/*
 * Scales a character's head bone to headTargetScale and back over a limited time, playing a sound
 * at each change. Awake finds the bone and stops the head's own collider from hitting the other
 * colliders under it. The coroutine started in OnEnable runs the grow, hold and shrink phases,
 * then removes the component. OnDestroy resets the scale and the collisions, so removing the
 * component early also reverts the head.
 */
using System.Collections;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
public class WizardEffectCharacterHeadAdjustment : MonoBehaviour
{
    public float headTargetScale = 1f;
    public float headChangeSeconds = 0.5f;
    public float effectLastForSeconds = 10f;

    [EventRef]
    public string headChangedOneshot;

    [EventRef]
    public string headRevertedOneshot;

    private Transform headBone;


    private void Awake()
    {
        headBone = RecursiveFindChild(transform, "Head");
        if (headBone)
        {
            // only ignore colliders between head colliders. 
            Collider headCollider = headBone.GetComponent<Collider>();
            if (headCollider)
            {
                Collider[] colliders = headBone.GetComponentsInChildren<Collider>();
                foreach (Collider colliderInstance in colliders)
                {
                    if (colliderInstance != headCollider)
                    {
                        Physics.IgnoreCollision(colliderInstance, headCollider, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Depth-first search in child order: each child is compared, then its whole subtree is
    /// searched before the next sibling, so the first match in that order wins; returns null when
    /// nothing matches.
    /// </summary>
    private Transform RecursiveFindChild(Transform parent, string childName)
    {
        foreach (Transform child in parent)
        {
            if (child.name == childName)
            {
                return child;
            }
            else
            {
                Transform found = RecursiveFindChild(child, childName);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    private void OnEnable()
    {
        StartCoroutine(SimulateEffect());
    }

    private void OnDestroy()
    {
        if (headBone)
        {
            headBone.transform.localScale = Vector3.one;

            // only re-enable ignore colliders between head colliders. 
            if (headBone)
            {
                Collider headCollider = headBone.GetComponent<Collider>();
                if (headCollider)
                {
                    Collider[] colliders = headBone.GetComponentsInChildren<Collider>();
                    foreach (Collider colliderInstance in colliders)
                    {
                        if (colliderInstance != headCollider)
                        {
                            // Collisions turned off in Awake are turned back on for the same
                            // pairs.
                            Physics.IgnoreCollision(colliderInstance, headCollider, false);
                        }
                    }
                }
            }
        }
    }

    private IEnumerator SimulateEffect()
    {
        // wait for awake
        yield return null;

        // animate scale
        float time = Time.time;
        float blend = 0;

        if (!string.IsNullOrEmpty(headChangedOneshot))
        {
            if (headBone)
            {
                RuntimeManager.PlayOneShotAttached(headChangedOneshot, headBone.gameObject);
            }
        }

        while (blend <= 1f)
        {
            yield return null;
            // Fraction of headChangeSeconds passed since the start; with 0.5 s, a frame at 0.25 s
            // gives 0.5, so a target scale of 2 gives 1.5.
            blend = (Time.time - time) / headChangeSeconds;

            if (headBone)
            {
                // The loop ends only after blend passes 1, and Vector3.Lerp clamps its fraction,
                // so the last frame sets exactly the target scale.
                headBone.transform.localScale = Vector3.Lerp(Vector3.one, new Vector3(headTargetScale, headTargetScale, headTargetScale), blend);
            }
        }

        // The whole run lasts about two changes plus this hold: 0.5 + 10 + 0.5 seconds with the
        // default values.
        yield return new WaitForSeconds(effectLastForSeconds);
        blend = 0;

        time = Time.time;

        if (!string.IsNullOrEmpty(headRevertedOneshot))
        {
            if (headBone)
            {
                RuntimeManager.PlayOneShotAttached(headRevertedOneshot, headBone.gameObject);
            }
        }

        while (blend <= 1f)
        {
            yield return null;
            blend = (Time.time - time) / headChangeSeconds;

            if (headBone)
            {
                headBone.transform.localScale = Vector3.Lerp(new Vector3(headTargetScale, headTargetScale, headTargetScale), Vector3.one, blend);
            }
        }

        Destroy(this);
    }
}
