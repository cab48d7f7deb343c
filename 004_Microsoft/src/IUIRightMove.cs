/*
 * Same shape as IUIMove, but for right move events and the held right direction.
 */
using UnityEngine.EventSystems;

public interface IUIRightMove
{
	void OnUIRightMove(AxisEventData axisEvent);

	UIMoveDirectionHold GetHoldingRightButtonDirection();
}
