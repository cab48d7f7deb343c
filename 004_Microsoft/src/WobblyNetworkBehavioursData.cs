/*
 * Registers a group of addressable network prefabs with the default HawkNetworkManager and
 * unregisters them later, guarded by a flag against repeated calls. Contains checks membership by
 * AssetGUID.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "WobblyNetworkBehavioursData", menuName = "ScriptableObjects/Data/WobblyNetworkBehavioursData", order = 1)]
public class WobblyNetworkBehavioursData : ScriptableObject
{
    [SerializeField] private AssetReference[] networkBehaviourReferences;

    private bool bRegistered = false;

    /// <summary>
    /// Unity calls OnValidate in the editor when the asset loads or is edited, so the flag is clear
    /// there.
    /// </summary>
    private void OnValidate()
    {
        bRegistered = false;
    }

    public void Register()
    {
        if(bRegistered)
        {
            Debug.LogError("Already registered");
            return;
        }
        // The flag is set even when no manager exists, in which case the prefabs count as
        // registered without having been passed to a manager.
        bRegistered = true;

        if(HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.RegisterPrefabs(networkBehaviourReferences);
        }
    }
    public void Unregister()
    {
        if (!bRegistered)
        {
            Debug.LogError("Not registered");
            return;
        }
        bRegistered = false;

        if (HawkNetworkManager.InstanceExists)
        {
            HawkNetworkManager.DefaultInstance.UnregisterPrefabs(networkBehaviourReferences);
        }
    }

    public bool Contains(AssetReference assetReference)
    {
        // Scans the list in order comparing AssetGUID strings, so two different references to the
        // same asset match.
        for (int i = 0; i < networkBehaviourReferences.Length; i++)
        {
            if(networkBehaviourReferences[i].AssetGUID == assetReference.AssetGUID)
            {
                return true;
            }
        }
        return false;
    }
}
