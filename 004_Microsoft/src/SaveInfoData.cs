/*
 * Remembers the last opened save slot; PostLoad clamps it to 1 through Max_Save_Slots, so 0
 * becomes 1 and 9 becomes 5.
 */
using UnityEngine;

[System.Serializable]
public class SaveInfoData : ISaveGame
{
    public int lastLoadedSlot;

    public bool bModSafetyTip = false;

    public void Default()
    {
        lastLoadedSlot = 1;
    }

    public void PreSave()
    {

    }

    public void PostLoad()
    {
        lastLoadedSlot = Mathf.Clamp(lastLoadedSlot, 1, SaveGameManager.Max_Save_Slots);
    }

    public bool IsValid()
    {
        return true;
    }
}
