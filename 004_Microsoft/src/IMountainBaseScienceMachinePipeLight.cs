/*
 * Server-side pipe light setter; resetSeconds defaults to 1 when omitted.
 */
using UnityEngine;

public interface IMountainBaseScienceMachinePipeLight
{
	void ServerSetLight(ScienceMachinePipeLight pipeLight, float resetSeconds = 1f);
}
