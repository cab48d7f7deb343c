/*
 * Animator state behaviour that shows chosen main-menu canvases when its state is entered and
 * hides them when the state is left. The serialized showMask picks which of the three canvas types
 * are affected. Each canvas is looked up in the scene at call time rather than cached.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenuAnimationStateMachine : StateMachineBehaviour
{
	/// <summary>
	/// Bit flags, so one state can drive several canvases: a mask of 3 (MainMenu | World) shows and
	/// hides both the main and world canvases and leaves the arcade canvas alone.
	/// </summary>
	public enum MainMenuStateMask
	{
		MainMenu = 0x1,
		World = 0x2,
		Arcade = 0x4
	}

	[SerializeField]
	private MainMenuStateMask showMask;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		base.OnStateEnter(animator, stateInfo, layerIndex);
		Show();
	}

	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		base.OnStateExit(animator, stateInfo, layerIndex);
		Hide();
	}

	/// <summary>
	/// Each lookup passes true, so inactive canvases are found too. A canvas missing from the scene
	/// is skipped without error.
	/// </summary>
	private void Hide()
	{
		if ((showMask & MainMenuStateMask.MainMenu) != 0)
		{
			UIMainMenuCanvas uIMainMenuCanvas = UnityEngine.Object.FindObjectOfType<UIMainMenuCanvas>(true);
			if (uIMainMenuCanvas)
			{
				uIMainMenuCanvas.Hide();
			}
		}
		if ((showMask & MainMenuStateMask.World) != 0)
		{
			UIMainMenuWorldCanvas uIMainMenuWorldCanvas = UnityEngine.Object.FindObjectOfType<UIMainMenuWorldCanvas>(true);
			if (uIMainMenuWorldCanvas)
			{
				uIMainMenuWorldCanvas.Hide();
			}
		}
		if ((showMask & MainMenuStateMask.Arcade) != 0)
		{
			UIMainMenuArcadeCanvas uIMainMenuArcadeCanvas = UnityEngine.Object.FindObjectOfType<UIMainMenuArcadeCanvas>(true);
			if (uIMainMenuArcadeCanvas)
			{
				uIMainMenuArcadeCanvas.Hide();
			}
		}
	}

	private void Show()
	{
		if ((showMask & MainMenuStateMask.MainMenu) != 0)
		{
			UIMainMenuCanvas uIMainMenuCanvas = UnityEngine.Object.FindObjectOfType<UIMainMenuCanvas>(true);
			if (uIMainMenuCanvas)
			{
				uIMainMenuCanvas.Show();
			}
		}
		if ((showMask & MainMenuStateMask.World) != 0)
		{
			UIMainMenuWorldCanvas uIMainMenuWorldCanvas = UnityEngine.Object.FindObjectOfType<UIMainMenuWorldCanvas>(true);
			if (uIMainMenuWorldCanvas)
			{
				uIMainMenuWorldCanvas.Show();
			}
		}
		if ((showMask & MainMenuStateMask.Arcade) != 0)
		{
			UIMainMenuArcadeCanvas uIMainMenuArcadeCanvas = UnityEngine.Object.FindObjectOfType<UIMainMenuArcadeCanvas>(true);
			if (uIMainMenuArcadeCanvas)
			{
				uIMainMenuArcadeCanvas.Show();
			}
		}
	}
}
