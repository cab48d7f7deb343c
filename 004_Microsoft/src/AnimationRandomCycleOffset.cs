/*
 * At Start, writes a random value between 0 and 1 to the assigned Animator's float parameter named
 * by cycleOffsetName.
 */
using UnityEngine;

public class AnimationRandomCycleOffset : MonoBehaviour
{
    [SerializeField]
    private Animator animator;

    [SerializeField] private string cycleOffsetName = "CycleOffset";
    
    void Start ()
    {
        animator.SetFloat(cycleOffsetName, Random.Range(0f, 1f));
    }
}
