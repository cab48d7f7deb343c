/*
 * Sets each treasure-map piece's sprite once in Awake: the found sprite when its mission
 * requirement is met, and the not-found sprite otherwise.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
internal class UISewerTreasureMapPiece
{
	[SerializeField]
	private Image image;

	[SerializeField]
	private Sprite foundSprite;

	[SerializeField]
	private Sprite notFoundSprite;

	[SerializeField]
	private MissionCommonComponentRequirement foundRequirement;

	public void Apply()
	{
		if (image)
		{
			// A piece with no requirement assigned always shows its found sprite.
			image.sprite = ((foundRequirement == null || foundRequirement.IsRequirementsMet()) ? foundSprite : notFoundSprite);
		}
	}
}
internal class UISewerTreasureMap : MonoBehaviour
{
	[SerializeField]
	private UISewerTreasureMapPiece[] mapPieces;

	private void Awake()
	{
		for (int i = 0; i < mapPieces.Length; i++)
		{
			mapPieces[i].Apply();
		}
	}
}
