/*
 * Sign-in notice that locks shared input while shown and, on showing, enables only the text
 * entries whose platform matches the running one.
 */
using UnityEngine;

public class UISignInPrompt : UIElement
{
	public override void Show()
	{
		if (IsShowing())
		{
			return;
		}

		base.Show();

		UnitySingleton<ConstantEventSystem>.Instance.LockInput(this);

		RuntimePlatform platform = Application.platform;
		ShowPlatformText(platform);
	}

	public override void Hide()
	{
		base.Hide();

		if (UnitySingleton<ConstantEventSystem>.InstanceExists)
		{
			UnitySingleton<ConstantEventSystem>.Instance.UnlockInput(this);
		}
	}

	[SerializeField] private UISignInPromptData[] promptDatas;

	public void ShowPlatformText(RuntimePlatform platform)
	{
		if (promptDatas != null)
		{
			for (int i = 0; i < promptDatas.Length; i++)
			{
				if (promptDatas[i].text)
				{
					// Every matching entry is shown and all the others are hidden; if nothing
					// matches, no text shows.
					promptDatas[i].text.gameObject.SetActive(promptDatas[i].platform == platform);
				}
			}
		}
	}
}
