using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the colour of the stand the player is currently on.
/// </summary>
public class UIPlayerBasedRainbowBoardInGame : UIPlayerBasedElement
{
	[SerializeField] private Image currentStandImage = null;

	public void SetCurrentStandColor(Color color)
	{
		if(currentStandImage)
		{
			currentStandImage.color = color;
		}
	}
}
