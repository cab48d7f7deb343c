/*
 * A single visibility setter that takes the desired visible state.
 */
using UnityEngine;

public interface IShowGUID
{
	void SetVisible(bool bVisible);
}
