/// <summary>
/// Sets a boolean state directly or flips it.
/// </summary>
public interface IWobblySetBool
{
	void Set(bool bValue);

	void Toggle();
}
