/*
 * Drives the main menu camera's Animator through two bools. Each Go method sets both bools, so at
 * most one of bPlay and bArcade is true, and the main view has both false.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class MainMenuCamera : GameplayCamera
{
    Animator animator;

    protected override void Awake()
    {
        // The base call comes first so GameplayCamera's own setup runs before the Animator is
        // cached.
        base.Awake();
        animator = GetComponent<Animator>();
    }

    public void GoToPlay()
    {
        if (!animator)
        {
            return;
        }
        animator.SetBool("bPlay", true);
        animator.SetBool("bArcade", false);
    }

    public void GoToMain()
    {
        if (!animator)
        {
            return;
        }
        animator.SetBool("bPlay", false);
        animator.SetBool("bArcade", false);
    }

    public void GoToArcade()
    {
        if (!animator)
        {
            return;
        }
        animator.SetBool("bPlay", false);
        animator.SetBool("bArcade", true);
    }
}
