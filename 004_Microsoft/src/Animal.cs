/*
 * Drives a networked animal's animation and sound. On network start it finds the child Animator,
 * gives it a random cycle offset and caches an optional PetSound. AI code then calls SetSpeed and
 * SetEating every frame to feed animator parameters, while sound and flourish are one-off requests
 * from outside.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class Animal : HawkNetworkBehaviour
{
    [SerializeField, EventRef]
    private string sound = "event:/Objects/Farm/Objects_Chicken";
    [SerializeField]
    private bool bUseSound = true;
    [SerializeField]
    private bool bAllowedToEat = true;

    private Animator animator;
    private PetSound petSound;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        animator = GetComponentInChildren<Animator>(true);

        if (animator)
        {
            // Random.value lies in 0..1, so animals from one prefab start their cycles out of step
            // rather than in unison.
            animator.SetFloat("CycleOffset", Random.value);
        }

        petSound = GetComponent<PetSound>();
    }

    public void PlayAnimalSound()
    {
        if (bUseSound && !string.IsNullOrEmpty(sound))
        {
            RuntimeManager.PlayOneShotAttached(sound, gameObject);
        }
    }

    public void Flourish_Internal()
    {
        if (animator)
        {
            animator.SetTrigger("tFlourish");
        }
    }

    public void SetSpeed(float speed)
    {
        // The animator is updated only while its object is active in the hierarchy, but the
        // PetSound still receives every speed.
        if (animator && animator.gameObject.activeInHierarchy)
        {
            animator.SetFloat(Animator_Speed_ID, speed);
        }

        if (petSound)
        {
            petSound.SetSpeed(speed);
        }
    }

    public void SetEating(bool bEating)
    {
        // An animal that may not eat never touches the eat bool, so it keeps whatever value it
        // already had.
        if (!IsAllowedToEat()) return;

        if (animator)
        {
            animator.SetBool(Animator_Eat_ID, bEating);
        }
    }

    /// <summary>
    /// Hashed once per type so the per-frame setters avoid a string lookup.
    /// </summary>
    private static int Animator_Speed_ID = Animator.StringToHash("Speed");
    private static int Animator_Eat_ID = Animator.StringToHash("bEat");

    public bool IsAllowedToEat()
    {
        return bAllowedToEat;
    }
}
