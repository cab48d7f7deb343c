/*
 * MineOreData holds per-ore settings: type, rewards, money value and a process flag. MineOre hands
 * that data to the rock machine and plays a rock crush when it is broken. Its network lifecycle
 * hooks come from callbacks on the required DynamicObject rather than from inheriting a network
 * behaviour. Subclasses override RegisterRPCs, NetworkStart and Break.
 */
using UnityEngine;

[System.Serializable]
public class MineOreData
{
    public MineOreType mineOreType;
    public RewardData[] rewardDatas;
    /// <summary>
    /// Defaults to 100 unless it is set in the inspector.
    /// </summary>
    public int worthMoney = 100;
    public bool bProcessFull = true;
}

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class MineOre : MonoBehaviour, IRockMachineBreakable
{
    [SerializeField]
    private MineOreData mineOreData;

    DynamicObject dynamicObject;

    HawkNetworking.HawkNetworkObject networkObject;

    void Awake()
    {
        dynamicObject = GetComponent<DynamicObject>();

        dynamicObject.networkStart.AddCallback(NetworkStart);
        dynamicObject.registerRPCs.AddCallback(RegisterRPCs);
    }

    protected virtual void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
    }
    protected virtual void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public virtual void Break(RockMachine rockMachine)
    {
        if (rockMachine)
        {
            rockMachine.PlayCrushed(RockMachineCrush.Rock);
        }
    }

    public MineOreData GetMineOreData()
    {
        return mineOreData;
    }
}
