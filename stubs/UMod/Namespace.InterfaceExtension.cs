// Stand-in for UMod (namespace UMod.Interface.Extension): the game imports it but uses none of its types; this empty marker keeps the namespace present.
namespace UMod.Interface.Extension
{
    public static partial class UModInterfaceExtensionNamespace
    {
    }
}
