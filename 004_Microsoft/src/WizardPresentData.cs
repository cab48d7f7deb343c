/*
 * Holds the inspector list of wizard presents and looks them up by GUID through a dictionary that
 * is built on first lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

[Serializable]
public class WizardPresent
{
	public string displayName;

	public string presentGuidStr;

	public Vector3 presentPosition;

	public AssetReferenceT<Texture> presentTextureReference;

	public bool bShowOnMap = true;

	public Transform presentMinimapPositionOverride;

	public MissionDialogScriptableObject wizardDialog;

	/// <summary>
	/// An override transform, when assigned, takes the place of the stored position.
	/// </summary>
	public Vector3 PresentAdjustedPosition
	{
		get
		{
			if (presentMinimapPositionOverride)
			{
				return presentMinimapPositionOverride.position;
			}
			return presentPosition;
		}
	}

	public bool HasOverridePosition()
	{
		return presentMinimapPositionOverride;
	}
}
public class WizardPresentData : MonoBehaviour
{
	[SerializeField]
	private WizardPresent[] wizardPresents;

	private Dictionary<Guid, WizardPresent> wizardPresentsDic;

	/// <summary>
	/// Runs once: entries whose GUID string does not parse are skipped, and if two entries share a
	/// GUID the later one wins.
	/// </summary>
	private void BakeWizardPresents()
	{
		if (wizardPresentsDic != null || wizardPresents == null)
		{
			return;
		}
		wizardPresentsDic = new Dictionary<Guid, WizardPresent>(wizardPresents.Length);
		foreach (WizardPresent wizardPresent in wizardPresents)
		{
			if (Guid.TryParse(wizardPresent.presentGuidStr, out var result))
			{
				wizardPresentsDic[result] = wizardPresent;
			}
		}
	}

	public WizardPresent GetWizardPresent(Guid presentGUID)
	{
		BakeWizardPresents();
		if (wizardPresentsDic.TryGetValue(presentGUID, out var value))
		{
			return value;
		}
		return null;
	}

	/// <summary>
	/// Returns the serialized array itself; the lookup dictionary refers to the same present
	/// objects.
	/// </summary>
	public WizardPresent[] GetWizardPresents()
	{
		return wizardPresents;
	}
}
