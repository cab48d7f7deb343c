/*
 * Switches between two groups of objects when the base class toggles its state: active turns
 * `onObjects` on and `offObjects` off, and inactive does the reverse.
 */
using UnityEngine;

public class TimeOfDayObjectSwitch : TimeOfDayObject
{
    [SerializeField] private GameObject[] onObjects;
    [SerializeField] private GameObject[] offObjects;

    protected override void SetObjectActive(bool bActive)
    {
        GameObject[] trueSet = null;
        GameObject[] falseSet = null;

        // Picking which array to enable and which to disable lets one pair of loops serve both
        // states.
        if (bActive)
        {
            trueSet = onObjects;
            falseSet = offObjects;
        }
        else
        {
            trueSet = offObjects;
            falseSet = onObjects;
        }

        // Enabling runs before disabling, so an object listed in both arrays ends up inactive.
        if (trueSet != null)
            for (int i = 0; i < trueSet.Length; i++)
                trueSet[i].SetActive(true);

        if (falseSet != null)
            for (int i = 0; i < falseSet.Length; i++)
                falseSet[i].SetActive(false);
    }
}
