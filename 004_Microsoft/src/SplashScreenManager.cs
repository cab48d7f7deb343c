/*
 * Plays a sequence of splash screens before revealing the content behind them. Awake hides every
 * splash screen, hides the after-content and shows the placeholder object. RunSplashScreen then
 * runs each splash screen in array order, waiting for each to finish, and finally shows the
 * content and hides the placeholder.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SplashScreenManager : MonoBehaviour
{
    [SerializeField] private SplashScreenData[] splashScreens;
    [SerializeField] private SplashScreenData[] splashScreens_DevBuilds; 
    [SerializeField] private GameObject showAfterAllSplashScreens;
    [SerializeField] private GameObject hideAfterAllSplashScreens;
    
    private void Awake()
    {
        for (int i = 0; i < splashScreens.Length; i++)
        {
            splashScreens[i].Hide();
        }
        if (showAfterAllSplashScreens)
        {
            showAfterAllSplashScreens.SetActive(false);
        }
        if (hideAfterAllSplashScreens)
        {
            hideAfterAllSplashScreens.SetActive(true);
        }
    }

    public IEnumerator RunSplashScreen()
    {
        if (showAfterAllSplashScreens)
        {
            // Hidden again here, so a second run starts with the content concealed.
            showAfterAllSplashScreens.SetActive(false);
        }

        for (int i = 0; i < splashScreens.Length; i++)
        {
            SplashScreenData splashScreen = splashScreens[i];
            // Yielding the nested routine waits for this splash screen before the next one starts.
            yield return splashScreen.Run();
        }
        if (showAfterAllSplashScreens)
        {
            showAfterAllSplashScreens.SetActive(true); 
        }
        if (hideAfterAllSplashScreens)
        {
            hideAfterAllSplashScreens.SetActive(false);
        }
    } 
}
