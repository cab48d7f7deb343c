/// <summary>
/// Serializable record of one arcade mode's title, description, texture and scene data.
/// </summary>
[System.Serializable]
public class ArcadeActiveModeInfo
{
	public string title;

	public ArcadeOfficalModeSceneData sceneData;

	public string description;

	public object textureObject;
}
