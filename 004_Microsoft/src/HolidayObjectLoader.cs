/*
 * Holds per-holiday entries, each naming a prefab asset reference, a parent transform and a
 * world-space flag. Every holiday change received by the loader is forwarded to each entry in
 * array order.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
internal class HolidayObjectLoaderData
{
    [Header("Load this object if hoilday equals the one below")]
    [SerializeField]
    private WobblyHoliday holiday;

    [SerializeField]
    private AssetReference prefabReference;

    [SerializeField]
    private Transform parent;

    [SerializeField]
    private bool bInstantiateInWorldSpace;
    [SerializeField, HideInInspector]
    private GameObject loadedObject;

    public void ApplyHoliday(WobblyHoliday currentHoliday)
    {
    }
}

public class HolidayObjectLoader : MonoBehaviour, IHolidayCallback
{
    [SerializeField]
    private HolidayObjectLoaderData[] loaderDatas;
    public void ApplyHoliday(WobblyHoliday currentHoliday)
    {
        // A null array means there are no entries and no entry is notified.
        if (loaderDatas != null)
        {
            for (int iIndex = 0; iIndex < loaderDatas.Length; iIndex++)
            {
                loaderDatas[iIndex].ApplyHoliday(currentHoliday);
            }
        }
    }
}
