/*
 * Server-side rotation of the wizard tent between locations. Once the network object is ready, the
 * tent list is shuffled and the first move is scheduled, and each new day schedules another. A
 * move waits until no stop handles remain, waits five more seconds, and repeats the wait if
 * handles appeared in the meantime. It then destroys the current tent and spawns the next one,
 * wrapping around the array.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(WizardPresentData))]
[RequireComponent(typeof(WizardPresentShower))]
public class WizardTentManager : HawkNetworkBehaviour
{
	[SerializeField]
	private WizardTentData[] wizardTentDatas;

	private List<object> stopChangeLocationHandles = new List<object>();

	private WizardPresentData wizardPresentData;

	private int spawnIndex;

	private Coroutine nextLocationCoroutine;

	public HawkNetworkBehaviour GetWizardTentWagon()
	{
		// spawnIndex only grows, so the modulo wraps it; with 3 tents, index 4 selects entry 1.
		return wizardTentDatas[spawnIndex % wizardTentDatas.Length].GetInstance();
	}

	protected override void Awake()
	{
		base.Awake();
		wizardPresentData = GetComponent<WizardPresentData>();
	}

	protected override void NetworkPost(HawkNetworkObject networkObject)
	{
		base.NetworkPost(networkObject);
		ShuffleTents();
		ServerNextWizardTent();
	}

	private void OnEnable()
	{
		if (DayNightCycle.Instance)
		{
			DayNightCycle.Instance.onNextDay += OnNextDay;
		}
	}

	private void OnDisable()
	{
		if (DayNightCycle.InstanceExists)
		{
			DayNightCycle.Instance.onNextDay -= OnNextDay;
		}
	}

	private void OnNextDay(int dayNum)
	{
		ServerNextWizardTent();
	}

	private void ShuffleTents()
	{
		if (wizardTentDatas == null)
		{
			return;
		}
		for (int i = 0; i < wizardTentDatas.Length; i++)
		{
			int swapIndex = Random.Range(0, wizardTentDatas.Length);
			WizardTentData wizardTentData = wizardTentDatas[i];
			wizardTentDatas[i] = wizardTentDatas[swapIndex];
			wizardTentDatas[swapIndex] = wizardTentData;
		}
	}

	private void ServerNextWizardTent()
	{
		// Only one move coroutine runs at a time; a request made while one is pending is dropped,
		// not queued.
		if (wizardTentDatas != null && wizardTentDatas.Length != 0 && networkObject != null && networkObject.IsServer() && nextLocationCoroutine == null)
		{
			nextLocationCoroutine = StartCoroutine(NextWizardTent());
		}
	}

	private IEnumerator NextWizardTent()
	{
		do
		{
			while (!IsAllowedToChangeLocations())
			{
				yield return null;
			}
			yield return new WaitForSeconds(5f);
		}
		while (!IsAllowedToChangeLocations());
		wizardTentDatas[spawnIndex % wizardTentDatas.Length].Destroy();
		spawnIndex++;
		wizardTentDatas[spawnIndex % wizardTentDatas.Length].Spawn();
		nextLocationCoroutine = null;
	}

	public void AddStopChangeLocation(object handle)
	{
		// Handles are kept in a list, so a handle added twice needs two removals before moves are
		// allowed again.
		stopChangeLocationHandles.Add(handle);
	}

	public void RemoveStopChangeLocation(object handle)
	{
		stopChangeLocationHandles.Remove(handle);
	}

	private bool IsAllowedToChangeLocations()
	{
		return stopChangeLocationHandles.Count == 0;
	}

	public WizardPresentData GetWizardPresentData()
	{
		return wizardPresentData;
	}
}
