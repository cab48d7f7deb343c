/*
 * Inspector-editable asset that stores an array of NetworkBehaviourAssetData; SetData replaces the
 * whole array, and GetNetworkBehaviourDatas returns that same array rather than a copy.
 */
using HawkNetworking;
using UMod;
using UnityEngine;

[CreateAssetMenu(fileName = "NetworkBehavioursAssetData", menuName = "ScriptableObjects/Data/NetworkBehavioursAssetData", order = 1)]
public class NetworkBehavioursAssetData : ScriptableObject
{
    [SerializeField] private NetworkBehaviourAssetData[] behaviourDatas;

    public void SetData(NetworkBehaviourAssetData[] behaviourDatas)
    {
        this.behaviourDatas = behaviourDatas;
    }

    public NetworkBehaviourAssetData[] GetNetworkBehaviourDatas()
    {
        return behaviourDatas;
    }
}
