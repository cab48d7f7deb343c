/*
 * Tracks the cash value carried by a grabbable bag and shows it as "$N" on a TextMeshPro label
 * that follows the bag's renderer centre each frame. Only the server sets the value: SetMoney
 * applies it locally and sends it by RPC to the other peers, which accept it only from the host.
 * NetworkStart seeds the value from either the override data or the serialized amount. Other code
 * reads the value and type, finds the player holding the bag, and fires the cash-in callback.
 */
using HawkNetworking;
using System.Collections;
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
[RequireComponent(typeof(GrabStat))]
public class MoneyBag : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Raised by OnCashedIn with the player who cashed in and this bag.
    /// </summary>
    public delegate void OnMoneyBagCashedInCallback(PlayerController playerController, MoneyBag moneyBag);
    public OnMoneyBagCashedInCallback onMoneyBagCashedIn;

    /// <summary>
    /// Assigned in RegisterRPCs; SetMoney sends with it.
    /// </summary>
    byte RPC_CLIENT_MONEY_BAG_VALUE_SET;

    [SerializeField] private int money;
    /// <summary>
    /// When set, NetworkStart and GetMoneyRaw use its value in place of the serialized money.
    /// </summary>
    [SerializeField] RewardMoneyData moneyOverride;
    [SerializeField] private TextMeshPro text;
    /// <summary>
    /// Treated as flags: HasMoneyType tests it with a bitwise AND.
    /// </summary>
    [SerializeField] private MoneyType moneyType;
    /// <summary>
    /// Label offset in world space from the renderer's bounds centre, captured once in Awake.
    /// </summary>
    private Vector3 offset;
    /// <summary>
    /// Renderer bounds centre in local space, so it follows the bag's rotation and scale.
    /// </summary>
    private Vector3 center;
    private bool bShouldUpdateText;

    /// <summary>
    /// Label tracking is set up only when both a label and a Renderer exist; otherwise
    /// bShouldUpdateText stays false and no coroutine runs.
    /// </summary>
    private void Awake()
    {
        if (text)
        {
            Renderer r = GetComponent<Renderer>();
            if (r)
            {
                Vector3 worldCenter = r.bounds.center;
                center = transform.InverseTransformPoint(worldCenter);
                offset = text.transform.position - worldCenter;
                bShouldUpdateText = true;
            }
        }
    }

    private void OnEnable()
    {
        // Started on every enable because Unity stops a component's coroutines when it is
        // disabled.
        if (bShouldUpdateText) StartCoroutine(UpdateText());
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server seeds the value. A zero amount sends nothing. When an override exists,
        // its value is used and the serialized money is ignored, even if it is nonzero.
        if (networkObject.IsServer())
        {
            if (moneyOverride == null)
            {
                if (money != 0)
                {
                    SetMoney(money);
                    return;
                }
            }
            else if (moneyOverride.GetMoney() != 0)
            {
                SetMoney(moneyOverride.GetMoney());
                return;
            }
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_MONEY_BAG_VALUE_SET = networkObject.RegisterRPC(ClientMoneyBagValueSet, RPCValidateMask.None);
    }

    IEnumerator UpdateText()
    {
        Transform t = text.transform;
        while (true)
        {
            yield return null;
            // Example: bag at (5,0,0), unrotated, unit scale, center (0,1,0), offset (0,0.5,0)
            // gives a label at (5,1.5,0); the offset is not rotated, so the label keeps a fixed
            // world displacement.
            t.position = transform.position + transform.TransformVector(center) + offset;
        }
    }

    public void OnCashedIn(PlayerController playerController)
    {
        onMoneyBagCashedIn?.Invoke(playerController, this);
    }

    public void SetMoney(int money)
    {
        // No-op on clients or before the network object exists, so clients change the value only
        // through the RPC.
        if (networkObject == null || !networkObject.IsServer()) return;
        SetMoney_Internal(money);
        networkObject.SendRPC(RPC_CLIENT_MONEY_BAG_VALUE_SET, true, RPCRecievers.Others, money);
    }

    void SetMoney_Internal(int money)
    {
        this.money = money;
        if (text)
        {
            // A char plus a string gives a string, e.g. 250 becomes "$250".
            text.text = '$' + money.ToString();
        }
    }

    public void SetMoneyType(MoneyType moneyType)
    {
        this.moneyType = moneyType;
    }

    public int GetMoney()
    {
        return money;
    }

    /// <summary>
    /// Returns the configured override value and ignores any runtime SetMoney; without an override
    /// it returns the current money.
    /// </summary>
    public int GetMoneyRaw()
    {
        if (moneyOverride != null)
        {
            return moneyOverride.GetMoney();
        }
        return GetMoney();
    }

    public MoneyType GetMoneyType()
    {
        return moneyType;
    }

    public bool HasMoneyType(MoneyType moneyType)
    {
        // True if the two share any flag, so a combined mask matches a bag with any one of its
        // types.
        return (moneyType & this.moneyType) != 0;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    /// <summary>
    /// Returns the first current grabber's controller, or else the DynamicObject's last grabber, or
    /// null if neither exists.
    /// </summary>
    public PlayerController GetMoneyOwnerPlayerController()
    {
        GrabStat grabStat = GetComponent<GrabStat>();
        if (!grabStat) return null;

        PlayerCharacter playerCharacter = grabStat.GetFirstGrabber();
        if (playerCharacter)
        {
            return(playerCharacter.GetPlayerController());
        }

        DynamicObject dynamicObject = GetComponent<DynamicObject>();
        if (dynamicObject)
        {
            return dynamicObject.GetLastGrabber();
        }

        return null;
    }

    private void ClientMoneyBagValueSet(HawkNetReader reader, HawkRPCInfo info)
    {
        // Accepts only host-sent values, and the server skips them because SetMoney already
        // applied the value there.
        if (info.sender.IsHost == false) return;
        if (networkObject.IsServer()) return;
        SetMoney_Internal(reader.ReadInt32());
    }
}
