using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class UIPlayerBasedTrashDispensorRoundStartPrompt : UIPlayerBasedElement
{
	[SerializeField] private Text text = null;

	private Animator animator;

	protected override void Awake()
	{
		base.Awake();

		animator = GetComponent<Animator>();
	}

	public void Show(string promptText)
	{
		// Shows first, then sets the text; a null text component still shows the prompt.
		Show();

		if(text)
		{
			text.text = promptText;
		}
	}

	public override void Hide()
	{
		if(!IsShowing())
		{
			return;
		}

		// With an Animator, hiding is left to the "tHide" animation, so base.Hide is not called
		// here.
		if(animator)
		{
			animator.SetTrigger("tHide");
		}
		else
		{
			base.Hide();
		}
	}
}
