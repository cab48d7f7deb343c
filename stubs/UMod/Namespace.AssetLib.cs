// Stand-in for UMod (namespace UMod.AssetLib): the game imports it but uses none of its types; this empty marker keeps the namespace present.
namespace UMod.AssetLib
{
    public static partial class UModAssetLibNamespace
    {
    }
}
