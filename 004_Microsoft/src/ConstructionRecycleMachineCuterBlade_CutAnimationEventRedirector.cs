using UnityEngine;

/// <summary>
/// Passes animation events from this object up to the blade on this object or a parent. Each call
/// looks the blade up again, and nothing happens if none is found.
/// </summary>
[DisallowMultipleComponent]
public class ConstructionRecycleMachineCuterBlade_CutAnimationEventRedirector : MonoBehaviour
{
	public void AnimationEvent_CutCorrect()
	{
		ConstructionRecycleMachineCuterBlade componentInParent = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();
		if (componentInParent)
		{
			componentInParent.AnimationEvent_CutCorrect();
		}
	}

	public void AnimationEvent_CutWrong()
	{
		ConstructionRecycleMachineCuterBlade componentInParent = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();
		if (componentInParent)
		{
			componentInParent.AnimationEvent_CutWrong();
		}
	}

	public void AnimationEvent_CutFinished()
	{
		ConstructionRecycleMachineCuterBlade componentInParent = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();
		if (componentInParent)
		{
			componentInParent.AnimationEvent_CutFinished();
		}
	}
}
