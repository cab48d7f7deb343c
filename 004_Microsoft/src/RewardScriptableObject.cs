/*
 * Bundles reward data assets and adds them to or removes them from RewardManagerDatabase as one
 * group. A flag rejects a second Register, or an Unregister without a prior Register.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "RewardScriptableObject", menuName = "ScriptableObjects/Data/RewardScriptableObject", order = 1)]
public class RewardScriptableObject : ScriptableObject
{
    [SerializeField] private RewardData[] rewardDatas;

    private bool bRegistered = false;


    /// <summary>
    /// Unity calls OnValidate in the editor when the asset loads or is edited, so the flag starts
    /// clear there.
    /// </summary>
    private void OnValidate()
    {
        bRegistered = false;
    }

    public void Register()
    {
        if (bRegistered)
        {
            Debug.LogError("Already registered");
            return;
        }
        bRegistered = true;

        RewardManagerDatabase.Instance.Register(rewardDatas);
    }
    public void Unregister()
    {
        if (!bRegistered)
        {
            Debug.LogError("Not registered");
            return;
        }
        bRegistered = false;

        RewardManagerDatabase.Instance.Unregister(rewardDatas);
    }
}
