/*
 * Predicate that is true when every listed requirement is met. A null or empty list counts as
 * true.
 */
using UnityEngine;

public class MissionCommonRequirementPredicate : PredicateComponent
{
	[SerializeField]
	private MissionCommonComponentRequirement[] requirements = null;

	public override bool IsTrue()
	{
		if (requirements != null)
		{
			for (int i = 0; i < requirements.Length; i++)
			{
				if (!requirements[i].IsRequirementsMet())
				{
					return false;
				}
			}
		}

		return true;
	}
}
