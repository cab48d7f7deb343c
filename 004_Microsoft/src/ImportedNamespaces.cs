// Namespaces that the game's files import but whose types all live elsewhere: each is declared
// here with one internal placeholder type so that the imports resolve.

namespace Utils
{
    internal static class UtilsNamespace
    {
    }
}

namespace Utils.AssetReference
{
    internal static class AssetReferenceNamespace
    {
    }
}

namespace Events
{
    internal static class EventsNamespace
    {
    }
}

namespace Prompts
{
    internal static class PromptsNamespace
    {
    }
}

namespace Stats
{
    internal static class StatsNamespace
    {
    }
}

namespace Gameplay.Wobbly.World.Missions
{
    internal static class MissionsNamespace
    {
    }
}

namespace Wobbly.Core.Input
{
    internal static class InputNamespace
    {
    }
}

namespace HawkNetworking.Utils
{
    internal static class UtilsNamespace
    {
    }
}
