using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One splash screen entry. It plays its animator's "Play" state to the end, optionally waits, then
/// hides the object.
/// </summary>
[Serializable]
public class SplashScreenData
{
    #region Fields

    [SerializeField] private Animator animator;
    [SerializeField] private GameObject splashScreenGO;
    [SerializeField] private float waitAfterAnimation;
    [SerializeField] private bool bDevelopmentBuildsOnly;
    #endregion

    public void Hide()
    {
        if (splashScreenGO)
        {
            splashScreenGO.SetActive(false);
        }
    }

    public IEnumerator Run()
    {
        // Entries flagged for development builds only are always skipped here, whatever the build
        // type.
        if (!bDevelopmentBuildsOnly)
        {
            // Do splashscreen animation if we have the gameobject and the animator
            if (splashScreenGO && animator)
            {
                if (splashScreenGO)
                {
                    splashScreenGO.SetActive(true);
                }

                // Set animations to play
                if (animator)
                {
                    animator.Play("Play");
                    // Update(0) applies the Play state at once, so the state info read below
                    // refers to it and not to the previous state.
                    animator.Update(0);

                    // Wait a frame for animator to start playing animations
                    yield return null;

                    // Wait until animation normalized time is over 100% meaning animation has completed
                    while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1)
                    {
                        yield return null;
                    }

                    // Wait one extra frame for animation event exit to happen
                    yield return null;
                }
                // Extra hold time in seconds; zero or negative means no wait.
                if(waitAfterAnimation > 0.0f)
                {
                    yield return new WaitForSeconds(waitAfterAnimation);
                }
                // Disable object at end of the animation
                if (splashScreenGO)
                {
                    splashScreenGO.SetActive(false);
                }
            }
        }
    }
}
