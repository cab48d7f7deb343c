/*
 * Server-side sleep request for a given number of seconds.
 */
using UnityEngine;

public interface ISleepable
{
	void ServerSleep(float seconds);
}
