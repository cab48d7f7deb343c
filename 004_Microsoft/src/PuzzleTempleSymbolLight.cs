/*
 * Shows a timed light for one symbol: SetLit turns on either the lit or the fail object, playing
 * the sound only for a normal light, and a coroutine switches back to unlit after the given
 * seconds. Calling SetLit again cancels the pending turn-off, so the newest timing wins.
 */
using System.Collections;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleTempleSymbolLight : MonoBehaviour
{
	[SerializeField]
	private GameObject litGameObject;

	[SerializeField]
	private GameObject unlitGameObject;

	[SerializeField]
	private GameObject failGameObject;

	[SerializeField]
	private char symbolKey;

	[SerializeField]
	[EventRef]
	private string sound = "event:/Objects/Temple/Objects_SimonSays_Snake";

	[SerializeField]
	private SoundRoom soundRoom = SoundRoom.Temple_SimonSays;

	private Coroutine coroutine;

	public void SetLit(float litForSeconds, bool bFail)
	{
		// Stopping the earlier timer keeps its TurnOff from switching the new light off early.
		if (coroutine != null)
		{
			StopCoroutine(coroutine);
		}
		Set(bLit: true, bFail);
		coroutine = StartCoroutine(TurnOff(litForSeconds, bFail));
	}

	private void Set(bool bLit, bool bFail)
	{
		if (litGameObject)
		{
			litGameObject.SetActive(bLit && !bFail);
		}
		if (failGameObject)
		{
			failGameObject.SetActive(bLit && bFail);
		}
		if (unlitGameObject)
		{
			unlitGameObject.SetActive(!bLit);
		}
		if (bLit && !bFail)
		{
			WobblySoundRoomManager.PlayOneShot(soundRoom, sound, transform.position);
		}
	}

	private IEnumerator TurnOff(float seconds, bool bFail)
	{
		yield return new WaitForSeconds(seconds);
		Set(bLit: false, bFail);
	}

	public char GetSymbolKey()
	{
		return symbolKey;
	}
}
