/*
 * Holds a list of loading-screen entries and returns the first one that fits a game mode and
 * holiday, where None in an entry matches any value. Entry order decides which entry wins.
 */
using UnityEngine;

public class UILoadingMode : MonoBehaviour
{
    [SerializeField] private UILoadingModeData[] modeDatas = null;

    public bool GetLoadingScreen(out UILoadingModeData data, ServerTypeGame gameMode, WobblyHoliday holiday)
    {
        data = default(UILoadingModeData);

        foreach (var modeData in modeDatas)
        {
            // With entries (Christmas, None) and (None, Race), a query for Race on no holiday
            // skips the first entry and returns the second.
            if (modeData.holiday != holiday && modeData.holiday != WobblyHoliday.None)
            {
                continue;
            }

            if (gameMode != modeData.gameMode && modeData.gameMode != ServerTypeGame.None)
            {
                continue;
            }

            data = modeData;
            return true;
        }

        return false;
    }
}
