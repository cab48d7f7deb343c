/*
 * Marks a potion object and holds the localized potion name set in the inspector.
 */
using UnityEngine;
using UnityEngine.Localization;

[DisallowMultipleComponent]
public class WizardPotionIdentifier : MonoBehaviour
{
	[SerializeField]
	private LocalizedString nameOfPotion;

	public LocalizedString GetNameOfPotion()
	{
		return nameOfPotion;
	}
}
