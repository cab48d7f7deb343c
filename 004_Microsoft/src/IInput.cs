/*
 * A networked message type (IHawkMessage) that can also reset its input state.
 */
using HawkNetworking;
using UnityEngine;

public interface IInput : IHawkMessage
{
	void ResetInput();
}
