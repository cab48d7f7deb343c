/*
 * One order slot on the board. Set and SetEmpty record the pending order, trigger the "tNext"
 * animation and play a bell. The sprites change only when AnimationEvent_Next runs, so the visible
 * swap lines up with that animation event rather than with the call.
 */
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class IceCreamOrderDisplayOrder : MonoBehaviour
{
    [SerializeField]
    private IceCreamOrderDisplayOrderScoop[] orderScoops;

    [SerializeField]
    private Animator animator;

    [SerializeField]
    [EventRef]
    private string changedSound = "event:/Objects/IceCreamJob/Objects_IceCreamJob_OrderBell";
    [SerializeField]
    private SoundRoomData soundRoom;

    private IceCreamJobOrderScriptableObject nextDisplayData;

    /// <summary>
    /// Reads nextDisplayData when the event fires, so if Set is called twice before it, only the
    /// latest order is drawn.
    /// </summary>
    private void AnimationEvent_Next()
    {
        if (nextDisplayData)
        {
            Set_Internal(nextDisplayData);
        }
        else
        {
            SetEmpty_Internal();
        }
    }

    public void Set(IceCreamJobOrderScriptableObject displayData, bool bForce = false)
    {
        // Repeating the current order does nothing unless bForce is passed. Forcing replays the
        // animation and bell for the same order.
        if (nextDisplayData == displayData && !bForce)
        {
            return;
        }

        nextDisplayData = displayData;

        if (animator)
        {
            animator.SetTrigger("tNext");
        }

        if (!string.IsNullOrEmpty(changedSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, changedSound, transform.position);
        }
    }

    private void SetEmpty_Internal()
    {
        for (int orderIndex = 0; orderIndex < orderScoops.Length; orderIndex++)
        {
            if (orderScoops[orderIndex])
            {
                orderScoops[orderIndex].Set(null, null, null);
            }
        }
    }

    private void Set_Internal(IceCreamJobOrderScriptableObject displayData)
    {
        int orderIndex = 0;

        // The sauce and sprinkle sprites are shared by every filled scoop slot. Each one is null
        // when its data is missing.
        var sauceSprite = displayData.sauceData ? displayData.sauceData.GetSprite() : null;
        var sprinklesSprite = displayData.sprinklesData ? displayData.sprinklesData.GetSprite() : null;

        // orderScoops must hold at least as many entries as scoopData. Example: a two-scoop order
        // on three slots fills slots 0 and 1, and the loop below clears slot 2.
        for (; orderIndex < displayData.scoopData.Length; orderIndex++)
        {
            if (orderScoops[orderIndex])
            {
                var scoopSprite = displayData.scoopData[orderIndex] ? displayData.scoopData[orderIndex].GetSprite() : null;

                orderScoops[orderIndex].Set(scoopSprite, sauceSprite, sprinklesSprite);
            }
        }

        for (; orderIndex < orderScoops.Length; orderIndex++)
        {
            if (orderScoops[orderIndex])
            {
                orderScoops[orderIndex].Set(null, null, null);
            }
        }
    }

    public void SetEmpty()
    {
        // Already empty means no animation or bell, so repeated clears are silent.
        if (!nextDisplayData)
            return;

        nextDisplayData = null;

        if (animator)
        {
            animator.SetTrigger("tNext");
        }

        if (!string.IsNullOrEmpty(changedSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, changedSound, transform.position);
        }
    }
}
