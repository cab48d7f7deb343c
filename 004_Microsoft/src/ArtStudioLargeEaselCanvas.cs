/*
 * Shows an art studio model's paint objectives and wrong colors as rows of UI elements, and
 * switches the easel canvas between hidden, marble and paint views. SetStudioModel first unhooks
 * the previous model. If the new model has no network object yet, it registers for the model's
 * network post and stops there; OnStudioPostNetwork then runs the binding again. Once bound, the
 * current messages are applied and later updates arrive through the model's events. Both update
 * handlers keep pooled elements per index: they create one only when the pool is too short and
 * hide any extra ones, so the pools never shrink.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.UI;

public class ArtStudioLargeEaselCanvas : MonoBehaviour
{
	private ArtStudioModel studioModel;

	[SerializeField]
	private ArtStudioLargeEaselPaintObjective paintObjectivePrefab;

	[SerializeField]
	private ArtStudioLargeEaselPaintImage paintImagePrefab;

	[SerializeField]
	private RectTransform objectiveContent;

	[SerializeField]
	private RectTransform wrongPaintContent;

	[SerializeField]
	private GameObject paintGameObject;

	[SerializeField]
	private GameObject marbleGameObject;

	private List<ArtStudioLargeEaselPaintObjective> objectives = new List<ArtStudioLargeEaselPaintObjective>();

	private List<ArtStudioLargeEaselPaintImage> wrongColors = new List<ArtStudioLargeEaselPaintImage>();

	private void Awake()
	{
		// Passes the stored model back through the binding path, then hides the canvas until
		// SetMode is called with a visible mode.
		SetStudioModel(studioModel);
		SetMode(ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.None);
	}

	private void OnDestroy()
	{
		if (studioModel)
		{
			studioModel.onMessageUpdated -= OnMessageUpdated;
			studioModel.onWrongMessageUpdated -= OnWrongMessageUpdated;
		}
	}

	public void SetStudioModel(ArtStudioModel model)
	{
		if (studioModel)
		{
			studioModel.onMessageUpdated -= OnMessageUpdated;
			studioModel.onWrongMessageUpdated -= OnWrongMessageUpdated;
			// Mirrors the condition under which the network post callback was added below.
			if (studioModel.networkObject == null)
			{
				studioModel.networkPost.RemoveCallback(OnStudioPostNetwork);
			}
		}
		studioModel = model;
		if (studioModel)
		{
			// An un-networked model is only bound later, from OnStudioPostNetwork; its events are
			// not subscribed here.
			if (studioModel.networkObject == null)
			{
				studioModel.networkPost.AddCallback(OnStudioPostNetwork);
				return;
			}
			// Applies the current state before subscribing, so the rows show existing data and not
			// only later changes.
			OnMessageUpdated(studioModel.GetMessage());
			OnWrongMessageUpdated(studioModel.GetWrongMessage());
			studioModel.onMessageUpdated += OnMessageUpdated;
			studioModel.onWrongMessageUpdated += OnWrongMessageUpdated;
		}
	}

	/// <summary>
	/// Runs the binding again. If the model now has a network object, its current messages are
	/// applied and its events are subscribed.
	/// </summary>
	private void OnStudioPostNetwork(HawkNetworkObject networkObject)
	{
		SetStudioModel(studioModel);
	}

	/// <summary>
	/// Example: 3 wrong colors with 5 pooled images shows and tints images 0–2 and hides 3–4; with
	/// 0 pooled, it creates 3.
	/// </summary>
	private void OnWrongMessageUpdated(ArtStudioModelWrongDatasMessage wrongMessage)
	{
		for (int i = 0; i < wrongMessage.wrongColors.Count; i++)
		{
			Color color = wrongMessage.wrongColors[i];
			ArtStudioLargeEaselPaintImage artStudioLargeEaselPaintImage;
			if (wrongColors.Count <= i)
			{
				artStudioLargeEaselPaintImage = UnityEngine.Object.Instantiate<ArtStudioLargeEaselPaintImage>(paintImagePrefab, wrongPaintContent, false);
				wrongColors.Add(artStudioLargeEaselPaintImage);
			}
			else
			{
				artStudioLargeEaselPaintImage = wrongColors[i];
			}
			if (artStudioLargeEaselPaintImage)
			{
				artStudioLargeEaselPaintImage.Show();
				artStudioLargeEaselPaintImage.SetColor(color);
			}
		}
		for (int j = wrongMessage.wrongColors.Count; j < wrongColors.Count; j++)
		{
			wrongColors[j].Hide();
		}
	}

	/// <summary>
	/// The row data comes from the model's GetDatas. The message supplies only the per-row hit
	/// counts, indexed by the same i, so hitCorrectIndexes must hold at least one entry per data.
	/// </summary>
	private void OnMessageUpdated(ArtStudioModelDatasMessage message)
	{
		if (!studioModel)
		{
			return;
		}
		ArtStudioModelData[] datas = studioModel.GetDatas();
		for (int i = 0; i < datas.Length; i++)
		{
			ArtStudioModelData artStudioModelData = datas[i];
			ArtStudioLargeEaselPaintObjective artStudioLargeEaselPaintObjective;
			if (objectives.Count <= i)
			{
				artStudioLargeEaselPaintObjective = UnityEngine.Object.Instantiate<ArtStudioLargeEaselPaintObjective>(paintObjectivePrefab, objectiveContent, false);
				objectives.Add(artStudioLargeEaselPaintObjective);
			}
			else
			{
				artStudioLargeEaselPaintObjective = objectives[i];
			}
			if (artStudioLargeEaselPaintObjective)
			{
				artStudioLargeEaselPaintObjective.Show();
				artStudioLargeEaselPaintObjective.Set(artStudioModelData, message.hitCorrectIndexes[i]);
			}
		}
		for (int j = datas.Length; j < objectives.Count; j++)
		{
			objectives[j].Hide();
		}
	}

	/// <summary>
	/// None deactivates the whole canvas. Marble and Paint activate it and show exactly one of the
	/// two child objects. Any other value changes nothing.
	/// </summary>
	public void SetMode(ArtStudioLargeEaselCanvas.LargeEaselCanvasMode mode)
	{
		switch (mode)
		{
		case ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.None:
			gameObject.SetActive(false);
			return;
		case ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.Marble:
			gameObject.SetActive(true);
			paintGameObject.SetActive(false);
			marbleGameObject.SetActive(true);
			return;
		case ArtStudioLargeEaselCanvas.LargeEaselCanvasMode.Paint:
			gameObject.SetActive(true);
			paintGameObject.SetActive(true);
			marbleGameObject.SetActive(false);
			return;
		default:
			return;
		}
	}

	public enum LargeEaselCanvasMode : byte
	{
		None,
		Marble,
		Paint
	}
}
