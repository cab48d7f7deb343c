// Stand-in for the DevionGames library (namespace DevionGames): plain; the project only imports this namespace.
namespace DevionGames
{
    internal static class NamespaceAnchor
    {
    }
}
