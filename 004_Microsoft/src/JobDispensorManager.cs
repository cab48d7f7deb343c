/*
 * Registers job dispensers as they assign themselves and raises events on add and remove. It
 * offers lookups by GUID or by subclass, each returning the first match or null.
 */
using System;
using System.Collections.Generic;

[UnitySingleton(UnitySingletonAttribute.Type.Global, true)]
public class JobDispensorManager : UnitySingleton<JobDispensorManager>
{
	public Action<JobDispensorBehaviour> onAssigned;

	public Action<JobDispensorBehaviour> onUnassigned;

	private List<JobDispensorBehaviour> jobDispensors = new();

	public void Assign(JobDispensorBehaviour jobDispensor) 
	{ 
		jobDispensors.Add(jobDispensor);
		onAssigned?.Invoke(jobDispensor);
	}

	public void Unassign(JobDispensorBehaviour jobDispensor) 
	{ 
		jobDispensors.Remove(jobDispensor);
		onUnassigned?.Invoke(jobDispensor);
	}

	/// <summary>
	/// Linear scan; returns the first dispenser whose GUID matches, or null.
	/// </summary>
	public JobDispensorBehaviour FindJobDispensorByGUID(Guid guid) => jobDispensors.Find((JobDispensorBehaviour x) => x.GetGUID() == guid);

	public JobDispensorBehaviour GetJobDispensorByType<T>() where T : JobDispensorBehaviour
	{
		for (int i = 0; i < jobDispensors.Count; i++)
		{
			// The is test also matches subclasses of T, and the result is returned as the base
			// type.
			if (jobDispensors[i] is T)
			{
				return jobDispensors[i];
			}
		}

		return null;
	}
}
