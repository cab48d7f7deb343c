/*
 * Race start countdown that shows one of four images and plays its sound for 3, 2, 1 and go.
 */
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;

public class UIRaceJobComponentJobStartCountdown : UIPlayerBasedElement
{
    [SerializeField]
    GameObject goImage = null;

    [SerializeField]
    GameObject threeImage = null;

    [SerializeField]
    GameObject twoImage = null;

    [SerializeField]
    GameObject oneImage = null;
    
    [SerializeField]
    [EventRef]
    string threeCountSound = "event:/UI/UI_Racing_StartCount_3";

    [SerializeField]
    [EventRef]
    string twoCountSound = "event:/UI/UI_Racing_StartCount_2";

    [SerializeField]
    [EventRef]
    string oneCountSound = "event:/UI/UI_Racing_StartCount_1";

    [SerializeField]
    [EventRef]
    string goCountSound = "event:/UI/UI_Racing_StartCount_Go";



    protected override void Awake()
    {
        base.Awake();

        // Nothing is visible until the first SetCountdown call.
        HideAllImages();
    }

    void HideAllImages()
    {
        // Does nothing unless all four images are assigned.
        if (!goImage || !threeImage || !twoImage || !oneImage)
        {
            return;
        }

        goImage.SetActive(false);
        threeImage.SetActive(false);
        twoImage.SetActive(false);
        oneImage.SetActive(false);
    }

    /// <summary>
    /// Each call hides all the images first, so only the current count is visible. For example, 2
    /// shows the two image and plays its sound, 0 shows go, and any value above 3 leaves everything
    /// hidden with no sound.
    /// </summary>
    public void SetCountdown(ulong secondsRemaining)
    {
        if (!goImage || !threeImage || !twoImage || !oneImage)
        {
            return;
        }

        HideAllImages();
        switch (secondsRemaining)
        {
            case 0:
                goImage.SetActive(true);
                RuntimeManager.PlayOneShot(goCountSound);
                break;
            case 1:
                oneImage.SetActive(true);
                RuntimeManager.PlayOneShot(oneCountSound);
                break;
            case 2:
                twoImage.SetActive(true);
                RuntimeManager.PlayOneShot(twoCountSound);
                break;
            case 3:
                threeImage.SetActive(true);
                RuntimeManager.PlayOneShot(threeCountSound);
                break;
            default:
                break;
        }
    }
}
