/// <summary>
/// A single query on whether scene chunk object processing is allowed.
/// </summary>
public interface IProcessSceneChunkObjects
{
	bool IsProcessSceneChunkObjectAllowed();
}
