// Stand-in for the Ralletro.Extensions library (namespace Ralletro.Extensions): plain; the project only imports this namespace.
namespace Ralletro.Extensions
{
    internal static class NamespaceAnchor
    {
    }
}
