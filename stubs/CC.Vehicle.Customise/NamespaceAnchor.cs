// Stand-in for the CC.Vehicle.Customise library (namespace CC.Vehicle.Customise): plain; the project only imports this namespace.
namespace CC.Vehicle.Customise
{
    internal static class NamespaceAnchor
    {
    }
}
