/*
 * Gives player controllers a new outfit when this animation component plays. The controllers come
 * from `controllersRadius.GetPlayerControllers(true)`, and each one gets an outfit picked at
 * random from `potentialOutfits`. When `delayPreClothingSeconds` is above zero, the outfits are
 * applied by a coroutine after that wait. The coroutine then waits `delayPostClothingSeconds`
 * more, and `IsAnimationPlaying` keeps reporting true until it finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionCommonComponentChangeLocalPlayerClothes : MissionCommonComponentAnimation
{
	[SerializeField]
	private bool bApplyClothingStartOfAnimation = true;

	[SerializeField]
	private PlayerControllersRadius controllersRadius;

	[SerializeField]
	private MissionCommonComponentChangeLocalPlayerClothesData[] potentialOutfits;

	[SerializeField]
	private float delayPreClothingSeconds;

	[SerializeField]
	private float delayPostClothingSeconds;

	private Coroutine delayClothingCoroutine;

	protected override void OnAnimationPlay(bool bPlayingFromAnimator)
	{
		base.OnAnimationPlay(bPlayingFromAnimator);
		if (bApplyClothingStartOfAnimation)
		{
			ApplyClothing();
		}
	}

	private IEnumerator DelayClothing()
	{
		yield return new WaitForSeconds(delayPreClothingSeconds);
		ApplyClothing_Internal();
		yield return new WaitForSeconds(delayPostClothingSeconds);
		delayClothingCoroutine = null;
	}

	public void ApplyClothing()
	{
		// A second call cancels any pending delayed application before scheduling a new one, so
		// only one set of outfits lands per run.
		if (delayClothingCoroutine != null)
		{
			StopCoroutine(delayClothingCoroutine);
			delayClothingCoroutine = null;
		}
		if (delayPreClothingSeconds > 0f)
		{
			delayClothingCoroutine = StartCoroutine(DelayClothing());
		}
		else
		{
			ApplyClothing_Internal();
		}
	}

	private void ApplyClothing_Internal()
	{
		if (!controllersRadius || potentialOutfits == null || potentialOutfits.Length == 0)
		{
			return;
		}
		// Without a radius or with no outfits configured, nothing happens.
		List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(true);
		for (int i = 0; i < playerControllers.Count; i++)
		{
			PlayerController playerController = playerControllers[i];
			if (playerController)
			{
				// The int overload of `Random.Range` excludes its upper bound, so with 3 outfits
				// each controller independently gets index 0, 1 or 2.
				int outfitIndex = Random.Range(0, potentialOutfits.Length);
				potentialOutfits[outfitIndex].Apply(playerController);
			}
		}
	}

	public override bool IsAnimationPlaying()
	{
		// Still counts as playing while the delay coroutine runs, so callers waiting on this
		// component also wait out both delays.
		if (!base.IsAnimationPlaying())
		{
			return delayClothingCoroutine != null;
		}
		return true;
	}
}
