/*
 * Fills one objective row. It tints the paint image with the data's target color and writes "hits
 * / target", for example "2 / 5". Each part is skipped when its UI reference is missing.
 */
using TMPro;
using UnityEngine;

public class ArtStudioLargeEaselPaintObjective : UIElement
{
	[SerializeField]
	private TextMeshProUGUI countText;

	[SerializeField]
	private ArtStudioLargeEaselPaintImage paintImage;

	public void Set(ArtStudioModelData data, sbyte hits)
	{
		if (paintImage)
		{
			ColorScriptableObject targetColor = data.GetTargetColor();
			if (targetColor != null)
			{
				paintImage.SetColor(targetColor.GetColor());
			}
		}
		if (countText)
		{
			byte targetHits = data.GetTargetHits();
			// Mathf.Clamp checks the minimum first, so a negative count becomes 0 (-1 → 0). A
			// non-negative count passes unchanged because the upper bound is the count itself.
			hits = (sbyte)Mathf.Clamp((int)hits, 0, (int)hits);
			countText.text = hits.ToString() + " / " + targetHits.ToString();
		}
	}
}
