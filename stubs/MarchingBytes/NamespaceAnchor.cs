// Stand-in for the MarchingBytes library (namespace MarchingBytes): plain; the project only imports this namespace.
namespace MarchingBytes
{
    internal static class NamespaceAnchor
    {
    }
}
