/*
 * Two setup hooks that receive a FarmJobSystem, one before job start and one after.
 */
using UnityEngine;

public interface IFarmJobDispensor
{
	void FarmSetup_PreJobStart(FarmJobSystem farmJobSystem);

	void FarmSetup_PostJobStart(FarmJobSystem farmJobSystem);
}
