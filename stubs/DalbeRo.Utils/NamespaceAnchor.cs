// Stand-in for the DalbeRo.Utils library (namespace DalbeRo.Utils): plain; the project only imports this namespace.
namespace DalbeRo.Utils
{
    internal static class NamespaceAnchor
    {
    }
}
