/*
 * Builds the game options page from the saved options data: four on/off toggles, two enum pickers
 * and a chunk-distance choice. Each control starts from the current saved value. On change, it
 * fetches the options data again and writes the new value into it. If there is no options data,
 * nothing is built.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

public class UIOptionsGamePage : UIOptionsPage
{
    [SerializeField]
    private LocalizedString showDroneCameraText;
    [SerializeField]
    private LocalizedString showPetNamesText;
    [SerializeField]
    private LocalizedString showPlayerNamesText;
    [SerializeField]
    private LocalizedString showInputHintsText;
    [SerializeField]
    private LocalizedString splitscreenModeText;
    [SerializeField]
    private LocalizedString physicsPrecisionModeText;
    [SerializeField]
    private LocalizedString chunkDistanceText;

    protected override void CreateOptionsPage_Internal(Rewired.Player player)
    {
        SaveOptionsData data = SaveGameManager.Instance.GetOptionsData();
        if (data != null)
        {
            CreateOptionBool(showDroneCameraText.GetLocalizedString(), data.bShowDroneCam, delegate (bool x)
            {
                // Each change re-fetches the options data and stores it back into the captured
                // variable, so every callback writes to the current data object rather than the
                // one seen when the page was built.
                data = SaveGameManager.Instance.GetOptionsData();
                if (data != null)
                {
                    data.bShowDroneCam = x;
                }
            }
            , false);

            CreateOptionBool(showPetNamesText.GetLocalizedString(), data.bShowPetNames, delegate (bool x)
            {
                data = SaveGameManager.Instance.GetOptionsData();
                if (data != null)
                {
                    data.bShowPetNames = x;
                }
            }
            , false);

            CreateOptionBool(showPlayerNamesText.GetLocalizedString(), data.bShowPlayerNames, delegate (bool x)
            {
                data = SaveGameManager.Instance.GetOptionsData();
                if (data != null)
                {
                    data.bShowPlayerNames = x;
                }
            }
            , false);

            CreateOptionBool(showInputHintsText.GetLocalizedString(), data.bShowInputHints, delegate (bool x)
            {
                data = SaveGameManager.Instance.GetOptionsData();
                if (data != null)
                {
                    data.bShowInputHints = x;
                }
            }
            , false);
            
            CreateEnumOption(splitscreenModeText.GetLocalizedString(), data.splitScreenMode, delegate (SplitscreenMode x)
            {
                data = SaveGameManager.Instance.GetOptionsData();
                if (data != null)
                {
                    data.splitScreenMode = x;
                }
            });

            CreateEnumOption(physicsPrecisionModeText.GetLocalizedString(), data.physicsPrecision, delegate (PhysicsPrecisionMode x)
            {
                data = SaveGameManager.Instance.GetOptionsData();
                if (data != null)
                {
                    data.physicsPrecision = x;
                }
            });

            // The choices are the strings "3", "4" and "5", so the chosen index is turned back
            // into a distance by parsing its string.
            string[] chunkDistanceSelection = new string[3];
            int i = 0;
            for(int j = 3;j <= 5;j++)
            {
                chunkDistanceSelection[i++] = j.ToString();
            }

            // The saved distance is matched as text. For example, 4 becomes "4" and gives index 1,
            // while a value outside 3 to 5 gives -1, which the clamp turns into index 0.
            int chunkDistance = Array.IndexOf(chunkDistanceSelection, ((int)data.chunkDistance).ToString());
            chunkDistance = Mathf.Clamp(chunkDistance, 0, chunkDistanceSelection.Length);

            CreateOption(chunkDistanceText.GetLocalizedString(), chunkDistanceSelection, chunkDistance, delegate (int x)
            {
                data = SaveGameManager.Instance.GetOptionsData();
                if (data != null)
                {
                    // Selecting index 2 stores Convert.ToInt32("5"), which is 5; the list index
                    // itself is never saved.
                    data.chunkDistance = Convert.ToInt32(chunkDistanceSelection[x]);
                }
            }
            , false);
        }
    }
}
