/// <summary>
/// Notified with the WizardPropSmashable potion that was smashed.
/// </summary>
public interface IWizardPropSmashableCallback
{
	void OnSmashedWizardPotion(WizardPropSmashable potion);
}
