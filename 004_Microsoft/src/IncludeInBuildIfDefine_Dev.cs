/// <summary>
/// Keeps its GameObject only when the single development define passes the default CheckAnd test.
/// </summary>
public class IncludeInBuildIfDefine_Dev : IncludeInBuildIfDefine
{
    private static string[] Defines = new string[]
    {
        "WOBBLY_DEVELOPMENT"
    };

    public override string[] GetDefines()
    {
        return Defines;
    }
}
