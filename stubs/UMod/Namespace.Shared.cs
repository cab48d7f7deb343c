// Stand-in for UMod (namespace UMod.Shared): the game imports it but uses none of its types; this empty marker keeps the namespace present.
namespace UMod.Shared
{
    public static partial class UModSharedNamespace
    {
    }
}
