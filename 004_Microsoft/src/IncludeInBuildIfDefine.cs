/// <summary>
/// Adds nothing, so the GameObject survives only when the base define check passes.
/// </summary>
public abstract class IncludeInBuildIfDefine : BaseInBuildIfDefine
{

}
