/*
 * Shows a tick when a player is ready and a cross when not, setting the two objects to opposite
 * states. A ready sound plays when the tick is set.
 */
using FMODUnity;
using UnityEngine;

public class UIArcadeLobbyLargeScreenPlayerSlotReady : UIElement
{
    [SerializeField]
    [EventRef]
    private string readySound = "event:/Objects/Arcade/Objects_Arcade_Lobby_PlayModeArea_PlayerReadyBeep";

    [SerializeField]
    private GameObject tickGameObject;

    [SerializeField]
    private GameObject crossGameObject;

    public void SetTicked(bool bTicked)
    {
        if (tickGameObject)
        {
            tickGameObject.SetActive(bTicked);
        }

        // The ready sound plays on each call with true, not only when the state changes. It is
        // skipped while the loading screen shows or if the event path is empty.
        if (bTicked)
        {
            if (!UILoadingCanvas.Instance.IsShowingLoading())
            {
                if (!string.IsNullOrEmpty(readySound))
                {
                    RuntimeManager.PlayOneShot(readySound, transform.position);
                }
            }
        }


        if (crossGameObject)
        {
            crossGameObject.SetActive(!bTicked);
        }
    }
}
