// Stand-in for the TinfoilWar library (namespace TinfoilWar): plain; the project only imports this namespace.
namespace TinfoilWar
{
    internal static class NamespaceAnchor
    {
    }
}
