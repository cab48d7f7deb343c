/// <summary>
/// Paired hooks around a terrain bake, one before and one after.
/// </summary>
public interface IWobblyTerrainBakeCallback
{
	void OnPreBakeTerrain();

	void OnPostBakeTerrain();
}
