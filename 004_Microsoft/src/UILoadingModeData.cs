/*
 * A serializable entry that chooses a loading prefab asset reference by holiday and server game
 * type.
 */
using System;
using UnityEngine.AddressableAssets;

[Serializable]
public struct UILoadingModeData
{
    public WobblyHoliday holiday;
    public ServerTypeGame gameMode;
    public AssetReference loadingPrefab;
}
