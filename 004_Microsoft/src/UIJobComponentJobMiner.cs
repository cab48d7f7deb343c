/*
 * Shows mined ores one after another using a fixed pool of child UIJobMinerOreDisplay objects.
 * EnqueueDisplay queues the data, and Update hands the next item to a free display whenever no
 * display is mid-entry. The display's onDisplayIn callback ends that wait, starts the display's
 * hide and reports the ore and the player to the callback passed to ShowJobMiner. Displays return
 * to the free pool only through their onForceHide event.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UIJobComponentJobMiner : UIElement
{
    Queue<UIJobMinerOreDisplay> avaliableDisplays = new Queue<UIJobMinerOreDisplay>();
    Queue<MineJobDataSuccessOre> pendingData = new Queue<MineJobDataSuccessOre>();

    OnMinerJobUIAnimationFin onMinerJobUIAnimationFin = null;
    UIJobMinerOreDisplay[] allDisplays = null;

    /// <summary>
    /// True from a display's Show until its onDisplayIn fires, so only one display is entering at a
    /// time.
    /// </summary>
    bool bAwaitingDisplayIn = false;
    PlayerController playerController;

    protected override void Awake()
    {
        base.Awake();
        allDisplays = GetComponentsInChildren<UIJobMinerOreDisplay>(true);

        foreach (UIJobMinerOreDisplay uIJobMinerOreDisplay in allDisplays)
        {
            // Each handler captures its own display, so a ForceHide puts exactly that display back
            // in the pool; the ForceHide call just below runs right away and so fills the pool
            // with every child.
            UIJobMinerOreDisplay localDisplay = uIJobMinerOreDisplay;

            uIJobMinerOreDisplay.onForceHide += () => 
            {
                if (localDisplay)
                {
                    avaliableDisplays.Enqueue(localDisplay);
                }
            };

            uIJobMinerOreDisplay.ForceHide();
            uIJobMinerOreDisplay.onDisplayIn += OnDisplayIn;
        }
    }

    private void Update()
    {
        if (!bAwaitingDisplayIn)
        {
            DisplayNextData();
        }
    }

    internal void EnqueueDisplay(MineJobDataSuccessOre successOre)
    {
        pendingData.Enqueue(successOre);
    }
    internal void ShowJobMiner(PlayerController playerController, OnMinerJobUIAnimationFin onMinerJobUIAnimationFin)
    {
        this.playerController = playerController;
        this.onMinerJobUIAnimationFin = onMinerJobUIAnimationFin;
        Show();
    }

    public void HideJobMiner()
    {
        onMinerJobUIAnimationFin = null;
        Hide();
    }


    void DisplayNextData()
    {
        if (bAwaitingDisplayIn == true || pendingData.Count == 0)
        {
            return;
        }

        // With pending data but no free display, the data stays queued and is retried on the next
        // frame.
        if (avaliableDisplays.Count == 0)
        {
            return;
        }

        UIJobMinerOreDisplay display = avaliableDisplays.Dequeue();

        if (display)
        {
            MineJobDataSuccessOre data = pendingData.Dequeue();
            // Moving the display to the last sibling draws it above the other displays.
            display.transform.SetAsLastSibling();

            display.Show(data);
            bAwaitingDisplayIn = true;
        }
    }

    /// <summary>
    /// The callback is read when the display reports in, so entries that arrive after HideJobMiner
    /// has cleared it are not reported.
    /// </summary>
    void OnDisplayIn(UIJobMinerOreDisplay display)
    {
        bAwaitingDisplayIn = false;
        display.Hide(5.0f);
        onMinerJobUIAnimationFin?.Invoke(display.GetMineJobDataSuccessOre(), playerController);
    }

    public void ClearPending()
    {
        pendingData.Clear();
        if (allDisplays!=null)
        {
            // Every ForceHide below returns its display to the pool, so start from an empty pool.
            avaliableDisplays.Clear();
            foreach (UIJobMinerOreDisplay display in allDisplays)
            {
                if (display)
                {
                    display.ForceHide();
                }
            }
        }

        bAwaitingDisplayIn = false;
    }



    internal delegate void OnMinerJobUIAnimationFin(MineJobDataSuccessOre mineJobDataSuccessOre, PlayerController playerController);
}
