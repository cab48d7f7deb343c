// Stand-in for the MM.UI.ExtendedInput library (namespace MM.UI.ExtendedInput): plain; the project only imports this namespace.
namespace MM.UI.ExtendedInput
{
    internal static class NamespaceAnchor
    {
    }
}
