/*
 * Pairs a behaviour name with an addressable asset reference as a serializable entry for inspector
 * lists.
 */
using System;
using UnityEngine.AddressableAssets;

[Serializable]
public class NetworkBehaviourAssetData {
    public string behaviourName;
    public AssetReference assetReference;
}
