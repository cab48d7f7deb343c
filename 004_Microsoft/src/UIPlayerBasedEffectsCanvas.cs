using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// Holds per-player effects; the sleep effect is loaded from Addressables when first needed.
/// </summary>
public class UIPlayerBasedEffectsCanvas : UIPlayerBasedCanvas
{
	/* Variables */

	[SerializeField] private Transform content = null;
	[SerializeField] private AssetReference sleepEffectReference = null;
	[SerializeField] private UIPlayerBasedEffectsFade fadeCircleEffect = null;

	private UIPlayerBasedEffectsSleep sleepEffect_Instance;
	private bool bIsLoadingSleepEffect = false;
	private bool bIsSleeping = false;

	/* Functions */

	protected override void Awake()
	{
		base.Awake();
	}

	public  void SetSleepingEffectOn(bool bIsSleeping)
	{
		this.bIsSleeping = bIsSleeping;

		// A request made while loading is not repeated; the loaded callback reads bIsSleeping, so
		// the latest request wins.
		if(bIsSleeping)
		{
			if(sleepEffect_Instance)
			{
				sleepEffect_Instance.Sleep();
			}
			else if(bIsLoadingSleepEffect)
			{

			}
			else
			{
				if(content && sleepEffectReference != null && sleepEffectReference.RuntimeKeyIsValid())
				{
					bIsLoadingSleepEffect = true;

					sleepEffectReference.InstantiateAsync(content, false).Completed += SleepingLoaded;
				}
			}
		}
		else
		{
			if(sleepEffect_Instance)
			{
				sleepEffect_Instance.WakeUp();
			}
		}
	}

	private void SleepingLoaded(AsyncOperationHandle<GameObject> handle)
	{
		bIsLoadingSleepEffect = false;
		if(handle.Status == AsyncOperationStatus.Succeeded)
		{
			sleepEffect_Instance = handle.Result.GetComponent<UIPlayerBasedEffectsSleep>();
			// If the player woke before loading finished, the instance is released at once instead
			// of being shown.
			if(sleepEffect_Instance && bIsSleeping)
			{
				sleepEffect_Instance.onWakedUp += OnSleepingWakedUp;
				sleepEffect_Instance.Sleep();
			}
			else
			{
				Addressables.ReleaseInstance(handle.Result);
			}
		}
	}

	/// <summary>
	/// Releases the sleep instance after the wake-up effect ends, so the next Sleep loads it again.
	/// </summary>
	private void OnSleepingWakedUp(UIPlayerBasedEffectsSleep sleep)
	{
		if(sleepEffect_Instance)
		{
			Addressables.ReleaseInstance(sleepEffect_Instance.gameObject);
			sleepEffect_Instance = null;
		}
	}

	public UIPlayerBasedEffectsFade GetFadeCircleEffect()
	{
		return fadeCircleEffect;
	}
}
