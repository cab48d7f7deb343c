/*
 * Spell prop whose animation event hides the child tenticle and turns off the listed objects;
 * closing is allowed only once the tenticle object is inactive.
 */
using UnityEngine;

public class WizardPropSpellBookSpell_Tenticle : WizardPropSpellBookSpell
{
	[SerializeField]
	private GameObject[] turnOffObjectsWhenHide;

	[SerializeField]
	private GameObject tenticle;

	private void AnimationEvent_HideTenticle()
	{
		SewerTenticle sewerTenticle = GetComponentInChildren<SewerTenticle>();
		if (sewerTenticle)
		{
			sewerTenticle.ServerSetTenticleVisible(bVisible: false);
		}
		foreach (GameObject gameObject in turnOffObjectsWhenHide)
		{
			if (gameObject)
			{
				gameObject.SetActive(false);
			}
		}
	}

	protected override bool IsAllowedToClose()
	{
		return !tenticle.activeInHierarchy;
	}
}
