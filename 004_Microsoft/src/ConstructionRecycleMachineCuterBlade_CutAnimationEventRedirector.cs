/*
 * Forwards the cut animation events from the animator's object to the
 * ConstructionRecycleMachineCuterBlade found on it or its parents. It searches again on every
 * event and does nothing if no blade is found; the blade decides what each event does.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionRecycleMachineCuterBlade_CutAnimationEventRedirector : MonoBehaviour
{
	public void AnimationEvent_CutCorrect()
	{
		ConstructionRecycleMachineCuterBlade constructionRecycleMachineCuterBlade = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();
		if (constructionRecycleMachineCuterBlade)
		{
			constructionRecycleMachineCuterBlade.AnimationEvent_CutCorrect();
		}
	}

	public void AnimationEvent_CutWrong()
	{
		ConstructionRecycleMachineCuterBlade constructionRecycleMachineCuterBlade = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();
		if (constructionRecycleMachineCuterBlade)
		{
			constructionRecycleMachineCuterBlade.AnimationEvent_CutWrong();
		}
	}

	public void AnimationEvent_CutFinished()
	{
		ConstructionRecycleMachineCuterBlade constructionRecycleMachineCuterBlade = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();
		if (constructionRecycleMachineCuterBlade)
		{
			constructionRecycleMachineCuterBlade.AnimationEvent_CutFinished();
		}
	}
}
