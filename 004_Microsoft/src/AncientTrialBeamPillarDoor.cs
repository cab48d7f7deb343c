using UnityEngine;

/// <summary>
/// The door the beam of the centre pillar opens; its animator plays open or closed.
/// </summary>
public class AncientTrialBeamPillarDoor : MonoBehaviour
{
    private static readonly int AnimatorOpenID = Animator.StringToHash("bOpen");

    [SerializeField] private Animator animator;

    private bool bOpen;

    public void SetOpen(bool bOpen)
    {
        this.bOpen = bOpen;
        if (!animator)
        {
            animator = GetComponent<Animator>();
        }
        if (animator)
        {
            animator.SetBool(AnimatorOpenID, bOpen);
        }
    }
}
