/*
 * Intro screen that loads the main menu when its video reaches its end, or as soon as any key is
 * pressed, whichever comes first.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class UIIntroCanvas : UICanvas
{
    [SerializeField]
    private VideoPlayer videoPlayer;

    protected override void Awake()
    {
        base.Awake();

        if (videoPlayer)
        {
            videoPlayer.loopPointReached += OnVideoFinished;
        }
    }

    private void Update()
    {
        if (Input.anyKeyDown)
        {
            LoadMainMenu();
        }
    }

    private void LoadMainMenu()
    {
        UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu, null);
    }

    private void OnVideoFinished(VideoPlayer source)
    {
        LoadMainMenu();
    }
}
