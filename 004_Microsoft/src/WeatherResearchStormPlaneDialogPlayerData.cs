/*
 * Serializable bundle of one mission dialog with its camera focus, show requirements and per-line
 * data.
 */
using UnityEngine;

[System.Serializable]
public class WeatherResearchStormPlaneDialogPlayerData
{
	public MissionDialogScriptableObject missionDialog;
	public CameraFocusTransition cameraFocus;
	public WeatherResearchStormPlaneDialogPlayerLineData[] lineDatas;
	public MissionCommonComponentRequirements showRequirements;

	/// <summary>
	/// Linear search returning the first entry whose index matches, or null if none does.
	/// </summary>
	public WeatherResearchStormPlaneDialogPlayerLineData GetLine(int line)
	{
		foreach (WeatherResearchStormPlaneDialogPlayerLineData data in lineDatas)
		{
			if ( data.GetLineIndex() == line )
			{
				return data;
			}
		}

		return null;
	}
}
