/*
 * Shows the treasure job's three difficulty options with their prices, and turns each button click
 * into a job request or a not-enough-money prompt. Awake wires the buttons. Show runs the base
 * setup and then fills each price label from the dispensor's settings for that difficulty. Each
 * click handler asks the dispensor whether the base class's player controller can afford that
 * difficulty before it sends the request.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIJobInfoElementTreasure : UIJobInfoElement
{
	[SerializeField]
	private Button easyButton;

	[SerializeField]
	private Button midButton;

	[SerializeField]
	private Button hardButton;

	[SerializeField]
	private TMPro.TextMeshProUGUI easyPriceText;

	[SerializeField]
	private TMPro.TextMeshProUGUI midPriceText;

	[SerializeField]
	private TMPro.TextMeshProUGUI hardPriceText;

	protected override void Awake()
	{
		base.Awake();
		if (easyButton)
		{
			easyButton.onClick.AddListener(OnEasyButtonClicked);
		}
		if (midButton)
		{
			midButton.onClick.AddListener(OnMidButtonClicked);
		}
		if (hardButton)
		{
			hardButton.onClick.AddListener(OnHardButtonClicked);
		}
	}

	public override void Show(JobDispensorBehaviour jobDispensor, System.Action<PlayerController> acceptJobAction, System.Action<PlayerController> declineJobAction)
	{
		base.Show(jobDispensor, acceptJobAction, declineJobAction);
		// Each label reads base.jobDispensor rather than the jobDispensor parameter, so the prices
		// reflect whatever the base Show left in that field.
		UpdateText(easyPriceText, TreasureDifficulty.Easy);
		UpdateText(midPriceText, TreasureDifficulty.Medium);
		UpdateText(hardPriceText, TreasureDifficulty.Hard);
	}

	private void UpdateText(TMPro.TextMeshProUGUI textMesh, TreasureDifficulty difficulty)
	{
		// The direct cast requires the dispensor to be a TreasureJobDispensor. The is-pattern
		// skips the label when the settings come back null. A missing label is skipped before any
		// lookup happens.
		if (textMesh && ((TreasureJobDispensor)base.jobDispensor).GetTreasureSettings(difficulty) is TreasureDifficultySettings treasureDifficultySettings)
		{
			// A cost of zero shows "Free". Any other cost is prefixed with a dollar sign, so a
			// cost of 150 shows "$150".
			if (treasureDifficultySettings.cost == 0)
			{
				textMesh.text = "Free";
			}
			else
			{
				textMesh.text = "$" + treasureDifficultySettings.cost;
			}
		}
	}

	private void OnEasyButtonClicked()
	{
		// The is-pattern checks the type, and the Unity bool check also rejects a destroyed
		// dispensor. The Medium and Hard handlers below differ from this one only in the
		// difficulty they pass.
		if (base.jobDispensor is TreasureJobDispensor treasureJobDispensor && treasureJobDispensor)
		{
			if (treasureJobDispensor.CanAfford(base.playerController, TreasureDifficulty.Easy))
			{
				treasureJobDispensor.ClientRequestTreasureJob(base.playerController, TreasureDifficulty.Easy);
			}
			else
			{
				// When the player can't afford the job, no request is sent and only the prompt
				// appears.
				base.playerBasedUI.GetUIPromptCanvas().ShowPrompt_NotEnoughMoney();
			}
		}
	}

	private void OnMidButtonClicked()
	{
		if (base.jobDispensor is TreasureJobDispensor treasureJobDispensor && treasureJobDispensor)
		{
			if (treasureJobDispensor.CanAfford(base.playerController, TreasureDifficulty.Medium))
			{
				treasureJobDispensor.ClientRequestTreasureJob(base.playerController, TreasureDifficulty.Medium);
			}
			else
			{
				base.playerBasedUI.GetUIPromptCanvas().ShowPrompt_NotEnoughMoney();
			}
		}
	}

	private void OnHardButtonClicked()
	{
		if (base.jobDispensor is TreasureJobDispensor treasureJobDispensor && treasureJobDispensor)
		{
			if (treasureJobDispensor.CanAfford(base.playerController, TreasureDifficulty.Hard))
			{
				treasureJobDispensor.ClientRequestTreasureJob(base.playerController, TreasureDifficulty.Hard);
			}
			else
			{
				base.playerBasedUI.GetUIPromptCanvas().ShowPrompt_NotEnoughMoney();
			}
		}
	}
}
