// Stand-in for the PlaytoneSoundRoomPro library (namespace PlaytoneSoundRoomPro): plain; the project only imports this namespace.
namespace PlaytoneSoundRoomPro
{
    internal static class NamespaceAnchor
    {
    }
}
