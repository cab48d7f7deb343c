/*
 * Holds one roller coaster cart's rigidbody, its current and previous track nodes and its
 * enter/exit interaction. The constructor makes the body kinematic and interpolated. Callers ask
 * whether the cart has reached its current node and whether the interaction reports a driver
 * controller.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public class RollerCoasterCartPart
{
	public Rigidbody rigidbody;

	public RollerCoasterNode currentNode;

	public RollerCoasterNode previousNode;

	public ActionEnterExitInteract actionEnter;

	public RollerCoasterCartPart(Rigidbody rigidbody, RollerCoasterNode currentNode, RollerCoasterNode previousNode, ActionEnterExitInteract actionEnter)
	{
		this.rigidbody = rigidbody;
		this.currentNode = currentNode;
		this.previousNode = previousNode;
		this.actionEnter = actionEnter;
		rigidbody.isKinematic = true;
		rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
	}

	public bool IsAtCurrentNode()
	{
		// A destroyed rigidbody or a missing node counts as not arrived instead of throwing.
		if (!rigidbody || !currentNode)
		{
			return false;
		}
		return currentNode.IsApproximatelyThere(rigidbody.position);
	}

	public bool HasDriver()
	{
		return actionEnter.GetDriverController();
	}
}
