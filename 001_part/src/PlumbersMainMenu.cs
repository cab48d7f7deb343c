/*
 * Starts a round when the arcade machine's player presses any button. Because PlayGame deactivates
 * this menu, Update stops, and the call happens once per menu visit.
 */
using UnityEngine;

public class PlumbersMainMenu : MonoBehaviour
{
    [SerializeField]
    private ArcadeMachinePlumbers plumbers;

    private void Update()
    {
        if (plumbers)
        {
            Rewired.Player player = plumbers.GetPlayer();
            if (player != null && player.GetAnyButton())
            {
                plumbers.PlayGame();
            }
        }
    }
}
