/// <summary>
/// Destroys its GameObject when either of the two listed defines is active, because Check uses the
/// any-of CheckOr test.
/// </summary>
public class ExcludeInBuildIfDefine_LowEndPlatform : ExcludeInBuildIfDefine
{
    private static string[] Defines = new string[]
    {
        "WOBBLY_XBOXONE", "WOBBLY_PLAYSTATION4",
    };

    public override void Check()
    {
        CheckOr();
    }

    public override string[] GetDefines()
    {
        return Defines;
    }
}
