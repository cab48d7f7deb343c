/*
 * A UI element that tints its one serialized Image with a given color.
 */
using UnityEngine;
using UnityEngine.UI;

public class ArtStudioLargeEaselPaintImage : UIElement
{
	[SerializeField]
	private Image image;

	public void SetColor(Color color)
	{
		image.color = color;
	}
}
