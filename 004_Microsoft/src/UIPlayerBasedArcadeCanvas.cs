/*
 * A player-based arcade canvas that force-hides its trash dispenser and rainbow board child
 * canvases on Awake, after the base Awake, and exposes them through getters.
 */
using UnityEngine;
using Rewired;

public class UIPlayerBasedArcadeCanvas : UIPlayerBasedCanvas
{
    [SerializeField] UIPlayerBasedTrashDispensorCanvas trashDispensorCanvas;
    [SerializeField] UIPlayerBasedRainbowBoardCanvas rainbowBoardCanvas;

    protected override void Awake() 
	{
        base.Awake();

        trashDispensorCanvas?.ForceHide();
        rainbowBoardCanvas?.ForceHide();
    }

    public UIPlayerBasedTrashDispensorCanvas GetPlayerBasedTrashDispensorCanvas() {
        return trashDispensorCanvas;
    }


    public UIPlayerBasedRainbowBoardCanvas GetPlayerBasedRainbowBoardCanvas() {
        return rainbowBoardCanvas;
    }
}
