/*
 * A player-based element that only holds a serialized text reference.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedGamemodeUtilsTimer : UIPlayerBasedElement
{
	[SerializeField] Text text;
}
