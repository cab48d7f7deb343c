/*
 * Routes order updates by index to the order slots on the board. Out-of-range ids are ignored, and
 * the number of slots is also the most orders the board can show at once.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class IceCreamOrderDisplay : MonoBehaviour
{
    [SerializeField]
    private IceCreamOrderDisplayOrder[] orderDisplayOrders;

    //Ideal so we have one canvas to get scroll event from.
    [SerializeField]
    private Canvas canvas;

    public void SetEmpty(int orderid)
    {
        // Both negative ids and ids past the last slot return silently. Example: with 3 slots, ids
        // 0 to 2 are accepted.
        if (orderid < 0 || orderid >= orderDisplayOrders.Length)
        {
            return;
        }

        orderDisplayOrders[orderid].SetEmpty();
    }

    public void Set(int orderid, IceCreamJobOrderScriptableObject displayData, bool bForce = false)
    {
        if (orderid < 0 || orderid >= orderDisplayOrders.Length)
        {
            return;
        }

        orderDisplayOrders[orderid].Set(displayData, bForce);
    }

    public int GetMaxOrdersAllowedOnScreen()
    {
        return orderDisplayOrders.Length;
    }
}
