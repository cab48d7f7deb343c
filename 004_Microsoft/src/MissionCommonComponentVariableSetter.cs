using UnityEngine;

/// <summary>
/// This component can be used for setting variables in inspector using callbacks
/// </summary>
public class MissionCommonComponentVariableSetter : MonoBehaviour
{
	/// <summary>
	/// The inspector callback for applying mission variables
	/// </summary>
	[Header("A component used to apply variable using the Unity inspector callback system")]
	[SerializeField]
	private MissionCommonComponentRequirements requirements = null;
	[SerializeField]
	private MissionCommonVarSetter[] varSetters = null;

	/// <summary>
	/// Applies nothing when requirements is null. All setters run only when the requirements are
	/// met.
	/// </summary>
	public void ApplyMissionVariables()
	{
		if (requirements != null)
		{
			if (requirements.IsRequirementsMet())
			{
				if (varSetters != null)
				{
					foreach (MissionCommonVarSetter varSetter in varSetters)
					{
						varSetter.Apply();
					}
				}
			}
		}
	}
}
