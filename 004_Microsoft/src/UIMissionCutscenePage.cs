/*
 * Single cutscene page; Next fires the tNext trigger on the Animator cached in Awake, which
 * RequireComponent guarantees is present.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class UIMissionCutscenePage : UIElement
{
	private Animator animator;

	protected override void Awake()
	{
		base.Awake();
		animator = GetComponent<Animator>();
	}

	public void Next()
	{
		if (animator)
		{
			animator.SetTrigger("tNext");
		}
	}
}
