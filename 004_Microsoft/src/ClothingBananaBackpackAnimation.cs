/*
 * Forwards the backpack animator's spawn event to the ClothingBananaBackpack it references.
 */
using UnityEngine;

public class ClothingBananaBackpackAnimation : MonoBehaviour
{
	[SerializeField] private ClothingBananaBackpack backpack;

	public void AnimationEvent_SpawnBanana()
	{
		if (backpack)
		{
			backpack.AnimationEvent_SpawnBanana();
		}
	}
}
