// Stand-in for the UML.UI library (namespace UML.UI): plain; the project only imports this namespace.
namespace UML.UI
{
    internal static class NamespaceAnchor
    {
    }
}
