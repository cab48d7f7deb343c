// Stand-in for the StylizedWater library (namespace StylizedWater): plain; the project only imports this namespace.
namespace StylizedWater
{
    internal static class NamespaceAnchor
    {
    }
}
