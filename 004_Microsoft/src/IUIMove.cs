/*
 * Receives UI axis move events and reports the held move direction.
 */
using UnityEngine.EventSystems;

public interface IUIMove
{
	void OnUIMove(AxisEventData axisEvent);

	UIMoveDirectionHold GetHoldingButtonDirection();
}
