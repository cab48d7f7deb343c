// Stand-in for UMod (namespace UMod.Asset): the game imports it but uses none of its types; this empty marker keeps the namespace present.
namespace UMod.Asset
{
    public static partial class UModAssetNamespace
    {
    }
}
