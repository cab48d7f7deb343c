/*
 * Break hook that receives the RockMachine involved.
 */
using UnityEngine;

public interface IRockMachineBreakable
{
	void Break(RockMachine rockMachine);
}
