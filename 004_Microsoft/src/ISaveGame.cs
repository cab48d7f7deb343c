/// <summary>
/// Save data lifecycle: reset to defaults, prepare before saving, adjust after loading, and
/// validate.
/// </summary>
public interface ISaveGame
{
	void Default();

	void PreSave();

	void PostLoad();

	bool IsValid();
}
