// Stand-in for UMod (namespace UMod.Input): the game imports it but uses none of its types; this empty marker keeps the namespace present.
namespace UMod.Input
{
    public static partial class UModInputNamespace
    {
    }
}
